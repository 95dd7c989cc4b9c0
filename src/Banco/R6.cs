/*
 * Writes a document record into PAFECF5.ECF_R6 for one ECF serial and movement date.
 * GravaRegistroR6 first calls R1.GravaRegistroR1 on the same connection and transaction. It then
 * copies the ECF_Key of the matching ECF_R1 row into the new ECF_R6 row while the insert trigger
 * is disabled. Both writes are committed together, or rolled back with the exception rethrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Functions.Code;

namespace wsCaixa.Banco
{
    public class R6
    {
        public string SerieECF;
        public string MFAdicional;
        public string Modelo;
        public string NumeroUsuario;
        public string COO;
        public string GNF;
        public string GRG;
        public string CDC;
        public string Denominacao;
        public string DataEmissao;
        public string HoraEmissao;

        /// <summary>
        /// IdFilial is used only for the R1 write; the R6 insert stores no branch value.
        /// </summary>
        public void GravaRegistroR6(string stBanco, string IdFilial, string dataMovimento)
        {
            using (SqlConnection sqlConn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                sqlConn.Open();
                SqlTransaction sqlTrans = sqlConn.BeginTransaction();

                // R1 is written before the R6 insert and inside the same transaction. The SELECT
                // from ECF_R1 below can therefore see its row before commit, and a later failure
                // here rolls it back too.
                R1 Reg1 = new R1();
                Reg1.GravaRegistroR1(sqlConn, sqlTrans, dataMovimento, this.SerieECF, IdFilial);

                using (SqlCommand cmd = new SqlCommand())
                {
                    try
                    {
                        cmd.Connection = sqlConn;
                        cmd.Transaction = sqlTrans;
                        cmd.CommandType = CommandType.Text;
                        // One ECF_R6 row is inserted for each ECF_R1 row matching dtMovimento and
                        // SerieECF; when none matches, nothing is inserted and no error is raised.
                        cmd.CommandText = @"ALTER TABLE [PAFECF5].[ECF_R6] DISABLE TRIGGER [ECF_R6_INS]

                                            INSERT INTO PAFECF5.ECF_R6(ecf_KEY,SerieECF,MFadicional,ECFModelo,ECFUsuario,
  			                                            ECF_COO,ECF_GNF,ECF_GRG,ECF_CDC,ECF_TipoDOC,ECF_DTEmissao,ECF_HoraEmissao)
                                            select ECF_Key, @SerieECF, @MFAdicional, @ECFModelo, @ECFUsuario, @ECF_COO, @ECF_GNF, @ECF_GRG, @ECF_CDC, @ECF_TipoDoc, @ECF_DTEmissao, @ECF_HoraEmissao
                                            from pafecf5.ECF_R1 where dtMovimento = @DataMovimento
                                            and SerieECF = @SerieECF
            
                                            ALTER TABLE [PAFECF5].[ECF_R6] ENABLE TRIGGER [ECF_R6_INS]";

                        cmd.Parameters.Add(new SqlParameter("@SerieECF", this.SerieECF));
                        cmd.Parameters.Add(new SqlParameter("@MFAdicional", this.MFAdicional));
                        cmd.Parameters.Add(new SqlParameter("@ECFModelo", this.Modelo));
                        cmd.Parameters.Add(new SqlParameter("@ECFUsuario", this.NumeroUsuario));
                        cmd.Parameters.Add(new SqlParameter("@ECF_COO", this.COO));
                        cmd.Parameters.Add(new SqlParameter("@ECF_GNF", this.GNF));
                        cmd.Parameters.Add(new SqlParameter("@ECF_GRG", this.GRG));
                        cmd.Parameters.Add(new SqlParameter("@ECF_CDC", this.CDC));
                        // Denominacao is stored in column ECF_TipoDOC.
                        cmd.Parameters.Add(new SqlParameter("@ECF_TipoDoc", this.Denominacao));
                        cmd.Parameters.Add(new SqlParameter("@ECF_DTEmissao", this.DataEmissao));
                        cmd.Parameters.Add(new SqlParameter("@ECF_HoraEmissao", this.HoraEmissao));
                        cmd.Parameters.Add(new SqlParameter("@DataMovimento", dataMovimento));

                        cmd.ExecuteNonQuery();
                        // Commits the R1 write and the R6 insert as one unit.
                        sqlTrans.Commit();

                        sqlConn.Close();
                    }
                    catch
                    {
                        // Undoes the R1 write, the trigger changes and any inserted rows, then
                        // rethrows.
                        sqlTrans.Rollback();
                        sqlConn.Close();
                        throw;
                    }
                }
            }
        }

    }
}
