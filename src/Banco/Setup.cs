/*
 * Holds the cashier feature flags of one branch and loads them from the database named by
 * stNomeBanco. The constructor only records the branch id in FilialSetup, so SetupFilial must be
 * called afterwards to fill the flags. SetupFilial reports success or failure through Mensagem
 * rather than an exception. The Consulta methods are standalone reads, mostly of database-wide
 * settings. DesabilitaECF is the one write.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Data.OleDb;
using wsCaixa;
using Functions.Code;

namespace wsCaixa.Banco
{
    public class Setup
    {
        private string st_Mensagem;
        private string st_nfeEmissor;

        private bool bl_TefAtivo;
        private bool bl_EcfAtivo;
        private bool bl_nfAtivo;
        private bool bl_nfeAtivo;
        private bool bl_nfceAtivo;
        private bool bl_PedidoCaixa;
        private bool bl_Homologacao;
        private bool bl_VoucherIntelliboxes;
        private bool bl_ELNELORPix;
        /// <summary>
        /// Public field backing VoucherPitzi; writes through either reach the same value.
        /// </summary>
        public bool bl_VoucherPitzi = false;
        private bool bl_recargaManualCaixa;

        public bool RecargaManualCaixa
        {
            get { return bl_recargaManualCaixa; }
            set { bl_recargaManualCaixa = value; }
        }
        public bool ELNELORPix
        {
            get { return bl_ELNELORPix; }
            set { bl_ELNELORPix = value; }
        }
        public string Mensagem
        {
            get { return st_Mensagem; }
            set { st_Mensagem = value; }
        }

        public string NfeEmissor
        {
            get { return st_nfeEmissor; }
            set { st_nfeEmissor = value; }
        }

        public bool TefAtivo
        {
            get { return bl_TefAtivo; }
            set { bl_TefAtivo = value; }
        }

        public bool EcfAtivo
        {
            get { return bl_EcfAtivo; }
            set { bl_EcfAtivo = value; }
        }

        public bool NFAtivo
        {
            get { return bl_nfAtivo; }
            set { bl_nfAtivo = value; }
        }

        public bool NfeAtivo
        {
            get { return bl_nfeAtivo; }
            set { bl_nfeAtivo = value; }
        }

        public bool NfceAtivo
        {
            get { return bl_nfceAtivo; }
            set { bl_nfceAtivo = value; }
        }

        public bool PedidoCaixa
        {
            get { return bl_PedidoCaixa; }
            set { bl_PedidoCaixa = value; }
        }

        public bool Homologacao
        {
            get { return bl_Homologacao; }
            set { bl_Homologacao = value; }
        }

        public bool VoucherIntelliboxes
        {
            get { return bl_VoucherIntelliboxes; }
            set { bl_VoucherIntelliboxes = value; }
        }

        public bool VoucherPitzi
        {
            get { return bl_VoucherPitzi; }
            set { bl_VoucherPitzi = value; }
        }
        /// <summary>
        /// Public field backing RgObrigatorio. SetupFilial never loads it, so it stays false unless
        /// a caller sets it.
        /// </summary>
        public bool bl_rgObrigatorio = false;
        public bool RgObrigatorio
        {
            get { return bl_rgObrigatorio; }
            set { bl_rgObrigatorio = value; }
        }

        /// <summary>
        /// Created with the object so the constructor can set IdFilial on it. Replacing it through
        /// FilialSetup changes the branch every later query reads.
        /// </summary>
        private Filial f_Filial = new Filial();
        public Filial FilialSetup
        {
            get { return f_Filial; }
            set { f_Filial = value; }
        }
        
        /// <summary>
        /// Every flag starts false and Mensagem starts null until SetupFilial runs.
        /// </summary>
        public Setup(int iFilial)
        {
            st_nfeEmissor = string.Empty;
            bl_TefAtivo = false;
            bl_EcfAtivo = false;
            bl_nfAtivo = false;
            bl_nfeAtivo = false;
            bl_nfceAtivo = false;
            
            f_Filial.IdFilial = iFilial;
        }

        ///Seta as Configs de caixa para a determinada filial
        public void SetupFilial(string stNomeBanco)
        {
            // Read apart from the branch row, so Homologacao is updated even when the tbsetup
            // lookup below fails.
            bl_Homologacao = ConsultaHomologacao(stNomeBanco);

            // isnull turns absent flags into false and an absent emitter into 'S'. The voucher
            // columns are built as the strings 'True' or 'False' from a lookup in
            // tbConfigVoucherTerceiros, and Convert.ToBoolean parses them like the bit columns.
            DataTable dt = fnBanco.execute($@"select s.tbFiliais_id as idFilial,
                                                                              isnull(s.tbSetup_TEFAtivo,0) as tefAtivo,
                                                                              isnull(s.tbSetup_ECFAtivo,0) as ecfAtivo,
                                                                              isnull(s.tbSetup_EmissorNFAtivo,0) as nfAtivo,
                                                                              isnull(s.tbSetup_NFe,0) as nfeAtivo,
                                                                              isnull(s.tbSetup_NFCeAtivo,0) as nfceAtivo,
                                                                              isnull(s.tbSetup_NFeEmissor,'S') as nfeEmissor,
                                                                              isnull(s.tbSetup_PedidoCaixa, 0) as pedidocaixa,
                                                                              isnull(s.tbSetup_PermitirRecargaManual, 0) as recargaManualCaixa,
                                                                              case when exists (select null from Integracoes.tbConfigVoucherTerceiros v
                                                                       		 	          where v.tbFiliais_id = s.tbFiliais_id 
                                                                                                and v.NomeVoucher like 'INTELLIBOXES'
                                                                              ) then 'False' --- Retirado voucher do sistema ticket 193361
                                                                              else 'False' END as voucherIntelliboxes,
                                                                              case when exists (select null from Integracoes.tbConfigVoucherTerceiros v
                                                                       		 	          where v.tbFiliais_id = s.tbFiliais_id 
                                                                                                and v.NomeVoucher like 'PITZI'
                                                                              ) then 'True'
                                                                              else 'False' END as voucherPitzi
                                                                       from tbsetup s 
                                                                       where s.tbFiliais_id = {FilialSetup.IdFilial}", stNomeBanco);
            // If tbsetup holds several rows for the branch, only the first is read. On failure
            // every flag except Homologacao keeps its previous value.
            if (dt != null && dt.Rows.Count > 0)
            {
                NfeEmissor = dt.Rows[0]["nfeEmissor"].ToString();
                TefAtivo = Convert.ToBoolean(dt.Rows[0]["tefAtivo"].ToString());
                EcfAtivo = Convert.ToBoolean(dt.Rows[0]["ecfAtivo"].ToString());
                NFAtivo = Convert.ToBoolean(dt.Rows[0]["nfAtivo"].ToString());
                NfeAtivo = Convert.ToBoolean(dt.Rows[0]["nfeAtivo"].ToString());
                NfceAtivo = Convert.ToBoolean(dt.Rows[0]["nfceAtivo"].ToString());
                PedidoCaixa = Convert.ToBoolean(dt.Rows[0]["pedidocaixa"].ToString());
                VoucherIntelliboxes = Convert.ToBoolean(dt.Rows[0]["voucherIntelliboxes"].ToString());
                VoucherPitzi = Convert.ToBoolean(dt.Rows[0]["voucherPitzi"].ToString());
                RecargaManualCaixa = Convert.ToBoolean(dt.Rows[0]["recargaManualCaixa"].ToString());

                // Pix runs its own query and is checked only after the branch row was found.
                ELNELORPix = ConsultaELNELORPix(stNomeBanco);

                Mensagem = string.Empty;
            }
            else
                Mensagem = "Falha ao executar o método Setup.SetupFilial. Entre em contato com o suporte!";
        }

        public bool ConsultaELNELORPix(string stNomeBanco)
        {
            // top 1 1 only tests existence, so any row for the branch turns the flag on whatever
            // its content.
            DataTable dt = fnBanco.execute($@"select top 1 1 from tbSetupELNELORPix where tbFiliais_id = {FilialSetup.IdFilial}", stNomeBanco);
            return (dt != null && dt.Rows.Count > 0);
        }
        
        public bool ConsultaHomologacao(string stNomeBanco)
        {
            // tbsetupsistema is read with no filter, so this is one setting for the whole database
            // and only its first row counts.
            DataTable dt = fnBanco.execute($@"select isnull(tbSetupSistema_Homologacao, 0) tbSetupSistema_Homologacao from tbsetupsistema", stNomeBanco);

            // The cell object goes straight to Convert.ToBoolean. A null table, no rows or a false
            // flag all give false.
            return (dt != null && dt.Rows.Count > 0 && Convert.ToBoolean(dt.Rows[0]["tbSetupSistema_Homologacao"]));
        }
        
        public int ConsultaDigitosComanda(string stNomeBanco)
        {
            DataTable dt = fnBanco.execute($@"select isnull(tbSetupSistema_DigitosComanda, 0) digitosComanda from tbsetupsistema", stNomeBanco);

            // Returns 0 when the setting is null and also when no row or table comes back.
            if (dt != null && dt.Rows.Count > 0)
                return int.Parse(dt.Rows[0]["digitosComanda"].ToString());

            return 0;
        }

        public void DesabilitaECF(string stNomeBanco, string stIdECF)
        {
            // Opens its own connection, so the update commits independently of any caller's
            // transaction.
            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stNomeBanco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand Cmd = new SqlCommand())
                    {
                        Cmd.Connection = Conn;
                        Cmd.Transaction = Tran;
                        Cmd.CommandType = CommandType.Text;
                        Cmd.CommandText = @"update tbsetupecf set tbsetupecf_ativo = 0 where tbsetupecf_id = @idECF";

                        // The id is bound as a string and SQL Server converts it to compare with
                        // tbsetupecf_id. Non-numeric text makes the command fail and end in the
                        // rollback.
                        Cmd.Parameters.Add(new SqlParameter("@idECF", stIdECF));
                        Cmd.ExecuteNonQuery();
                    }
                    Tran.Commit();
                    Conn.Close();
                }
                catch
                {
                    // Failures are rolled back and not rethrown. The method returns nothing, so
                    // the caller cannot tell whether the ECF was disabled, and an unknown id
                    // simply updates no row.
                    Tran.Rollback();
                    Conn.Close();
                }
            }
        }

        public bool ConsultaVersaoAlteracao(string stCodVersao, string stNomeBanco)
        {
            // Quotes are doubled as in the other literal lookups: v'2 becomes v''2.
            string stCodVersaoSql = stCodVersao?.Replace("'", "''");
            DataTable dt = fnBanco.execute($@"select isnull(tbVersoes_Ativo,0) status from tbversoes where tbVersoes_Codigo = '{stCodVersaoSql}'", stNomeBanco);

            // True only when a version row with this code exists and its active flag is set. With
            // several rows only the first is checked.
            return (dt != null && dt.Rows.Count > 0 && Convert.ToBoolean(dt.Rows[0]["status"].ToString()));
        }
    }
}
