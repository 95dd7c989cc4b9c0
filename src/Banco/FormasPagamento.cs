/*
 * Carries one cash-register payment method: its id, its display and ECF descriptions, eight type
 * flags, a plan-of-accounts id and an integration code. FormaPagamento_ADO fills it through the
 * full constructor and sets the plan-of-accounts id afterwards through its property.
 */
namespace wsCaixa.Banco
{
    public class FormasPagamento
    {
        /// <summary>
        /// The fields hold state only, and the properties pass values through with no checks, so
        /// several type flags can be true at once.
        /// </summary>
        private string st_DescricaoForma;
        private string st_DescricaoFormaECF;
        private int i_IdForma;
        private bool bl_Boleto;
        private bool bl_CartaCredito;
        private bool bl_Cartao;
        private bool bl_Carteira;
        private bool bl_Cheque;
        private bool bl_Dinheiro;
        private bool bl_Outras;
        private bool bl_Voucher;
        /// <summary>
        /// Neither constructor sets this, so it stays 0 until assigned after construction.
        /// </summary>
        private int i_IdPlanoConta;
        /// <summary>
        /// Null when built by the 'other' list or by the partner registration method, since both
        /// pass null here.
        /// </summary>
        private string st_FormaIntegrada;

        public string DescricaoForma
        {
            get { return st_DescricaoForma; }
            set { st_DescricaoForma = value; }
        }

        public string DescricaoFormaECF
        {
            get { return st_DescricaoFormaECF; }
            set { st_DescricaoFormaECF = value; }
        }

        public int IdForma
        {
            get { return i_IdForma; }
            set { i_IdForma = value; }
        }

        public bool Boleto
        {
            get { return bl_Boleto; }
            set { bl_Boleto = value; }
        }

        public bool CartaCredito
        {
            get { return bl_CartaCredito; }
            set { bl_CartaCredito = value; }
        }

        public bool Cartao
        {
            get { return bl_Cartao; }
            set { bl_Cartao = value; }
        }

        public bool Carteira
        {
            get { return bl_Carteira; }
            set { bl_Carteira = value; }
        }

        public bool Cheque
        {
            get { return bl_Cheque; }
            set { bl_Cheque = value; }
        }

        public bool Dinheiro
        {
            get { return bl_Dinheiro; }
            set { bl_Dinheiro = value; }
        }

        public bool Outras
        {
            get { return bl_Outras; }
            set { bl_Outras = value; }
        }

        public bool Voucher
        {
            get { return bl_Voucher; }
            set { bl_Voucher = value; }
        }

        public int IdPlanoConta
        {
            get { return i_IdPlanoConta; }
            set { i_IdPlanoConta = value; }
        }

        public string FormaIntegrada
        {
            get { return st_FormaIntegrada; }
            set { st_FormaIntegrada = value; }
        }

        /// <summary>
        /// Leaves the strings null, the flags false and the ids 0.
        /// </summary>
        public FormasPagamento()
        {
        }

        /// <summary>
        /// All eight flags share the bool type, so a caller that passes them out of this exact
        /// order still compiles but stores the wrong flags.
        /// </summary>
        public FormasPagamento(int idForma, string stDescricao, string stDescricaoECF, bool boleto, bool cartacredito,
                               bool cartao, bool carteira, bool cheque, bool dinheiro, bool outras, bool voucher, string formaIntegrada)
        {
            st_DescricaoForma = stDescricao;
            st_DescricaoFormaECF = stDescricaoECF;
            i_IdForma = idForma;
            bl_Boleto = boleto;
            bl_CartaCredito = cartacredito;
            bl_Cartao = cartao;
            bl_Carteira = carteira;
            bl_Cheque = cheque;
            bl_Dinheiro = dinheiro;
            bl_Outras = outras;
            bl_Voucher = voucher;
            st_FormaIntegrada = formaIntegrada;
        }
    }
}
