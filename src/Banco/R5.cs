/*
 * Copies one line item of a fiscal day into PAFECF5.ECF_R5. The caller fills the public string
 * fields, then GravaRegistroR5 sends them in one transaction together with the key read from the
 * ECF_R1 row for the same serial and movement date. The insert runs with the table's insert
 * trigger switched off, and the same batch switches it back on. Nothing is written when no ECF_R1
 * row matches, and when the command fails the transaction is rolled back and the exception
 * rethrown.
 */
using System.Data;
using System.Data.SqlClient;
using Functions.Code;

namespace wsCaixa.Banco
{
    public class R5
    {
        public string SerieECF;
        public string MFAdicional;
        public string Modelo;
        public string NumeroUsuario;
        public string COO;
        public string ContadorDocumento;
        public string Item;
        public string Produto;
        public string Descricao;
        public string Quantidade;
        public string Unidade;
        public string ValorUnitario;
        public string Desconto;
        public string Acrescimo;
        /// <summary>
        /// Stored in column ECF_Liquido.
        /// </summary>
        public string TotalItem;
        public string Totalizador;

        /// <summary>
        /// Stored in ECF_ItemCancelado; null is sent as "N".
        /// </summary>
        public string Cancelamento;
        public string QtdCancelada;
        public string ValorCancelado;
        /// <summary>
        /// Stored in ECF_CancelaItem; null is sent as a 13-character string of zeros.
        /// </summary>
        public string CancelamentoAcrescimo;

        /// <summary>
        /// stBanco selects the connection string through Conexao.ConnectionString. dataMovimento is
        /// sent as a string and, together with SerieECF, must match an ECF_R1 row for anything to
        /// be inserted.
        /// </summary>
        public void GravaRegistroR5(string stBanco, string dataMovimento)
        {
            using (SqlConnection sqlConn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                sqlConn.Open();
                // The transaction covers the trigger disable, the insert and the enable, so a
                // rollback undoes all three.
                SqlTransaction sqlTrans = sqlConn.BeginTransaction();
                using (SqlCommand cmd = new SqlCommand())
                {
                    try
                    {
                        cmd.Connection = sqlConn;
                        cmd.Transaction = sqlTrans;
                        cmd.CommandType = CommandType.Text;
                        // INSERT ... SELECT writes one ECF_R5 row for each ECF_R1 row matching
                        // date and serial, and each row carries that R1 row's ECF_Key. For
                        // example, two matching R1 rows yield two R5 rows that differ only in the
                        // key, and no match yields zero rows without an error.
                        cmd.CommandText = @"ALTER TABLE [PAFECF5].[ECF_R5] DISABLE TRIGGER [ECF_R5_INS]

                                                INSERT INTO PAFECF5.ECF_R5(ecf_KEY,SerieECF,MFadicional,ECFModelo,ECFUsuario,
  		                                                ECF_COO,ECF_Contador,ECF_Item,ECF_Produto,ECF_Descricao,ECF_Quantidade,ECF_Unidade,
  		                                                ECF_Unitario,ECF_Desconto,ECF_Acrescimo,ECF_Liquido,ECF_Totalizador,ECF_ItemCancelado,
  		                                                ECF_QtdeCancelado,ECF_ValorCancelado,ECF_CancelaItem,
		                                                ECF_IAT,ECF_IPPT,ECF_DecimaisQtde,ECF_DecimaisValor)
                                                select ECF_Key, @SerieECF, @MFAdicional, @ECFModelo, @ECFUsuario, @ECF_COO, @ECF_CCF, @ECF_Item, @ECF_Produto,
		                                                @ECF_Descricao,@ECF_Quantidade,@ECF_Unidade,@ECF_Unitario,@ECF_Desconto,@ECF_Acrescimo,@ECF_Liquido,@ECF_Totalizador,
                                                        @ECF_ItemCancelado,@ECF_QtdeCancelado,@ECF_ValorCancelado,@ECF_CancelaItem,@ECF_IAT,@ECF_IPPT,@ECF_DecimaisQtde,@ECF_DecimaisValor
                                                from pafecf5.ECF_R1 where dtMovimento = @DataMovimento
                                                and SerieECF = @SerieECF            

                                                ALTER TABLE [PAFECF5].[ECF_R5] ENABLE TRIGGER [ECF_R5_INS]";

                        cmd.Parameters.Add(new SqlParameter("@SerieECF", this.SerieECF));
                        cmd.Parameters.Add(new SqlParameter("@MFAdicional", this.MFAdicional));
                        cmd.Parameters.Add(new SqlParameter("@ECFModelo", this.Modelo));
                        cmd.Parameters.Add(new SqlParameter("@ECFUsuario", this.NumeroUsuario));
                        cmd.Parameters.Add(new SqlParameter("@ECF_COO", this.COO));
                        cmd.Parameters.Add(new SqlParameter("@ECF_CCF", this.ContadorDocumento));
                        cmd.Parameters.Add(new SqlParameter("@ECF_Item", this.Item));
                        cmd.Parameters.Add(new SqlParameter("@ECF_Produto", this.Produto));
                        cmd.Parameters.Add(new SqlParameter("@ECF_Descricao", this.Descricao));
                        cmd.Parameters.Add(new SqlParameter("@ECF_Quantidade", this.Quantidade));
                        cmd.Parameters.Add(new SqlParameter("@ECF_Unidade", this.Unidade));
                        cmd.Parameters.Add(new SqlParameter("@ECF_Unitario", this.ValorUnitario));
                        cmd.Parameters.Add(new SqlParameter("@ECF_Desconto", this.Desconto));
                        cmd.Parameters.Add(new SqlParameter("@ECF_Acrescimo", this.Acrescimo));
                        cmd.Parameters.Add(new SqlParameter("@ECF_Liquido", this.TotalItem));
                        cmd.Parameters.Add(new SqlParameter("@ECF_Totalizador", this.Totalizador));
                        cmd.Parameters.Add(new SqlParameter("@ECF_ItemCancelado", this.Cancelamento ?? "N"));
                        cmd.Parameters.Add(new SqlParameter("@ECF_QtdeCancelado", this.QtdCancelada));
                        cmd.Parameters.Add(new SqlParameter("@ECF_ValorCancelado", this.ValorCancelado));
                        cmd.Parameters.Add(new SqlParameter("@ECF_CancelaItem", this.CancelamentoAcrescimo ?? "0000000000000"));
                        // These four values are fixed for every row written here, whatever the
                        // fields hold.
                        cmd.Parameters.Add(new SqlParameter("@ECF_IAT", "A"));
                        cmd.Parameters.Add(new SqlParameter("@ECF_IPPT", "T"));
                        cmd.Parameters.Add(new SqlParameter("@ECF_DecimaisQtde", "0"));
                        cmd.Parameters.Add(new SqlParameter("@ECF_DecimaisValor", "2"));
                        cmd.Parameters.Add(new SqlParameter("@DataMovimento", dataMovimento));

                        cmd.ExecuteNonQuery();
                        // Commit is reached only after the whole batch ran without an exception.
                        sqlTrans.Commit();

                        sqlConn.Close();
                    }
                    catch
                    {
                        // Rolls back, so the trigger state and any inserted rows revert, then
                        // rethrows the original exception to the caller.
                        sqlTrans.Rollback();
                        sqlConn.Close();
                        throw;
                    }
                }
            }
        }
    }
}
