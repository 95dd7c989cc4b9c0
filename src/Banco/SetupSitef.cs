/*
 * Holds per-branch integration settings read from tbsetupsitef. Construct it with the branch, then
 * call RetornaSetupSitef. A successful load overwrites the fields from the first row for that
 * branch. A failed load leaves the constructor's values in place and stores a user-facing message
 * in Mensagem, so callers check Mensagem after loading.
 */
using System;
using System.Data;
using wsCaixa.Banco;

namespace wsCaixa.Banco
{
    public class SetupSitef
    {
        /// <summary>
        /// Stays empty until a load fails, then holds the text explaining why.
        /// </summary>
        private string st_Mensagem;
        private string st_Ip;
        private string st_CodEmpresa;
        private string st_IdentTerminal;
        private string st_SenhaAutoriz;
        private bool bl_CieloPremia;
        /// <summary>
        /// The query defaults this to true when the column is null, unlike the other flags, which
        /// default to false.
        /// </summary>
        private bool bl_MultiplosCartoes;
        private Filial f_Filial;
        private bool bl_GwCel;
        private string st_CNPJSitef;
        private string st_FormasGwCel;
        private bool bl_QrCodePIX;

        /// <summary>
        /// The query defaults this to 'Sitef' when the column is null. Before a successful load it
        /// is null, because the constructor does not set it.
        /// </summary>
        private string st_IntegracaoTef;

        
        public string Mensagem
        {
            get { return st_Mensagem; }
            set { st_Mensagem = value; }
        }

        public string IP
        {
            get { return st_Ip; }
            set { st_Ip = value; }
        }

        public string CodEmpresa
        {
            get { return st_CodEmpresa; }
            set { st_CodEmpresa = value; }
        }

        public string IdentTerminal
        {
            get { return st_IdentTerminal; }
            set { st_IdentTerminal = value; }
        }

        public string SenhaAutoriz
        {
            get { return st_SenhaAutoriz; }
            set { st_SenhaAutoriz = value; }
        }

        public bool CieloPremia
        {
            get { return bl_CieloPremia; }
            set { bl_CieloPremia = value; }
        }

        public bool MultiplosCartoes
        {
            get { return bl_MultiplosCartoes; }
            set { bl_MultiplosCartoes = value; }
        }

        public Filial FilialSetupSitef
        {
            get { return f_Filial; }
            set { f_Filial = value; }
        }

        public bool GwCel
        {
            get { return bl_GwCel; }
            set { bl_GwCel = value; }
        }

        public string CNPJSitef
        {
            get { return st_CNPJSitef; }
            set { st_CNPJSitef = value; }
        }

        public string FormasGwCel
        {
            get { return st_FormasGwCel; }
            set { st_FormasGwCel = value; }
        }

        public bool QrCodePix
        {
            get { return bl_QrCodePIX; }
            set { bl_QrCodePIX = value; }
        }

        public string IntegracaoTef
        {
            get { return st_IntegracaoTef; }
            set { st_IntegracaoTef = value; }
        }

        /// <summary>
        /// Strings start empty and the two flags start false, so a failed load still leaves usable
        /// values. GwCel and QrCodePix start false by default, and IntegracaoTef stays null.
        /// </summary>
        public SetupSitef(Filial fFilial)
        {
            this.st_Mensagem = string.Empty;
            this.st_Ip = string.Empty;
            this.st_CodEmpresa = string.Empty;
            this.st_IdentTerminal = string.Empty;
            this.st_SenhaAutoriz = string.Empty;
            this.bl_CieloPremia = false;
            this.bl_MultiplosCartoes = false;
            f_Filial = fFilial;
            this.st_FormasGwCel = string.Empty;
            this.st_CNPJSitef = string.Empty;
        }

        /// <summary>
        /// Uses the stored branch's IdFilial, so a branch must have been passed to the constructor.
        /// Only the first row is read if several exist. Mensagem is not cleared on success, so a
        /// message left by an earlier failed call remains.
        /// </summary>
        public void RetornaSetupSitef(string stNomeBanco)
        {
            DataTable dtSetup = new DataTable();

            // Every column is wrapped in isnull so each value converts without DBNull. Flags
            // default to 0, except multiple cards, which defaults to 1. Text defaults to '',
            // except the integration type, which defaults to 'Sitef'.
            string strQuery = string.Format(@"select isnull(ss.tbSetupSitef_CieloPremia,0) cieloPremia,
		                                                                           isnull(ss.tbSetupSitef_CodEmpresa, '') codEmpresa,
                                                                                   ISNULL(ss.tbSetupSitef_IdenTerminal, '') identTerminal,
                                                                                   isnull(ss.tbSetupSitef_IP, '') ip,
                                                                                   isnull(ss.tbSetupSitef_MultiplosCartoes, 1) multiplosCartoes,
                                                                                   isnull(ss.tbSetupSitef_SenhaAutoriz, '') senhaAutoriz,
                                                                                   isnull(ss.tbSetupSitef_GwCel, 0) gwcel,
                                                                                   isnull(ss.tbSetupSitef_FormasRecebimentoGwCel, '') FormasGwCel,
                                                                                   isnull(ss.tbSetupSitef_CNPJ, '') CNPJSitef,
                                                                                   isnull(ss.tbSetupSitef_QRCodePinpad, 0) QrCodePix,
                                                                                   isnull(ss.tbSetupSitef_IntegracaoTef, 'Sitef') IntegracaoTef
                                                                             from tbsetupsitef ss where ss.tbFiliais_id = {0}", f_Filial.IdFilial);

            dtSetup = fnBanco.execute(strQuery, stNomeBanco);

            if (dtSetup != null)
            {
                // Zero rows means the branch has no setup, which gets a different message from the
                // case where the query gave no table at all.
                if (dtSetup.Rows.Count > 0)
                {
                    this.st_Ip = dtSetup.Rows[0]["ip"].ToString();
                    this.st_CodEmpresa = dtSetup.Rows[0]["codEmpresa"].ToString();
                    this.st_IdentTerminal = dtSetup.Rows[0]["identTerminal"].ToString();
                    this.st_SenhaAutoriz = dtSetup.Rows[0]["senhaAutoriz"].ToString();
                    // Bit columns come back as True or False text after ToString, which
                    // Convert.ToBoolean accepts. The isnull defaults keep an empty string from
                    // reaching it.
                    this.bl_CieloPremia = Convert.ToBoolean(dtSetup.Rows[0]["cieloPremia"].ToString());
                    this.bl_MultiplosCartoes = Convert.ToBoolean(dtSetup.Rows[0]["multiplosCartoes"].ToString());
                    this.bl_GwCel = Convert.ToBoolean(dtSetup.Rows[0]["gwcel"].ToString());
                    this.st_CNPJSitef = dtSetup.Rows[0]["CNPJSitef"].ToString();
                    this.st_FormasGwCel = dtSetup.Rows[0]["FormasGwCel"].ToString();
                    this.bl_QrCodePIX = Convert.ToBoolean(dtSetup.Rows[0]["QrCodePix"].ToString());
                    this.st_IntegracaoTef = dtSetup.Rows[0]["IntegracaoTef"].ToString();
                }
                else
                    Mensagem = "As configurações do Sitef não foram realizadas para esta filial!";
            }
            else
                Mensagem = "Falha ao carregar o Setup do Sitef. Entre em contato com o suporte!";
        }
    }
}
