/*
 * Describes an ECF setup for a branch and looks up the code of a named management report
 * configured for a given ECF. The lookup does not read the object's own fields; it takes the ECF
 * id as a text argument instead.
 */
using System.Data;
using wsCaixa.Banco;

namespace wsCaixa.Banco
{
    public class SetupECF
    {
        private string st_NumeroSerie;
        private string st_Marca;
        private string st_Modelo;
        private string st_Descricao;
        private bool bl_Ativo;
        private bool bl_AliquotaReduzida;
        private Filial f_Filial;
        private int i_IdECF;
        private string st_Codigo;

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

        public string Modelo
        {
            get { return st_Modelo; }
            set { st_Modelo = value; }
        }

        public string Descricao
        {
            get { return st_Descricao; }
            set { st_Descricao = value; }
        }

        public bool Ativo
        {
            get { return bl_Ativo; }
            set { bl_Ativo = value; }
        }

        public bool AliquotaReduzida
        {
            get { return bl_AliquotaReduzida; }
            set { bl_AliquotaReduzida = value; }
        }

        public Filial FilialECF
        {
            get { return f_Filial; }
            set { f_Filial = value; }
        }

        public int IdECF
        {
            get { return i_IdECF; }
            set { i_IdECF = value; }
        }

        public string Codigo
        {
            get { return st_Codigo; }
            set { st_Codigo = value; }
        }

        /// <summary>
        /// Strings start empty and flags start false. The branch object is stored as given, even if
        /// null. Codigo is left null and IdECF starts at 0.
        /// </summary>
        public SetupECF(Filial fFilial)
        {
            this.st_NumeroSerie = string.Empty;
            this.st_Marca = string.Empty;
            this.st_Modelo = string.Empty;
            this.st_Descricao = string.Empty;
            this.bl_Ativo = false;
            this.bl_AliquotaReduzida = false;
            f_Filial = fFilial;
            this.i_IdECF = 0;
        }

        /// <summary>
        /// Returns the report code as text, or "0" when the id is not a number, no row matches, or
        /// the query gives no table. For example, an id of "12a" fails long.TryParse and returns
        /// "0" without running any query.
        /// </summary>
        public string RetornaIndiceRelGerencial(string stNomeBanco, string stRelGerencial, string stSetupECF_id)
        {
            DataTable dtIndiceRelGerencial = new DataTable();
            string stIndiceRelGerencial = "0";
            long lSetupECF_id;
            if (!long.TryParse(stSetupECF_id, out lSetupECF_id))
                return stIndiceRelGerencial;
            // The id is written back from the parsed long, so only a plain number reaches the SQL.
            // The description has its quotes doubled, and null becomes empty.
            string strQuery = string.Format("select tbECFRelGerencial_Codigo from tbECFRelGerencial where tbECFRelGerencial_Descricao = '{0}' and tbsetupecf_id = {1}", (stRelGerencial ?? string.Empty).Replace("'", "''"), lSetupECF_id);

            dtIndiceRelGerencial = fnBanco.execute(strQuery, stNomeBanco);

            if (dtIndiceRelGerencial != null && dtIndiceRelGerencial.Rows.Count > 0)
                stIndiceRelGerencial = dtIndiceRelGerencial.Rows[0]["tbECFRelGerencial_Codigo"].ToString();

            return stIndiceRelGerencial;
        }
    }
}
