/*
 * Cancels the warranty policy tied to a received sales order in a remote insurance service and
 * then clears the local record. CancelarApolice is the entry point. It reads the order and the
 * store's warranty configuration from SQL, builds a Basic credential, and asks
 * ConsultaVendaAgregue for the sale's remote status. That status, or the local apolice column when
 * no status comes back, selects CancelaApolice or ExcluirVendaAgregue. Each of those posts JSON
 * and, when the reply counts as done, updates tbPedidoVendaGarantia and writes a log row in one
 * SQL transaction. Failures of the HTTP calls are reported through RetornoAgregue's sucesso and
 * mensagem rather than thrown.
 */
using Funcoes;
using System;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Net;
using Functions.Code;

namespace wsCaixa.Banco
{
    public class AgregueAPI
    {
        /// <summary>
        /// Target of the ConsultaVenda JSON reply, with properties matched by name during
        /// deserialization. Only status_apolice is read by CancelarApolice to choose a branch; the
        /// other fields just carry the remote data.
        /// </summary>
        public class VendaAgregue
        {
            public string status_apolice { get; set; }
            public string mensagem { get; set; }
            public string venda_numero { get; set; }
            public string apolice { get; set; }
            public string url_apolice { get; set; }
        }

        /// <summary>
        /// Holds the reply of the two POST endpoints and is also the result returned to callers, so
        /// mensagem may hold either the remote text or a locally built, prefixed message.
        /// </summary>
        public class RetornoAgregue
        {
            public bool sucesso { get; set; }
            public string mensagem { get; set; }
        }

        /// <summary>
        /// Sends a GET with the order number and store CNPJ and deserializes the body. On any
        /// exception it returns a fresh object with mensagem set and status_apolice left null,
        /// which CancelarApolice treats the same as "no remote status".
        /// </summary>
        public VendaAgregue ConsultaVendaAgregue(string authorization, string urlAgregue, string numeroPedidoVenda, string cnpj_loja)
        {
            VendaAgregue RespAgregue = new VendaAgregue();

            // Example: a base URL ending in "/api", order "123" and CNPJ "456" give
            // ".../api/Venda/ConsultaVenda?venda_numero_integrador=123&revenda_cnpj=456".
            string link = urlAgregue + string.Format("/Venda/ConsultaVenda?venda_numero_integrador={0}&revenda_cnpj={1}", numeroPedidoVenda, cnpj_loja);

            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(link);
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/json";
                // authorization arrives already encoded from CancelarApolice, so only the "Basic "
                // scheme is prepended here.
                httpWebRequest.Headers.Add("Authorization: Basic " + authorization);

                // HttpWebRequest.GetResponse throws WebException for non-success status codes, so
                // error replies end up in the catch below instead of being deserialized.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                var streamReader = new System.IO.StreamReader(httpResponse.GetResponseStream());
                var result = streamReader.ReadToEnd();

                httpResponse.Close();
                streamReader.Close();

                RespAgregue = Newtonsoft.Json.JsonConvert.DeserializeObject<VendaAgregue>(result.ToString());
            }
            catch (WebException ex)
            {
                // The exception leaves RespAgregue as the object created at the start, so
                // status_apolice stays null and the caller falls back to local data.
                RespAgregue.venda_numero = null;
                RespAgregue.mensagem = string.Format("Ocorreu um erro durante a consulta do Pedido de Venda {0} do BrisaNia no serviço da Agregue. {1}", numeroPedidoVenda, ex.Message);
            }
            catch (Exception ex)
            {
                RespAgregue.venda_numero = null;
                RespAgregue.mensagem = string.Format("Ocorreu um erro durante a consulta do Pedido de Venda {0} do BrisaNia no serviço da Agregue. {1}", numeroPedidoVenda, ex.Message);
            }

            return RespAgregue;
        }

        /// <summary>
        /// Public entry point: stBanco selects the database for fnBanco and Conexao, and
        /// pedidoVenda_id is the local order key. It returns sucesso true when nothing needs
        /// cancelling, when the remote side already reports the policy cancelled or missing, or
        /// when a cancel or delete call succeeds.
        /// </summary>
        public RetornoAgregue CancelarApolice(string stBanco, long pedidoVenda_id)
        {
            RetornoAgregue retorno = new RetornoAgregue();

            string authorization = string.Empty;

            // One row per warranty item of the order whose warranty form type is 20, 21, 22 or 25,
            // and only when the order is marked received. Only the first row is used below, so
            // store, product, contract and order number all come from it.
            DataTable dtConsultaVenda = fnBanco.execute(
                string.Format(@"select
                                                               pv.tbFiliais_id filial_id,
                                                               f.tbFiliais_CNPJ cnpj_filial,
                                                               i.tbEstoqueFicha_id produtoGarantia_id,
                                                               g.tbGarantias_TipoForm tipoForm,
                                                               ef.tbEstoqueFicha_Referencia produto_segurado,
                                                               pg.tbPedidoVendaGarantia_DtProduto data_compra,
                                                               pg.tbPedidoVendaGarantia_VlrProduto valor_segurado,
	                                                           isnull(pg.tbPedidoVendaGarantia_Apolice,0) apolice,
                                                               pg.tbPedidoVendaGarantia_Contrato contrato,
                                                               pg.tbPedidoVendaGarantia_VlrProduto valorSegurado,
                                                               pv.tbPedidoVenda_Pedido numeroPedido
                                                           from tbPedidoVendaGarantia pg
                                                           join tbPedidoVenda pv on pv.tbPedidoVenda_id = pg.tbPedidoVenda_id
                                                           join tbPedidoVendaItem i on i.tbPedidoVenda_id = pg.tbPedidoVenda_id
	                                                           and i.tbPedidoVendaItem_Item = pg.tbPedidoVendaItem_Item
                                                           join tbGarantiasTabela t on t.tbEstoqueFicha_id = i.tbEstoqueFicha_id
                                                           join tbGarantias g on g.tbGarantias_id = t.tbGarantias_id
                                                           join tbFiliais f on f.tbFiliais_id = pv.tbFiliais_id
                                                           join tbEstoqueFicha ef on ef.tbEstoqueFicha_id = pg.tbEstoqueFicha_id
                                                           where g.tbGarantias_TipoForm in (20,21,22,25)
                                                               and pg.tbPedidoVenda_id={0}
                                                               and pv.tbPedidoVenda_Recebido=1", pedidoVenda_id), stBanco);

            // An order with no matching row is reported as success with a message, because there
            // is nothing to cancel.
            if (dtConsultaVenda == null || dtConsultaVenda.Rows.Count == 0)
            {
                retorno.sucesso = true;
                retorno.mensagem = string.Format("Venda não localizada no BrisaNia.");
                return retorno;
            }

            // Reads the service URL, user and password configured for the order's store and the
            // first row's warranty product, restricted to the same four form types.
            DataTable dtConfigGarantias = fnBanco.execute(
                string.Format(@"select c.tbGarantiasConfiguracao_url [url], tbGarantiasConfiguracao_Usuario [user], tbGarantiasConfiguracao_Senha [pass]
                                                                  from tbGarantiasTabela t
                                                                  join tbGarantiasConfiguracao c on c.tbGarantias_id = t.tbGarantias_id
                                                                  join tbGarantias g on g.tbGarantias_id = c.tbGarantias_id
                                                                  where t.tbEstoqueFicha_id = {1}
	                                                                  and g.tbGarantias_TipoForm in (20,21,22,25)
                                                                      and c.tbFiliais_id = {0}", dtConsultaVenda.Rows[0]["filial_id"].ToString(), dtConsultaVenda.Rows[0]["produtoGarantia_id"].ToString()), stBanco);

            // Without a configuration row no credential or URL exists, so this is the only early
            // exit that reports failure.
            if (dtConfigGarantias == null || dtConfigGarantias.Rows.Count == 0)
            {
                retorno.sucesso = false;
                retorno.mensagem = "Garantia AGREGUE não configurada ou inativa no sistema.";
                return retorno;
            }

            // The "user:pass" pair is passed through Extras.Base64Encode to form the Basic
            // credential reused by every call below.
            authorization = Extras.Base64Encode(dtConfigGarantias.Rows[0]["user"].ToString() + ":" + dtConfigGarantias.Rows[0]["pass"].ToString());

            AgregueAPI agregueAPI = new AgregueAPI();
            // The sale is looked up remotely by local order number and store CNPJ, while the
            // cancel and delete calls later identify it by the local contrato value.
            AgregueAPI.VendaAgregue vendaConsulta = agregueAPI.ConsultaVendaAgregue(authorization, dtConfigGarantias.Rows[0]["url"].ToString(), dtConsultaVenda.Rows[0]["numeroPedido"].ToString(), dtConsultaVenda.Rows[0]["cnpj_filial"].ToString());

            // Status text is compared after ToUpper, so case does not matter. A status outside the
            // four handled values leaves retorno as created, with sucesso false and mensagem null.
            if (vendaConsulta != null && vendaConsulta.status_apolice != null)
            {
                if (vendaConsulta.status_apolice.ToUpper().Equals("APOLICE PENDENTE"))
                {
                    // A pending policy has not been issued yet, so the sale itself is deleted on
                    // the remote side instead of cancelling a policy.
                    retorno = ExcluirVendaAgregue(stBanco, pedidoVenda_id, authorization, dtConfigGarantias.Rows[0]["url"].ToString(), dtConsultaVenda.Rows[0]["contrato"].ToString(), dtConsultaVenda.Rows[0]["cnpj_filial"].ToString());
                }
                else if (vendaConsulta.status_apolice.ToUpper().Equals("APOLICE EMITIDA"))
                {
                    // An issued policy must be cancelled explicitly.
                    retorno = CancelaApolice(stBanco, pedidoVenda_id, authorization, dtConfigGarantias.Rows[0]["url"].ToString(), dtConsultaVenda.Rows[0]["contrato"].ToString(), dtConsultaVenda.Rows[0]["cnpj_filial"].ToString());
                }
                else if (vendaConsulta.status_apolice.ToUpper().Equals("APOLICE CANCELADA"))
                {
                    // Already cancelled remotely, so success is returned and the local columns are
                    // left untouched.
                    retorno.sucesso = true;
                    retorno.mensagem = string.Format("Apólice vinculada ao Pedido de Venda {0} já cancela.", dtConsultaVenda.Rows[0]["numeroPedido"].ToString());
                }
                else if (vendaConsulta.status_apolice.ToUpper().Equals("INEXISTENTE"))
                {
                    // The remote side does not know the contract, so success is returned and no
                    // call or local update is made.
                    retorno.sucesso = true;
                    retorno.mensagem = string.Format("O contrato de número {0}, é inválida ou inexistente a seguradora.", dtConsultaVenda.Rows[0]["contrato"].ToString());
                }
            }
            else
            {
                // Reached when the status query failed or returned no status. Because the query
                // maps a NULL apolice to 0, this value reads "0" rather than empty, so such orders
                // also take the cancel branch; only an empty-string column leads to
                // ExcluirVendaAgregue.
                if(dtConsultaVenda.Rows[0]["apolice"].ToString() != "")
                {
                    retorno =  CancelaApolice(stBanco, pedidoVenda_id, authorization, dtConfigGarantias.Rows[0]["url"].ToString(), dtConsultaVenda.Rows[0]["contrato"].ToString(), dtConsultaVenda.Rows[0]["cnpj_filial"].ToString());
                }
                else
                {
                    retorno =  ExcluirVendaAgregue(stBanco, pedidoVenda_id, authorization, dtConfigGarantias.Rows[0]["url"].ToString(), dtConsultaVenda.Rows[0]["contrato"].ToString(), dtConsultaVenda.Rows[0]["cnpj_filial"].ToString());
                }
            }
            
            return retorno;
        }

        /// <summary>
        /// Posts the contract value, named hash_pedido here, and the store CNPJ to
        /// /Venda/CancelarApolice. On an accepted reply it clears both the apolice and contrato
        /// columns of the order locally.
        /// </summary>
        private RetornoAgregue CancelaApolice(string stBanco, long pedidoVenda_id, string authorization, string url_agregue, string hash_pedido, string cnpj_loja)
        {
            RetornoAgregue retorno = new RetornoAgregue();

            string urlAgregue = url_agregue + "/Venda/CancelarApolice";
            var body = new
            {
                transaction_id_pedido_venda_pedido = hash_pedido,
                cnpj_loja = cnpj_loja
            };

            // The serialized body is kept so the same text can be stored in the log row.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(body);
            try
            {
               
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(urlAgregue);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Headers.Add("Authorization: Basic " + authorization);

                // The body has to be written and the request stream closed before GetResponse
                // sends the request.
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                var streamReader = new System.IO.StreamReader(httpResponse.GetResponseStream());
                var result = streamReader.ReadToEnd();
                

                httpResponse.Close();
                streamReader.Close();

                retorno = Newtonsoft.Json.JsonConvert.DeserializeObject<RetornoAgregue>(result.ToString());

                // Besides a true sucesso, a reply whose message says the policy is not issued is
                // also accepted, since there is then nothing left to cancel remotely. Both cases
                // lead to the local clean-up.
                if (retorno != null && (retorno.sucesso || retorno.mensagem.ToUpper().Contains("ESTA APÓLICE NÃO ESTÁ EMITIDA")))
                {
                        // The update and the log insert share one transaction, so either both
                        // persist or, on an exception, the rollback undoes both.
                        using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
                    {
                        Conn.Open();

                        SqlTransaction Tran = null;

                        Tran = Conn.BeginTransaction();

                        try
                        {
                            using (SqlCommand cmd = new SqlCommand())
                            {
                                cmd.Connection = Conn;
                                cmd.Transaction = Tran;
                                cmd.CommandType = CommandType.Text;
                                // Clears the columns for every warranty row of the order, not just
                                // the form types selected in CancelarApolice.
                                cmd.CommandText = "UPDATE tbPedidoVendaGarantia SET tbPedidoVendaGarantia_Apolice = null,tbPedidoVendaGarantia_Contrato = null WHERE tbPedidoVenda_id=@tbPedidoVenda_Id";

                                cmd.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", SqlDbType.BigInt)).Value = pedidoVenda_id;
                                cmd.ExecuteNonQuery();
                            }
                
                            InsertLog(Conn, Tran, pedidoVenda_id, json, result.ToString(), "CancelarApolice");

                            Tran.Commit();
                        }
                        catch
                        {
                            Tran.Rollback();
                        }
                        finally
                        {
                            Conn.Close();
                        }
                    } 
                    // Forces success so the "not issued" message case, where the remote sucesso
                    // was false, is reported as done; the remote mensagem is kept.
                    retorno.sucesso = true;
                }
                else if (retorno != null)
                {
                    // Remote refusal: sucesso stays as deserialized and the remote reason is kept
                    // after a local prefix.
                    retorno.mensagem = string.Format("Não foi possível confirmar o cancelamento da apólice. {0}", retorno.mensagem);
                }
                else
                {
                    // The body deserialized to null, so a new result is built that carries the raw
                    // body text for diagnosis.
                    retorno = new RetornoAgregue();
                    retorno.sucesso = false;
                    retorno.mensagem = string.Format("Ocorreu um erro durante o processamento do cancelamento na Agregue. {0}", result.ToString());
                }
                
            }
            catch (WebException ex)
            {
                // retorno may be the deserialized reply or the initial object, depending on where
                // the exception arose; either way it is marked failed with the contract value in
                // the message.
                retorno.sucesso = false;
                retorno.mensagem = string.Format("Ocorreu um erro durante a transmissão do Cancelamento da apólice vinculada ao contrato {0} para o serviço da Agregue. {1}", hash_pedido, ex.Message);
            }
            catch (Exception ex)
            {
                retorno.sucesso = false;
                retorno.mensagem = string.Format("Ocorreu um erro durante a transmissão do Cancelamento da apólice vinculada ao contrato {0} para o serviço da Agregue. {1}", hash_pedido, ex.Message);
            }

            return retorno;
        }

        /// <summary>
        /// Same flow as CancelaApolice but against /Venda/ExcluirVendaSemApolice. A reply saying
        /// the sale was already deleted is also accepted, and only the contrato column is cleared
        /// locally.
        /// </summary>
        private RetornoAgregue ExcluirVendaAgregue(string stBanco, long pedidoVenda_id, string authorization, string url_agregue, string hash_pedido, string cnpj_loja)
        {
            RetornoAgregue retorno = new RetornoAgregue();
            string urlAgregue = url_agregue + "/Venda/ExcluirVendaSemApolice";
            var body = new
            {
                transaction_id_pedido_venda_pedido = hash_pedido,
                cnpj_loja = cnpj_loja
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(body);
            try
            {
                
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(urlAgregue);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Headers.Add("Authorization: Basic " + authorization);

                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                var streamReader = new System.IO.StreamReader(httpResponse.GetResponseStream());
                var result = streamReader.ReadToEnd();
                

                httpResponse.Close();
                streamReader.Close();

                retorno = Newtonsoft.Json.JsonConvert.DeserializeObject<RetornoAgregue>(result.ToString());

                if (retorno != null && (retorno.sucesso || retorno.mensagem.ToUpper().Contains("VENDA JÁ EXCLUÍDA NO SISTEMA") || retorno.mensagem.ToUpper().Contains("VENDA JÁ EXCLUÍDA NO SISTEMA")))
                {
                    using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
                    {
                        Conn.Open();

                        SqlTransaction Tran = null;

                        Tran = Conn.BeginTransaction();

                        try
                        {
                            using (SqlCommand cmd = new SqlCommand())
                            {
                                cmd.Connection = Conn;
                                cmd.Transaction = Tran;
                                cmd.CommandType = CommandType.Text;
                                // Only the contract is cleared; tbPedidoVendaGarantia_Apolice
                                // keeps its value, unlike the cancel path.
                                cmd.CommandText = "UPDATE tbPedidoVendaGarantia SET tbPedidoVendaGarantia_Contrato = null WHERE tbPedidoVenda_id=@tbPedidoVenda_Id";

                                cmd.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", SqlDbType.BigInt)).Value = pedidoVenda_id;
                                cmd.ExecuteNonQuery();
                            }

                            // The method name stored in the log tells the delete call apart from a
                            // cancellation for the same order.
                            InsertLog(Conn, Tran, pedidoVenda_id, json, result.ToString(), "ExcluirVendaSemApolice");

                            Tran.Commit();
                        }
                        catch
                        {
                            Tran.Rollback();
                        }
                        finally
                        {
                            Conn.Close();
                        }
                    } 
                    retorno.sucesso = true;
                }
                else if (retorno != null)
                {
                    retorno.mensagem = string.Format("Não foi possível confirmar a exclusão da venda na AGREGUE. {0}", retorno.mensagem);
                }
                else
                {
                    retorno = new RetornoAgregue();
                    retorno.sucesso = false;
                    retorno.mensagem = string.Format("Ocorreu um erro durante o processamento de exclusão da Venda na AGREGUE. {0}", result.ToString());
                }
            }
            catch (WebException ex)
            {
                retorno.sucesso = false;
                retorno.mensagem = string.Format("Ocorreu um erro durante a transmissão da Exclusão do Contrato {0} para o serviço da Agregue. {1}", hash_pedido, ex.Message);
            }
            catch (Exception ex)
            {
                retorno.sucesso = false;
                retorno.mensagem = string.Format("Ocorreu um erro durante a transmissão da Exclusão do Contrato {0} para o serviço da Agregue. {1}", hash_pedido, ex.Message);
            }

            return retorno;
        }

        /// <summary>
        /// Inserts one log row using the caller's open connection and transaction, so it is
        /// committed or rolled back together with the caller's update. TransactionIdPagamento is
        /// always null and Integrador is fixed to "AGREGUE".
        /// </summary>
        private void InsertLog(SqlConnection Conn, SqlTransaction Tran, long idPedido, string jsonEnvio, string jsonRetorno, string metodo)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = Conn;
                cmd.Transaction = Tran;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"INSERT INTO Integracoes.tbLogIntegracaoConectaGenerali (tbPedidoVenda_Id, JsonRetorno, JsonEnvio, TransactionIdPagamento, MetodoRequisicao, Integrador)
                                        Values (@tbPedidoVenda_Id, @JsonRetorno, @JsonEnvio, null, @MetodoRequisicao, @Integrador)";

                cmd.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", SqlDbType.BigInt)).Value = idPedido;
                cmd.Parameters.Add(new SqlParameter("@JsonRetorno", SqlDbType.VarChar)).Value = jsonRetorno;
                cmd.Parameters.Add(new SqlParameter("@JsonEnvio", SqlDbType.VarChar)).Value = jsonEnvio;
                cmd.Parameters.Add(new SqlParameter("@MetodoRequisicao", SqlDbType.VarChar)).Value = metodo;
                cmd.Parameters.Add(new SqlParameter("@Integrador", SqlDbType.VarChar)).Value = "AGREGUE";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Standalone variant that opens its own connection and transaction for a single log row;
        /// any failure is rolled back and not passed on to the caller.
        /// </summary>
        private void InsertLog(string stBanco, long idPedido, string jsonEnvio, string jsonRetorno, string metodo)
        {
            using (SqlConnection Conn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();

                SqlTransaction Tran = null;

                Tran = Conn.BeginTransaction();

                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = Conn;
                        cmd.Transaction = Tran;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = @"INSERT INTO Integracoes.tbLogIntegracaoConectaGenerali (tbPedidoVenda_Id, JsonRetorno, JsonEnvio, TransactionIdPagamento, MetodoRequisicao, Integrador)
                                               Values (@tbPedidoVenda_Id, @JsonRetorno, @JsonEnvio, null, @MetodoRequisicao, @Integrador)";

                        cmd.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", SqlDbType.BigInt)).Value = idPedido;
                        cmd.Parameters.Add(new SqlParameter("@JsonRetorno", SqlDbType.VarChar)).Value = jsonRetorno;
                        cmd.Parameters.Add(new SqlParameter("@JsonEnvio", SqlDbType.VarChar)).Value = jsonEnvio;
                        cmd.Parameters.Add(new SqlParameter("@MetodoRequisicao", SqlDbType.VarChar)).Value = metodo;
                        cmd.Parameters.Add(new SqlParameter("@Integrador", SqlDbType.VarChar)).Value = "AGREGUE";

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
                    Conn.Close();    
                }
            }
        }
    }
}
