/*
 * Reads and stores GUID keys per branch CNPJ and acquirer in vendas.tbChaveGuidVFPe with
 * parameterized SQL. ConsultaGuid fetches a key for a branch and POS device, and CadastraGuid
 * inserts a key inside a transaction.
 */
using Functions;
using Functions.Code;
using System.Data;
using System.Data.SqlClient;

namespace wsCaixa.Banco
{
	public class VFPe
	{
		public string ConsultaGuid(string stNomeBanco, string stCNPJFilial, string stSerialPOS)
		{
			DataTable dt = new DataTable();

			// The join on acquirer links the key to POS setup rows. An empty serial turns off the
			// serial filter, so any POS with a matching acquirer qualifies.
			using (SqlConnection cn = new SqlConnection(Conexao.ConnectionString(stNomeBanco)))
			using (SqlCommand cmd = new SqlCommand(@"select top 1 tbChaveGuidVFPe_GUID from vendas.tbChaveGuidVFPe
                                                                join tbsetuppos on tbChaveGuidVFPe_Adquirente = tbSetupPOS_Adquirente
                                                                where tbChaveGuidVFPe_CNPJ = @CNPJ and(tbSetupPOS_NumeroSerie = @SerialPOS or @SerialPOS = '')", cn))
			{
				cmd.CommandType = CommandType.Text;
				cmd.Parameters.Add(new SqlParameter("@CNPJ", SqlDbType.VarChar)).Value = stCNPJFilial ?? string.Empty;
				// Null becomes an empty string, so the query's @SerialPOS = '' test applies and no
				// serial filter is used.
				cmd.Parameters.Add(new SqlParameter("@SerialPOS", SqlDbType.VarChar)).Value = stSerialPOS ?? string.Empty;

				using (SqlDataAdapter da = new SqlDataAdapter(cmd))
				{
					da.Fill(dt);
				}
			}

			// With no matching row the caller gets an empty string, not null.
			if (dt != null && dt.Rows.Count > 0)
			{
				return dt.Rows[0][0].ToString();
			}
			else
			{
				return string.Empty;
			}
		}

		public void CadastraGuid(string stNomeBanco, string stCNPJFilial, string stAdquirente, string stGUID)
		{
			using (SqlConnection cn = new SqlConnection(Conexao.ConnectionString(stNomeBanco)))
			{
				cn.Open();
				SqlTransaction tran = cn.BeginTransaction();

				try
				{
					using (SqlCommand cmd = new SqlCommand())
					{
						cmd.Connection = cn;
						cmd.Transaction = tran;
						cmd.CommandType = CommandType.Text;
						// The insert is skipped when the GUID already exists, whatever the CNPJ or
						// acquirer, so repeating a call adds nothing.
						cmd.CommandText = @"if not exists(select * from vendas.tbChaveGuidVFPe where tbChaveGuidVFPe_GUID = @tbChaveGuidVFPe_GUID)
                                                INSERT INTO vendas.tbChaveGuidVFPe(tbChaveGuidVFPe_CNPJ, tbChaveGuidVFPe_Adquirente, tbChaveGuidVFPe_GUID)
                                                values (@tbChaveGuidVFPe_CNPJ, @tbChaveGuidVFPe_Adquirente, @tbChaveGuidVFPe_GUID)";

						cmd.Parameters.Add(new SqlParameter("@tbChaveGuidVFPe_CNPJ", SqlDbType.VarChar)).Value = stCNPJFilial;
						cmd.Parameters.Add(new SqlParameter("@tbChaveGuidVFPe_Adquirente", SqlDbType.VarChar)).Value = stAdquirente;
						cmd.Parameters.Add(new SqlParameter("@tbChaveGuidVFPe_GUID", SqlDbType.VarChar)).Value = stGUID;

						cmd.ExecuteNonQuery();

						tran.Commit();

						cn.Close();
					}
				}
				catch
				{
					// Any failure, the commit included, rolls the transaction back and rethrows
					// the original exception.
					tran.Rollback();

					cn.Close();

					throw;
				}
			}
		}
	}
}
