/*
 * Writes a payment record into PAFECF5.ECF_R7 for one ECF serial and movement date, taking ECF_Key
 * from the matching ECF_R1 row. GravaRegistroR7 opens its own connection and transaction and runs
 * the trigger disable, the insert and the enable as one batch. It then commits, or rolls back and
 * rethrows.
 */
using System.Data;
using System.Data.SqlClient;
using Functions.Code;

namespace wsCaixa.Banco
{
    public class R7
    {
        public string SerieECF;
        public string MFAdicional;
        public string Modelo;
        public string NumeroUsuario;
        public string COO;
        public string CCF;
        public string GNF;
        public string MeioPagamento;
        public string ValorPagamento;

        /// <summary>
        /// Expects the ECF_R1 row for this serial and date to exist already, since this method does
        /// not write it.
        /// </summary>
        public void GravaRegistroR7(string stBanco, string dataMovimento)
        {
            using (SqlConnection sqlConn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                sqlConn.Open();
                // All three statements run under this transaction, so a rollback also reverts the
                // trigger state.
                SqlTransaction sqlTrans = sqlConn.BeginTransaction();

                using (SqlCommand cmd = new SqlCommand())
                {
                    try
                    {
                        cmd.Connection = sqlConn;
                        cmd.Transaction = sqlTrans;
                        cmd.CommandType = CommandType.Text;
                        // Each ECF_R1 row matching dtMovimento and SerieECF yields one ECF_R7 row;
                        // no match inserts nothing and raises no error.
                        cmd.CommandText = @"ALTER TABLE [PAFECF5].[ECF_R7] DISABLE TRIGGER [ECF_R7_INS]

                                            INSERT INTO PAFECF5.ECF_R7(ecf_KEY,SerieECF,MFadicional,ECFModelo,ECFUsuario,
  			                                            ECF_COO,ECF_CCF,ECF_GNF,ECF_MeioPagamento,ECF_ValorPagamento,ECF_Estorno,ECF_ValorEstorno)

                                            select ECF_Key, @SerieECF, @MFAdicional, @ECFModelo, @ECFUsuario, @ECF_COO, @ECF_CCF, @ECF_GNF, @ECF_MeioPagamento, @ECF_ValorPagamento, @ECF_Estorno, @ECF_ValorEstorno
                                            from pafecf5.ECF_R1 where dtMovimento = @DataMovimento
                                            and SerieECF = @SerieECF               

                                            ALTER TABLE [PAFECF5].[ECF_R7] ENABLE TRIGGER [ECF_R7_INS]";

                        cmd.Parameters.Add(new SqlParameter("@SerieECF", this.SerieECF));
                        cmd.Parameters.Add(new SqlParameter("@MFAdicional", this.MFAdicional));
                        cmd.Parameters.Add(new SqlParameter("@ECFModelo", this.Modelo));
                        cmd.Parameters.Add(new SqlParameter("@ECFUsuario", this.NumeroUsuario));
                        cmd.Parameters.Add(new SqlParameter("@ECF_COO", this.COO));
                        cmd.Parameters.Add(new SqlParameter("@ECF_CCF", this.CCF));
                        cmd.Parameters.Add(new SqlParameter("@ECF_GNF", this.GNF));
                        cmd.Parameters.Add(new SqlParameter("@ECF_MeioPagamento", this.MeioPagamento));
                        cmd.Parameters.Add(new SqlParameter("@ECF_ValorPagamento", this.ValorPagamento));
                        // ECF_Estorno and ECF_ValorEstorno get these fixed values for every row,
                        // with no field to override them.
                        cmd.Parameters.Add(new SqlParameter("@ECF_Estorno", "N"));
                        cmd.Parameters.Add(new SqlParameter("@ECF_ValorEstorno", "0000000000000"));
                        // dataMovimento is passed as a string and compared against
                        // ECF_R1.dtMovimento in the SELECT.
                        cmd.Parameters.Add(new SqlParameter("@DataMovimento", dataMovimento));

                        cmd.ExecuteNonQuery();
                        sqlTrans.Commit();

                        sqlConn.Close();
                    }
                    catch
                    {
                        // Rolls back before rethrowing, so a failed batch leaves neither rows nor
                        // a changed trigger state behind.
                        sqlTrans.Rollback();
                        sqlConn.Close();
                        throw;
                    }
                }
            }
        }
    }
}
