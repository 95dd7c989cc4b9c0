/*
 * Sends a loyalty-points SMS for an order through the Zenvia REST API and records the attempt in
 * integracoes.tbLogSMSZenvia. Both EnviaSMS overloads follow the same path. They load the loyalty
 * setup and stop when it or the order's points rows are missing. They stop again when an SMS of
 * the same type is already logged for the order. Otherwise they fill the template for the type,
 * post it with Post, and insert a log row holding Post's return. One overload works entirely
 * inside the caller's connection and transaction; the other reads through fnBanco.execute and
 * writes the log in a transaction of its own.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;

namespace wsCaixa.Banco
{
    public class Zenvia
    {
        /// <summary>
        /// Transactional overload: the duplicate check, the identity read and the log insert all
        /// run on Conn and Tran. The log row therefore commits or rolls back with the caller's
        /// work, even though the SMS itself has already been sent by then.
        /// </summary>
        public void EnviaSMS(SqlConnection Conn, SqlTransaction Tran, string IdPedido, DataTable dtPedidoPontos, string IdFilial, string stTelefoneCliente, string stTipo)
        {
            ProgramaFidelidadeBrisania bllPrograma = new ProgramaFidelidadeBrisania();
            DataTable dtPrograma = bllPrograma.ConsultaSetup(Conn, Tran);

            if (dtPrograma == null) { return; }
            if (dtPrograma.Rows.Count == 0) { return; }
            if (dtPedidoPontos == null) { return; }
            if (dtPedidoPontos.Rows.Count == 0) { return; }

            string stSMS = string.Empty;
            long idPedidoFiltro;
            long.TryParse(IdPedido, out idPedidoFiltro);
            // The deduplication key is the order id plus the message type. stTipo has its
            // apostrophes doubled to fit inside the quoted literal, and a non-numeric IdPedido is
            // searched as 0.
            DataTable dtZenvia = fnBanco.executeComTransacao(string.Format(@"select * from integracoes.tbLogSMSZenvia where tbpedidovenda_id = {0} and tbLogSMSZenvia_TipoSMS = '{1}'", idPedidoFiltro, (stTipo ?? string.Empty).Replace("'", "''")), Conn, Tran, false);
            if (dtZenvia != null && dtZenvia.Rows.Count > 0)
            {
                return;
            }

            // Each type picks one template column from the first setup row. The type names must
            // match exactly, accents and spaces included.
            switch (stTipo)
            {
                case "ACUMULO PONTOS":
                    stSMS = dtPrograma.Rows[0]["tbSetupProgramaFidelidade_SMSAcumuloPontos"].ToString();
                    break;
                case "UTILIZAÇÃO PONTOS":
                    stSMS = dtPrograma.Rows[0]["tbSetupProgramaFidelidade_SMSUtilizacaoPontos"].ToString();
                    break;
                case "ESTORNO PONTOS":
                    stSMS = dtPrograma.Rows[0]["tbSetupProgramaFidelidade_SMSEstornoPontos"].ToString();
                    break;
            }
            Filial bllFilial = new Filial();
            DataTable dtFilial = bllFilial.ConsultaFilial(Conn, Tran, IdFilial);

            // Only line feeds are removed. For example, a template "Voce tem\n%NOVOSPONTOS%
            // pontos" with PontosAcumulados 150 becomes "Voce tem150 pontos".
            stSMS = stSMS.Replace("\n", "");
            // %ESTORNOPONTOS% is filled from PontosAcumulados, the same column as %NOVOSPONTOS%. A
            // placeholder that does not appear in the template causes no change.
            stSMS = stSMS.Replace("%NOVOSPONTOS%", dtPedidoPontos.Rows[0]["tbPedidoVendaPontos_PontosAcumulados"].ToString())
            .Replace("%PONTOSUTILIZADOS%", dtPedidoPontos.Rows[0]["tbPedidoVendaPontos_PontosUtilizados"].ToString())
            .Replace("%ESTORNOPONTOS%", dtPedidoPontos.Rows[0]["tbPedidoVendaPontos_PontosAcumulados"].ToString());

            // IDENT_CURRENT returns the table's last generated identity value. It is read before
            // this order's log row is inserted and is sent to Zenvia as the message id.
            DataTable sq = fnBanco.executeComTransacao("select IDENT_CURRENT('integracoes.tbLogSMSZenvia')", Conn, Tran, false);
            // The sender is the fantasia name from the first branch row. The recipient is the
            // customer phone with 55 prepended, so a local number is sent as 55 followed by its
            // digits.
            string stRetorno = Post(dtPrograma.Rows[0]["tbSetupProgramaFidelidade_LoginZenvia"].ToString()
                                    , dtPrograma.Rows[0]["tbSetupProgramaFidelidade_SenhaZenvia"].ToString(), dtFilial.Rows[0]["tbfiliais_fantasia"].ToString(),
                                    "55" + stTelefoneCliente, stSMS, sq.Rows[0][0].ToString());

            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = Conn;
                cmd.Transaction = Tran;
                cmd.CommandType = CommandType.Text;
                // Post's return is logged whether it is a response body or an error text. A failed
                // send is therefore logged too, and it blocks later attempts of the same type for
                // this order.
                cmd.CommandText = @"insert into integracoes.tbLogSMSZenvia (tbPedidoVenda_Id, tbLogSMSZenvia_TipoSMS, tbLogSMSZenvia_Retorno)
                                              values (@tbPedidoVenda_Id, @tbLogSMSZenvia_TipoSMS, @tbLogSMSZenvia_Retorno)";
                cmd.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", SqlDbType.BigInt)).Value = IdPedido;
                cmd.Parameters.Add(new SqlParameter("@tbLogSMSZenvia_TipoSMS", SqlDbType.VarChar, 30)).Value = stTipo;
                cmd.Parameters.Add(new SqlParameter("@tbLogSMSZenvia_Retorno", SqlDbType.VarChar, 500)).Value = stRetorno;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Standalone overload: the setup, branch, duplicate and identity reads go through Banco.
        /// Only the log insert gets its own connection and transaction.
        /// </summary>
        public void EnviaSMS(string Banco, string IdPedido, DataTable dtPedidoPontos, string IdFilial, string stTelefoneCliente, string stTipo)
        {
            ProgramaFidelidadeBrisania bllPrograma = new ProgramaFidelidadeBrisania();
            DataTable dtPrograma = bllPrograma.ConsultaSetup(Banco);

            if (dtPrograma == null)
            { return; }
            if (dtPrograma.Rows.Count == 0)
            { return; }
            if (dtPedidoPontos == null)
            { return; }
            if (dtPedidoPontos.Rows.Count == 0)
            { return; }

            string stSMS = string.Empty;
            long idPedidoFiltro;
            long.TryParse(IdPedido, out idPedidoFiltro);
            DataTable dtZenvia = fnBanco.execute(string.Format(@"select * from integracoes.tbLogSMSZenvia where tbpedidovenda_id = {0} and tbLogSMSZenvia_TipoSMS = '{1}'", idPedidoFiltro, (stTipo ?? string.Empty).Replace("'", "''")), Banco);
            if (dtZenvia != null && dtZenvia.Rows.Count > 0)
            {
                return;
            }

            switch (stTipo)
            {
                case "ACUMULO PONTOS":
                    stSMS = dtPrograma.Rows[0]["tbSetupProgramaFidelidade_SMSAcumuloPontos"].ToString();
                    break;
                case "UTILIZAÇÃO PONTOS":
                    stSMS = dtPrograma.Rows[0]["tbSetupProgramaFidelidade_SMSUtilizacaoPontos"].ToString();
                    break;
                case "ESTORNO PONTOS":
                    stSMS = dtPrograma.Rows[0]["tbSetupProgramaFidelidade_SMSEstornoPontos"].ToString();
                    break;
            }
            Filial bllFilial = new Filial();
            DataTable dtFilial = bllFilial.ConsultaFilial(Banco, IdFilial);

            stSMS = stSMS.Replace("\n", "");
            stSMS = stSMS.Replace("%NOVOSPONTOS%", dtPedidoPontos.Rows[0]["tbPedidoVendaPontos_PontosAcumulados"].ToString())
            .Replace("%PONTOSUTILIZADOS%", dtPedidoPontos.Rows[0]["tbPedidoVendaPontos_PontosUtilizados"].ToString())
            .Replace("%ESTORNOPONTOS%", dtPedidoPontos.Rows[0]["tbPedidoVendaPontos_PontosAcumulados"].ToString());

            DataTable sq = fnBanco.execute("select IDENT_CURRENT('integracoes.tbLogSMSZenvia')", Banco);
            string stRetorno = Post(dtPrograma.Rows[0]["tbSetupProgramaFidelidade_LoginZenvia"].ToString()
                                    , dtPrograma.Rows[0]["tbSetupProgramaFidelidade_SenhaZenvia"].ToString(), dtFilial.Rows[0]["tbfiliais_fantasia"].ToString(),
                                    "55" + stTelefoneCliente, stSMS, sq.Rows[0][0].ToString());

            // Opened only after the SMS has been posted. Open sits outside the try, so a
            // connection failure propagates. An insert failure, by contrast, is rolled back and
            // not passed on.
            using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(Banco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();
                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = Conn;
                        cmd.Transaction = Tran;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = @"insert into integracoes.tbLogSMSZenvia (tbPedidoVenda_Id, tbLogSMSZenvia_TipoSMS, tbLogSMSZenvia_Retorno)
                                              values (@tbPedidoVenda_Id, @tbLogSMSZenvia_TipoSMS, @tbLogSMSZenvia_Retorno)";
                        cmd.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", SqlDbType.BigInt)).Value = IdPedido;
                        cmd.Parameters.Add(new SqlParameter("@tbLogSMSZenvia_TipoSMS", SqlDbType.VarChar, 30)).Value = stTipo;
                        cmd.Parameters.Add(new SqlParameter("@tbLogSMSZenvia_Retorno", SqlDbType.VarChar, 500)).Value = stRetorno;
                        cmd.ExecuteNonQuery();
                    }

                    Tran.Commit();
                }
                catch
                {
                    Tran.Rollback();
                }
                finally
                {
                    if (Conn.State == ConnectionState.Open)
                        Conn.Close();
                }
            }
        }
        /// <summary>
        /// Sends one SMS with Basic credentials built from user:password in UTF-8 Base64. Sender,
        /// recipient, text and id go through JsonConvert.ToString, so quotes and line breaks are
        /// escaped and nulls become empty strings. On success the raw response body is returned. On
        /// any exception, including the WebException that GetResponse raises for a non-success
        /// status, the exception message is returned instead.
        /// </summary>
        public string Post(string stUser, string stSenha, string stRemetente, string stDestinatario, string stSMS, string stId)
        {
            try
            {
                var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(stUser + ":" + stSenha);
                string stCredencial = Convert.ToBase64String(plainTextBytes);

                var req = (HttpWebRequest)WebRequest.Create("https://api-rest.zenvia.com/services/send-sms");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.Headers.Add("Authorization: Basic " + stCredencial);

                string streamArray = "{\"sendSmsRequest\": " +
                "{" +
                    "\"from\": " + Newtonsoft.Json.JsonConvert.ToString(stRemetente ?? string.Empty) + "," +
                    "\"to\": " + Newtonsoft.Json.JsonConvert.ToString(stDestinatario ?? string.Empty) + "," +
                    "\"schedule\": \"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\"," +
                    "\"msg\": " + Newtonsoft.Json.JsonConvert.ToString(stSMS ?? string.Empty) + "," +
                    "\"callbackOption\": \"NONE\"," +
                    "\"id\": " + Newtonsoft.Json.JsonConvert.ToString(stId ?? string.Empty) + "," +
                    "\"aggregateId\": \"\"" +
                "}" +
                "}";

                using (StreamWriter streamWriter = new StreamWriter(req.GetRequestStream()))
                {
                    streamWriter.Write(streamArray);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream()))
                {
                    var results = rd.ReadToEnd().ToString();

                    return results;
                }
            }
            catch (WebException ex)
            {
                // The error response is disposed unread; only the exception message reaches the
                // caller.
                using (var resp = ex.Response)
                {
                    return ex.Message;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
