/*
 * Holds a SAT device's configuration for a branch as plain string properties plus the branch
 * object. It has no logic: the parameterless constructor leaves every field null, and callers fill
 * them through the setters.
 */
namespace wsCaixa.Banco
{
    public class SetupSAT
    {
        /// <summary>
        /// ID is kept as text, unlike the integer ids used by the ECF and payment classes.
        /// </summary>
        private string st_ID;
        private string st_NumeroSerie;
        private string st_Marca;
        private string st_CodigoAtivacao;
        /// <summary>
        /// The branch the device belongs to, exposed through FilialSAT.
        /// </summary>
        private Filial f_Filial;
        private string st_signAC;
        private string st_Descricao;
        private string st_ChaveAcessoValidador;

        public string ID
        {
            get { return st_ID; }
            set { st_ID = value; }
        }

        public string NumeroSerie
        {
            get { return st_NumeroSerie; }
            set { st_NumeroSerie = value; }
        }

        public string Marca
        {
            get { return st_Marca; }
            set { st_Marca = value; }
        }

        public string CodigoAtivacao
        {
            get { return st_CodigoAtivacao; }
            set { st_CodigoAtivacao = value; }
        }

        public Filial FilialSAT
        {
            get { return f_Filial; }
            set { f_Filial = value; }
        }

        public string SignAC
        {
            get { return st_signAC; }
            set { st_signAC = value; }
        }

        public string Descricao
        {
            get { return st_Descricao; }
            set { st_Descricao = value; }
        }

        public string ChaveAcessoValidador
        {
            get { return st_ChaveAcessoValidador; }
            set { st_ChaveAcessoValidador = value; }
        }

        public SetupSAT()
        {
        }
    }
}
