/*
 * Calls the partner's Conecta web API over HTTP POST to cancel a charge by ticket number and to
 * consume or revert a voucher, choosing the homologation or the production host from markers in
 * the database name. The voucher calls first fetch a token through GetToken and send it in the
 * Authorization header, while the charge cancellation sends no credential. ConsomeVoucherGenerali
 * and EstornaVoucherGenerali report failure as a non-empty message string and success as an empty
 * one. CancelarCobranca returns nothing. Only after it has read a response body does it call
 * InsertLog, which clears the order's contract and term and stores the sent and received JSON in
 * one transaction.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Net;
using System.IO;
using System.Security.Policy;

namespace wsCaixa.Banco
{
    public class Generali
    {
        /// <summary>
        /// Holder for GetToken's outcome. On success access_token carries the whole response body,
        /// and on failure error_description carries the exception message. Both start as empty
        /// strings, so callers can compare them against "".
        /// </summary>
        private class TokenGenerali
        {
            public string token_type = string.Empty;
            public int expires_in;
            public string refresh_token = string.Empty;
            public string access_token = string.Empty;
            public string error = string.Empty;
            public string error_description = string.Empty;
            public DateTime validade;
        }

        public void CancelarCobranca(string stBanco, long idPedido, string numeroBilhete)
        { 
            var stJson = string.Empty;
            string stUrlAPI = "";

            // A database name containing any of the five markers selects the homologation host.
            // For example, "LOJA_QA_01" contains "_QA_" and posts to the hom address, while a name
            // with none of the markers posts to production. The same test recurs in every method
            // here, so a new marker has to be added to each one.
            if (stBanco.Contains("_QA_") || stBanco.Contains("DEVEL_") || stBanco.Contains("TESTE_") || stBanco.Contains("TREINAMENTO_") || stBanco.Contains("COMERCIAL_"))
            {
                stUrlAPI = "https://generaliagregue.hom.oriontools.com.br/api/Conecta/Cancela_Cobranca";
            }
            else
            {
                stUrlAPI = "https://generaliagregue.oriontools.com.br/api/Conecta/Cancela_Cobranca";
            }

            var httpWebRequestJson = (HttpWebRequest)WebRequest.Create(stUrlAPI);
            httpWebRequestJson.Method = "POST";
            httpWebRequestJson.ContentType = "application/json";

            // JsonConvert.ToString turns the ticket into a quoted, escaped JSON string, so a value
            // ab"c is sent as "ab\"c". A null ticket is sent as an empty string.
            stJson = "{\"operation\":\"999\", \"numeroDoBilhete\": " + Newtonsoft.Json.JsonConvert.ToString(numeroBilhete ?? string.Empty) + "}";

            // The body is written before the try below, so a failure to connect or to send here
            // propagates to the caller instead of being caught.
            using (StreamWriter streamWriter = new StreamWriter(httpWebRequestJson.GetRequestStream()))
            {
                streamWriter.Write(stJson);
                streamWriter.Flush();
                streamWriter.Close();
            }

            try
            {    
                // GetResponse throws a WebException for a non-success HTTP status, and the catch
                // below absorbs it. InsertLog therefore runs only when the partner answered with
                // success and its body was read.
                HttpWebResponse httpResponseJson = (HttpWebResponse)httpWebRequestJson.GetResponse();
                var streamReaderJson = new StreamReader(httpResponseJson.GetResponseStream());
                var result = streamReaderJson.ReadToEnd();
                try
                {
                    // Any exception from InsertLog or from the Close calls is absorbed by the
                    // surrounding catch, so the caller sees no difference.
                    InsertLog(stBanco, idPedido, stJson, result.ToString());

                    httpResponseJson.Close();
                    streamReaderJson.Close();
               }
                catch
                {
                }
            }
            catch (WebException ex)
            {
                var resp = (HttpWebResponse)ex.Response;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs both statements as one batch inside one transaction. The update blanks
        /// tbPedidoVendaGarantia_Contrato and nulls tbPedidoVendaGarantia_Termo for the order, and
        /// the insert records the sent and returned JSON. If either statement fails, Rollback
        /// undoes both and the error is not passed on.
        /// </summary>
        private void InsertLog(string stBanco, long idPedido, string jsonEnvio, string jsonRetorno)
        {
            using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
            {
                // Open and BeginTransaction sit outside the try, so a connection failure
                // propagates to the caller rather than reaching the rollback.
                Conn.Open();

                SqlTransaction Tran = Conn.BeginTransaction();
                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = Conn;
                        cmd.Transaction = Tran;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = @"update tbpedidovendagarantia set tbPedidoVendaGarantia_Contrato = '', tbPedidoVendaGarantia_Termo = null where tbpedidovenda_id = @tbPedidoVenda_Id
                                               insert into integracoes.tbLogIntegracaoConectaGenerali (tbPedidoVenda_Id, JsonRetorno, JsonEnvio) values (@tbPedidoVenda_Id, @JsonRetorno, @JsonEnvio)";

                        // A single @tbPedidoVenda_Id parameter serves both the update and the
                        // insert in the batch.
                        cmd.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", SqlDbType.BigInt)).Value = idPedido;
                        cmd.Parameters.Add(new SqlParameter("@JsonRetorno", SqlDbType.VarChar)).Value = jsonRetorno;
                        cmd.Parameters.Add(new SqlParameter("@JsonEnvio", SqlDbType.VarChar)).Value = jsonEnvio;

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
        /// Returns an empty string when the voucher update is accepted. Otherwise it returns one of
        /// three things: the token error, the partner's message for a non-zero code, or a text
        /// prefixed by the kind of failure, with apostrophes removed from the exception message.
        /// </summary>
        public string ConsomeVoucherGenerali(SqlConnection Conn, SqlTransaction Tran, string stBanco, string stIdPedido, string stVoucher, string stModelo)
        {
            string stMsg = string.Empty;
            Generali.RetornoJsonVoucher DadosRetorno = new Generali.RetornoJsonVoucher();
            Generali.TokenGenerali retorno = GetToken(stBanco);
            // error_description starts empty and is filled only by GetToken's catch blocks. A
            // non-empty value therefore means the token request failed, and no voucher call is
            // made.
            if (retorno.error_description != "")
            {
                stMsg = retorno.error_description;
                return stMsg;
            }
            string stJson = string.Empty;
            string stUrlAPI = string.Empty;

            string stLoginAux = retorno.access_token;

            if (stBanco.Contains("_QA_") || stBanco.Contains("DEVEL_") || stBanco.Contains("TESTE_") || stBanco.Contains("TREINAMENTO_") || stBanco.Contains("COMERCIAL_"))
            {
                stUrlAPI = "https://generaliagregue.hom.oriontools.com.br/api/Conecta/atualizar_voucher";                 
            }
            else
            {
                stUrlAPI = "https://generaliagregue.oriontools.com.br/api/Conecta/atualizar_voucher";                 
            }
            
            var httpWebRequestJson = (HttpWebRequest)WebRequest.Create(stUrlAPI);
            httpWebRequestJson.Method = "POST";
            httpWebRequestJson.ContentType = "application/json";
            // The raw token body returned by GetToken is placed in the header after the word
            // Basic.
            httpWebRequestJson.Headers.Add("Authorization: Basic " + stLoginAux);

            // Both dataPagamentoFranquia and dataFinalizacaoIndenizacao receive today's local date
            // as eight digits: year, month, day.
            string dataAux = DateTime.Now.ToString("yyyyMMdd");

            // stIdPedido is sent as numeroBilhete. Voucher, ticket and model are escaped by
            // JsonConvert.ToString, while the dates are inserted between literal quotes.
            stJson = "{\"operation\":\"999\",\"numeroVoucher\":" + Newtonsoft.Json.JsonConvert.ToString(stVoucher ?? string.Empty) + ", \"numeroBilhete\":" + Newtonsoft.Json.JsonConvert.ToString(stIdPedido ?? string.Empty) + ", \"dataPagamentoFranquia\":\"" + dataAux + "\", \"dataFinalizacaoIndenizacao\":\"" + dataAux + "\",\"aparelhoIndenizado\":" + Newtonsoft.Json.JsonConvert.ToString(stModelo ?? string.Empty) + "}";

            using (StreamWriter streamWriter = new StreamWriter(httpWebRequestJson.GetRequestStream()))
            {
                streamWriter.Write(stJson); ;
                streamWriter.Flush();
                streamWriter.Close();
            }
            
            try
            {
                HttpWebResponse httpResponseJson = (HttpWebResponse)httpWebRequestJson.GetResponse();
                var streamReaderJson = new StreamReader(httpResponseJson.GetResponseStream());
                var result = streamReaderJson.ReadToEnd();
                try
                {
                     // A non-zero code in the body is a partner-side failure, and its message is returned.
                     DadosRetorno = Newtonsoft.Json.JsonConvert.DeserializeObject<Generali.RetornoJsonVoucher>(result.ToString());
                     // A code of "0", or a code that is missing or not an integer, leaves stMsg
                     // empty, so the call counts as accepted. A code of "12" would return the
                     // partner's message instead.
                     if (int.TryParse(DadosRetorno?.code, out int code) && code != 0)
                         stMsg = DadosRetorno.message;
                }
                catch (Exception ex)
                {
                    // Apostrophes are stripped from the exception text before it is returned.
                    stMsg = "Não foi possível deserializar o objeto de retorno. " + ex.Message.Replace("'","");
                }
                try
                {
                    httpResponseJson.Close();
                    streamReaderJson.Close();
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                // Reached for connection failures, timeouts and non-success HTTP statuses, all of
                // which GetResponse raises as exceptions.
                stMsg = "Falha na requisição do método atualizar_voucher. " + ex.Message.Replace("'","");
            }
            return stMsg;
        }
        

        /// <summary>
        /// Reverts a voucher using the same token, host choice and result convention as
        /// ConsomeVoucherGenerali, but sends only the voucher number. It returns an empty string on
        /// success; otherwise it returns the token error, the partner message for a non-zero code,
        /// or a prefixed exception text.
        /// </summary>
        public string EstornaVoucherGenerali(SqlConnection Conn, SqlTransaction Tran, string stBanco, string stVoucher)
        {
            string stMsg = string.Empty;
            Generali.RetornoJsonVoucher DadosRetorno = new Generali.RetornoJsonVoucher();
            Generali.TokenGenerali retorno = GetToken(stBanco);
            if (retorno.error_description != "")
            {
                stMsg = retorno.error_description;
                return stMsg;
            }
            string stJson = string.Empty;
            string stUrlAPI = string.Empty;

            string stLoginAux = retorno.access_token;

            if (stBanco.Contains("_QA_") || stBanco.Contains("DEVEL_") || stBanco.Contains("TESTE_") || stBanco.Contains("TREINAMENTO_") || stBanco.Contains("COMERCIAL_"))
            {
                stUrlAPI = "https://generaliagregue.hom.oriontools.com.br/api/Conecta/reverter_voucher";
            }
            else
            {
                stUrlAPI = "https://generaliagregue.oriontools.com.br/api/Conecta/reverter_voucher";
            }

            var httpWebRequestJson = (HttpWebRequest)WebRequest.Create(stUrlAPI);
            httpWebRequestJson.Method = "POST";
            httpWebRequestJson.ContentType = "application/json";
            httpWebRequestJson.Headers.Add("Authorization: Basic " + stLoginAux);

            stJson = "{\"operation\":\"999\",\"numeroVoucher\":" + Newtonsoft.Json.JsonConvert.ToString(stVoucher ?? string.Empty) + "}";

            using (StreamWriter streamWriter = new StreamWriter(httpWebRequestJson.GetRequestStream()))
            {
                streamWriter.Write(stJson); ;
                streamWriter.Flush();
                streamWriter.Close();
            }

            try
            {
                HttpWebResponse httpResponseJson = (HttpWebResponse)httpWebRequestJson.GetResponse();
                var streamReaderJson = new StreamReader(httpResponseJson.GetResponseStream());
                var result = streamReaderJson.ReadToEnd();
                try
                {
                    DadosRetorno = Newtonsoft.Json.JsonConvert.DeserializeObject<Generali.RetornoJsonVoucher>(result.ToString());
                    // As in ConsomeVoucherGenerali, a missing or non-numeric code leaves stMsg
                    // empty and the reversal counts as accepted.
                    if (int.TryParse(DadosRetorno?.code, out int code) && code != 0)
                        stMsg = DadosRetorno.message;
                }
                catch (Exception ex)
                {
                    stMsg = "Não foi possível deserializar o objeto de retorno. " + ex.Message.Replace("'", "");
                }
                try
                {
                    httpResponseJson.Close();
                    streamReaderJson.Close();
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                stMsg = "Falha na requisição do método reverter_voucher. " + ex.Message.Replace("'", "");
            }
            return stMsg;
        }

        /// <summary>
        /// Requests a token with an HTTP GET carrying Basic credentials. The credentials are the
        /// login and password joined by a colon and passed through CriptografiaBase64.Base64Encode.
        /// The entire response body is stored as access_token without parsing. On any exception,
        /// access_token is empty and error_description holds the message.
        /// </summary>
        private TokenGenerali GetToken(string stBanco)
        {
            string stMsg = string.Empty;
            string stLogin = string.Empty;
            string stSenha = string.Empty;
            string stAux = string.Empty;

            string stUrlApi = string.Empty;

            Generali.TokenGenerali resultGenerali = new Generali.TokenGenerali();

            stLogin = "ConectaAPI";
            stSenha = "YOUR_CONECTA_API_PASSWORD";
            stAux = stLogin + ":" + stSenha;


            stAux = CriptografiaBase64.Base64Encode(stAux);

            if (stBanco.Contains("_QA_") || stBanco.Contains("DEVEL_") || stBanco.Contains("TESTE_") || stBanco.Contains("TREINAMENTO_") || stBanco.Contains("COMERCIAL_"))
            {
                stUrlApi = "https://generaliagregue.hom.oriontools.com.br/api/token";                 
            }
            else
            {
                stUrlApi = "https://generaliagregue.oriontools.com.br/api/token";                 
            }

            var httpWebRequestJson = (HttpWebRequest)WebRequest.Create(stUrlApi);
            httpWebRequestJson.Method = "GET";
            httpWebRequestJson.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            httpWebRequestJson.Headers.Add("Authorization: Basic " + stAux);
            
            try
            {
                HttpWebResponse httpResponseJson = (HttpWebResponse)httpWebRequestJson.GetResponse();
                var streamReaderJson = new StreamReader(httpResponseJson.GetResponseStream());
                resultGenerali.access_token = streamReaderJson.ReadToEnd().ToString();

                httpResponseJson.Close();
                streamReaderJson.Close();
            }
            catch (WebException ex)
            {
                resultGenerali.access_token = "";
                resultGenerali.error_description = ex.Message;
            }
            catch (Exception ex)
            {
                resultGenerali.access_token = "";
                resultGenerali.error_description = ex.Message;
            }
            return resultGenerali;
        }

        /// <summary>
        /// Shape of the voucher responses. code is held as a string and parsed by the callers, so
        /// both a JSON number and a quoted value deserialize into it.
        /// </summary>
        private class RetornoJsonVoucher
        {
            public string code { get; set; }
            public string message { get; set; }
        }
    }
}
