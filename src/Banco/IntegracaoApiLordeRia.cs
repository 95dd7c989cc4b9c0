/*
 * Sends sale events to an external point-of-sale API whose base address is URL_API. There are two
 * calls: a PATCH that finishes a ToutBox order and a POST that updates a sale's payment status.
 * Each call first obtains a bearer token from GetToken, which logs in with a fixed system login,
 * and stops without sending when that token is empty. Every method catches all exceptions, so
 * callers receive no error signal. Requests time out after 10000 milliseconds, that is, ten
 * seconds.
 */
using Functions.Code;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
namespace wsCaixa.Banco
{
    public class IntegracaoApiLordeRia
    {
        /// <summary>
        /// Deserialization target for the login response; GetToken reads only data.token. A
        /// response without data makes that read throw, and GetToken turns the exception into an
        /// empty string.
        /// </summary>
        public class Token
        {
            public DataToken data { get; set; }

            public string type { get; set; }

            public string message { get; set; }
        }

        public class DataToken
        {
            public string token { get; set; }
        }

        /// <summary>
        /// Public, static and writable, so assigning it redirects every request built afterwards by
        /// all instances.
        /// </summary>
        public static string URL_API = "https://api-pdv-qa.example";

        public void EnviaConfirmacaoToutbox(string Banco, long idPedido)
        {
            try
            {
                string Tokem = GetToken();
                if (string.IsNullOrEmpty(Tokem))
                    return;

                // The path carries the database name and the order id. For example, Banco "LOJA"
                // and id 42 give URL_API + "/ToutBox/Finalizar/LOJA/42". The PATCH has no body,
                // and the response is disposed unread.
                var req = (HttpWebRequest)WebRequest.Create(string.Format(URL_API + "/ToutBox/Finalizar/" + Banco + "/" + idPedido.ToString()));
                req.Method = "PATCH";
                req.Headers.Add("Authorization: Bearer " + Tokem);
                req.Timeout = 10000;

                req.GetResponse().Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks up the store code and the external order number recorded for this sale with type
        /// 'V'. Only the first matching row is used. When there is no row, no token is requested
        /// and nothing is sent.
        /// </summary>
        public void EnviaStatusPagamento(string Banco, long idPedido, long idUsuario, string statusPagamento)
        {
            try
            {
                DataTable dtPedidoUnico;
                dtPedidoUnico = fnBanco.execute(string.Format(@"select tbFiliais_MSiga, tbVendasSiebel_NumeroPedidoSiebel from PELBEDOR2.TBVENDASSIEBEL
                                                                            join tbfiliais on tbfiliais.tbfiliais_id = TBVENDASSIEBEL.tbFiliais_Id
                                                                            where tbVendasSiebel_IdOrigem = '{0}' and tbVendasSiebel_Tipo = 'V'", idPedido), Banco);

                if (dtPedidoUnico != null && dtPedidoUnico.Rows.Count > 0)
                {
                    string Tokem = GetToken();
                    if (string.IsNullOrEmpty(Tokem))
                        return;

                    var req = (HttpWebRequest)WebRequest.Create(string.Format(URL_API + "/vendas/AtualizaStatusPagamento"));
                    req.Method = "POST";
                    req.Headers.Add("Authorization: Bearer " + Tokem);
                    req.ContentType = "application/json";
                    req.Timeout = 10000;
                   
                    // Serialized property names follow the anonymous type exactly, giving
                    // {"id_Loja":"…","id_Venda":"…","status_Pagamento":statusPagamento,"usuario":idUsuario},
                    // with usuario as a JSON number.
                    string streamArray = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        id_Loja = dtPedidoUnico.Rows[0]["tbFiliais_MSiga"].ToString(),
                        id_Venda = dtPedidoUnico.Rows[0]["tbVendasSiebel_NumeroPedidoSiebel"].ToString(),
                        status_Pagamento = statusPagamento,
                        usuario = idUsuario
                    });

                    using (StreamWriter streamWriter = new StreamWriter(req.GetRequestStream()))
                    {
                        streamWriter.Write(streamArray); ;
                        streamWriter.Flush();
                        streamWriter.Close();
                    }

                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        // The body of a 200 reply is read and then discarded; no outcome is
                        // returned to the caller.
                        if (resp.StatusCode == HttpStatusCode.OK)
                        {
                            using (var rdPedido = new StreamReader(resp.GetResponseStream()))
                            {
                                var result = rdPedido.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Posts the fixed login and password as JSON to /auth/login-sistema and returns data.token
        /// from the reply. A non-200 status, a timeout, a malformed body or a missing data object
        /// all yield an empty string, which both callers treat as "do not send".
        /// </summary>
        public string GetToken()
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(string.Format(URL_API + "/auth/login-sistema"));
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 10000;
                string streamArray = JsonConvert.SerializeObject(new
                {
                    login = "YOUR_API_LOGIN",
                    senha = "YOUR_API_PASSWORD"
                });

                using (StreamWriter streamWriter = new StreamWriter(req.GetRequestStream()))
                {
                    streamWriter.Write(streamArray);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        using (var rdPedido = new StreamReader(resp.GetResponseStream()))
                        {
                            var result = rdPedido.ReadToEnd();
                            var retorno = JsonConvert.DeserializeObject<Token>(result);
                            return retorno.data.token;
                        }
                    }
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
