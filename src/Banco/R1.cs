using System.Data;
using System.Data.SqlClient;

namespace wsCaixa.Banco
{
    /// <summary>
    /// PAF-ECF R1 record: the head row of a movement day for one ECF, which the R5, R6 and R7
    /// records hang from through its ECF_Key.
    /// </summary>
    public class R1
    {
        /// <summary>
        /// Writes the R1 row for the ECF and movement day inside the caller's transaction, unless
        /// one is already there.
        /// </summary>
        public void GravaRegistroR1(SqlConnection sqlConn, SqlTransaction sqlTrans, string dataMovimento, string SerieECF, string IdFilial)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = sqlConn;
                cmd.Transaction = sqlTrans;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"IF NOT EXISTS (select 1 from pafecf5.ECF_R1 where dtMovimento = @DataMovimento and SerieECF = @SerieECF)
                                        INSERT INTO PAFECF5.ECF_R1(dtMovimento, SerieECF, tbFiliais_id)
                                        VALUES (@DataMovimento, @SerieECF, @IdFilial)";

                cmd.Parameters.Add(new SqlParameter("@DataMovimento", dataMovimento));
                cmd.Parameters.Add(new SqlParameter("@SerieECF", SerieECF));
                cmd.Parameters.Add(new SqlParameter("@IdFilial", IdFilial));

                cmd.ExecuteNonQuery();
            }
        }
    }
}
