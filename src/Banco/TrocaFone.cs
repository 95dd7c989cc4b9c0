/*
 * Cancels the trade-in vouchers of a sales order with the TrocaFone partner API, sending one HTTP
 * POST per voucher row in Integracoes.tbVoucherTerceiros. Two overloads share the same steps. One
 * runs its queries through fnBanco.execute on the named database and answers true or false. The
 * other runs them on the caller's connection and transaction and answers with an error message,
 * empty on success. The api_key comes from the Senha column of the first TROCAFONE configuration
 * row, and blHomolog chooses the staging or the partner host. Both stop at the first voucher that
 * fails, so earlier vouchers stay cancelled and later ones are not attempted.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Net;
using System.IO;
using System.Globalization;

namespace wsCaixa.Banco
{
    public class TrocaFone
    {
        /// <summary>
        /// Returns true when the order has no vouchers or every voucher was cancelled, and false at
        /// the first voucher whose request fails.
        /// </summary>
        public bool CancelaVoucherTrocaFone(string stBanco, string IdPedido, bool blHomolog)
        {
            string Json = string.Empty;
            string urlAPIPedido = string.Empty;
            long idPedidoFiltro;
            // A non-numeric IdPedido leaves idPedidoFiltro at 0, and the voucher and order queries
            // then look up order id 0.
            long.TryParse(IdPedido, out idPedidoFiltro);

            DataTable dtVoucher = fnBanco.execute(string.Format(@"select * from Integracoes.tbVoucherTerceiros where tbPedidoVenda_id = {0}", idPedidoFiltro), stBanco);
            DataTable dtApi = fnBanco.execute(string.Format(@"select * from integracoes.tbConfigVoucherTerceiros where NomeVoucher like '%TROCAFONE%'"), stBanco);
            // With a null table or no voucher rows the loop is skipped and the method returns
            // true.
            if (dtVoucher != null && dtVoucher.Rows.Count > 0)
            {
                foreach (DataRow rw in dtVoucher.Rows)
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        // The order number and the store CNPJ are queried again for every voucher,
                        // each time for the same order id.
                        DataTable dtPedido = fnBanco.execute(string.Format(@"select pv.tbPedidoVenda_Pedido Pedido, f.tbFiliais_CNPJ CNPJ from tbPedidoVenda pv 
                                                                                     join tbfiliais f on f.tbFiliais_id = pv.tbFiliais_id
                                                                                     where pv.tbPedidoVenda_id = {0}", idPedidoFiltro), stBanco);
                        try
                        {
                            // The order number, the CNPJ and the voucher's CPF become escaped JSON
                            // strings. ValorTroca is written as a bare number in invariant
                            // culture, so a decimal 149.90 renders as 149.90 even under a
                            // comma-decimal locale. An order with no rows makes Rows[0] throw, and
                            // the outer catch turns that into false.
                            Json = string.Format(@"{{ ""controlCode"":{0}, ""total"": {1}, ""storeIdentificationNumber"":{2}, ""clientIdentificationNumber"": {3} }}", Newtonsoft.Json.JsonConvert.ToString(dtPedido.Rows[0]["Pedido"].ToString()), Convert.ToString(rw["ValorTroca"], CultureInfo.InvariantCulture), Newtonsoft.Json.JsonConvert.ToString(dtPedido.Rows[0]["CNPJ"].ToString()), Newtonsoft.Json.JsonConvert.ToString(rw["CPF"].ToString()));
                            // Staging puts NumeroOs in the path of the cancel route, while
                            // production passes it in the query string of the query route. Both
                            // hosts receive the same JSON body.
                            if (blHomolog)
                            {
                                urlAPIPedido = string.Format(@"https://api-staging.trocafone.com/partner/v2/orders/{0}/cancel?api_key={1}", rw["NumeroOs"].ToString(), dtApi.Rows[0]["Senha"].ToString());
                            }
                            else
                            {
                                urlAPIPedido = string.Format(@"https://api-partner.trocafone.com/partner/v2/orders/query?clientIdentificationNumber={0}&api_key={1}", rw["NumeroOs"].ToString(), dtApi.Rows[0]["Senha"].ToString());
                            }

                            var httpWebRequest = (HttpWebRequest)WebRequest.Create(urlAPIPedido);
                            httpWebRequest.Method = "POST";
                            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                            {
                                string json = Json;

                                streamWriter.Write(json);
                                streamWriter.Flush();
                                streamWriter.Close();
                            }
                            // GetResponse throws a WebException for a non-success status. That
                            // exception reaches the outer catch and returns false for the whole
                            // call.
                            var httpResponsePedido = (HttpWebResponse)httpWebRequest.GetResponse();
                            var streamReaderPedido = new StreamReader(httpResponsePedido.GetResponseStream());
                            var resultPedido = streamReaderPedido.ReadToEnd();
                            try
                            {
                                httpResponsePedido.Close();
                                streamReaderPedido.Close();

                                if (httpResponsePedido.StatusCode.ToString() != "OK")
                                    return false;
                            }
                            catch
                            {
                                return false;
                            }
                        }
                        catch
                        {
                            // Any exception while building the payload, sending the request or
                            // reading the reply ends the method with false at this voucher.
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Transactional overload: every read goes through the caller's Conn and Tran, and the
        /// first exception's message is returned at once. An empty string means either that every
        /// voucher request completed without an exception or that there was nothing to cancel.
        /// </summary>
        public string CancelaVoucherTrocaFone(string stBanco, string IdPedido, SqlConnection Conn, SqlTransaction Tran, bool blHomolog)
        {
            string Json = string.Empty;
            string urlAPIPedido = string.Empty;
            string stMsg = string.Empty;
            long idPedidoFiltro;
            long.TryParse(IdPedido, out idPedidoFiltro);

            DataTable dtVoucher = fnBanco.executeComTransacao(string.Format(@"select * from Integracoes.tbVoucherTerceiros where tbPedidoVenda_id = {0}", idPedidoFiltro), Conn, Tran, false);
            DataTable dtApi = fnBanco.executeComTransacao(string.Format(@"select * from integracoes.tbConfigVoucherTerceiros where NomeVoucher like '%TROCAFONE%'"), Conn, Tran, false);
            if (dtVoucher != null && dtVoucher.Rows.Count > 0)
            {
                foreach (DataRow rw in dtVoucher.Rows)
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        DataTable dtPedido = fnBanco.executeComTransacao(string.Format(@"select pv.tbPedidoVenda_Pedido Pedido, f.tbFiliais_CNPJ CNPJ from tbPedidoVenda pv 
                                                                                     join tbfiliais f on f.tbFiliais_id = pv.tbFiliais_id
                                                                                     where pv.tbPedidoVenda_id = {0}", idPedidoFiltro), Conn, Tran, false);
                        try
                        {
                            // Same payload as the boolean overload: escaped order, CNPJ and CPF
                            // strings and an invariant-culture ValorTroca.
                            Json = string.Format(@"{{ ""controlCode"":{0}, ""total"": {1}, ""storeIdentificationNumber"":{2}, ""clientIdentificationNumber"": {3} }}", Newtonsoft.Json.JsonConvert.ToString(dtPedido.Rows[0]["Pedido"].ToString()), Convert.ToString(rw["ValorTroca"], CultureInfo.InvariantCulture), Newtonsoft.Json.JsonConvert.ToString(dtPedido.Rows[0]["CNPJ"].ToString()), Newtonsoft.Json.JsonConvert.ToString(rw["CPF"].ToString()));
                            if (blHomolog)
                            {
                                urlAPIPedido = string.Format(@"https://api-staging.trocafone.com/partner/v2/orders/{0}/cancel?api_key={1}", rw["NumeroOs"].ToString(), dtApi.Rows[0]["Senha"].ToString());
                            }
                            else
                            {
                                urlAPIPedido = string.Format(@"https://api-partner.trocafone.com/partner/v2/orders/query?clientIdentificationNumber={0}&api_key={1}", rw["NumeroOs"].ToString(), dtApi.Rows[0]["Senha"].ToString());
                            }

                            var httpWebRequest = (HttpWebRequest)WebRequest.Create(urlAPIPedido);
                            httpWebRequest.Method = "POST";
                            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                            {
                                string json = Json;

                                streamWriter.Write(json);
                                streamWriter.Flush();
                                streamWriter.Close();
                            }
                            // Here the status code is not compared. A non-success status still
                            // surfaces, because GetResponse throws, and its message is returned
                            // from the outer catch.
                            var httpResponsePedido = (HttpWebResponse)httpWebRequest.GetResponse();
                            var streamReaderPedido = new StreamReader(httpResponsePedido.GetResponseStream());
                            var resultPedido = streamReaderPedido.ReadToEnd();
                            try
                            {
                                httpResponsePedido.Close();
                                streamReaderPedido.Close();
                            }
                            catch (Exception exx)
                            {
                                stMsg = exx.Message;
                                return stMsg;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Returned at the first failing voucher; later vouchers in dtVoucher
                            // are not sent.
                            stMsg = ex.Message;
                            return stMsg;
                        }
                    }
                }
            }
            return stMsg;
        }
    }
}
