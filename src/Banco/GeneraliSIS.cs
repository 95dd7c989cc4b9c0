/*
 * Connects sales orders and stock data to a remote warranty API over HttpWebRequest for three
 * jobs: cancelling the policy tied to an order, updating or reverting a third-party voucher, and
 * listing device models for a store's stock group and manufacturer. Policy and model calls first
 * go through GetToken, which reads the store's credentials from tbGarantiasConfiguracao, stores
 * the base URL in urlIntegracao and returns an API key that later requests send in the APIKEY
 * header. Voucher calls instead read Basic credentials and a homologation or production URL from
 * tbConfigVoucherTerceiros. Responses are deserialized with Newtonsoft.Json, and the JSON sent and
 * received is written to log tables.
 */
using Funcoes;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;

namespace wsCaixa.Banco
{
    /// <summary>
    /// An instance carries state between calls through urlIntegracao, so within one instance each
    /// endpoint built from it points at the store that GetToken looked up last.
    /// </summary>
    public class GeneraliSIS
    {
        /// <summary>
        /// Set by GetToken from the configuration row's url column before the token request is
        /// sent, so it keeps that value even when the token request fails; CancelarApoliceGenerali
        /// and GetModelosSIS read it right after GetToken to build their endpoints.
        /// </summary>
        public string urlIntegracao { get; set; }

        /// <summary>
        /// Reads the store's url, user and pass from the warranty configuration, sends them as the
        /// email and senha query values to the access endpoint, and deserializes the reply into a
        /// TokenAPI. It returns null when no configuration row matches or when the request or
        /// deserialization throws, and the two cases cannot be told apart. Only the first matching
        /// row is used.
        /// </summary>
        private TokenAPI GetToken(string stBanco, int idLoja, int? idGarantia)
        {
            System.Data.DataTable dataTable = new System.Data.DataTable();
            // With idGarantia null, any configuration for the store whose warranty form type is
            // 17, 18 or 19 matches; with a value, the row must also belong to that warranty, which
            // narrows the choice when a store has several.
            dataTable = !idGarantia.HasValue ? fnBanco.execute(string.Format("select c.tbGarantiasConfiguracao_url [url], tbGarantiasConfiguracao_Usuario [user], tbGarantiasConfiguracao_Senha [pass]\r\n                                                            from tbGarantiasConfiguracao c\r\n                                                            join tbGarantias g on g.tbGarantias_id = c.tbGarantias_id\r\n                                                            where g.tbGarantias_TipoForm in (17,18,19)\r\n\t                                                            and c.tbFiliais_id = {0}", (object)idLoja.ToString()), stBanco) : fnBanco.execute(string.Format("select c.tbGarantiasConfiguracao_url [url], tbGarantiasConfiguracao_Usuario [user], tbGarantiasConfiguracao_Senha [pass]\r\n                                                            from tbGarantiasConfiguracao c\r\n                                                            join tbGarantias g on g.tbGarantias_id = c.tbGarantias_id\r\n                                                            where g.tbGarantias_TipoForm in (17,18,19)\r\n\t                                                            and c.tbFiliais_id = {0}\r\n\t                                                            and c.tbGarantias_id = {1}", (object)idLoja.ToString(), (object)idGarantia.ToString()), stBanco);
            // fnBanco.execute can yield null here, and that is treated the same as an empty
            // result.
            if (dataTable == null || dataTable.Rows.Count == 0)
                return null;
            // Stored before the HTTP call, so the caller's next endpoint is built on this store's
            // URL even if the token request then fails.
            this.urlIntegracao = dataTable.Rows[0]["url"].ToString();
            // The path is appended with a leading double slash directly after the stored base URL,
            // with no trimming of a trailing slash on that URL.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(this.urlIntegracao + string.Format("//acesso?email={0}&senha={1}", (object)dataTable.Rows[0]["user"].ToString(), (object)dataTable.Rows[0]["pass"].ToString()));
            httpWebRequest.Method = "GET";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            try
            {
                // GetResponse throws a WebException for non-success HTTP statuses as well as for
                // network errors; both end in the catch below.
                HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader streamReader = new StreamReader(response.GetResponseStream());
                object obj = streamReader.ReadToEnd();
                response.Close();
                streamReader.Close();
                // Fields missing from the JSON keep their defaults, so a reply without status
                // deserializes with status false, which GetModelosSIS treats as no token.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<TokenAPI>(obj.ToString());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes one row to the integration log for an order, with the request and response JSON,
        /// the method name and a fixed integrator value, leaving TransactionIdPagamento null. It
        /// runs on the caller's connection and transaction and does not commit, so the caller
        /// decides whether the row is kept.
        /// </summary>
        private void InsertLog(
          SqlConnection Conn,
          SqlTransaction Tran,
          long idPedido,
          string jsonEnvio,
          string jsonRetorno,
          string metodo)
        {
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                sqlCommand.Connection = Conn;
                sqlCommand.Transaction = Tran;
                sqlCommand.CommandType = System.Data.CommandType.Text;
                sqlCommand.CommandText = "INSERT INTO Integracoes.tbLogIntegracaoConectaGenerali (tbPedidoVenda_Id, JsonRetorno, JsonEnvio, TransactionIdPagamento, MetodoRequisicao, Integrador)\r\n                                   Values (@tbPedidoVenda_Id, @JsonRetorno, @JsonEnvio, null, @MetodoRequisicao, @Integrador)";
                sqlCommand.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", System.Data.SqlDbType.BigInt)).Value = (object)idPedido;
                sqlCommand.Parameters.Add(new SqlParameter("@JsonRetorno", System.Data.SqlDbType.VarChar)).Value = (object)jsonRetorno;
                sqlCommand.Parameters.Add(new SqlParameter("@JsonEnvio", System.Data.SqlDbType.VarChar)).Value = (object)jsonEnvio;
                sqlCommand.Parameters.Add(new SqlParameter("@MetodoRequisicao", System.Data.SqlDbType.VarChar)).Value = (object)metodo;
                sqlCommand.Parameters.Add(new SqlParameter("@Integrador", System.Data.SqlDbType.VarChar)).Value = (object)"SIS";
                sqlCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Cancels the policy recorded for an order's warranty item and reports the outcome in a
        /// CancelarApolice rather than throwing. The steps run in order: find the warranty row for
        /// the order, get a token for that store and warranty (which also sets urlIntegracao), POST
        /// the policy code, deserialize the reply and log it. If the order has several matching
        /// warranty items, only the first row's policy is sent.
        /// </summary>
        public CancelarApolice CancelarApoliceGenerali(string stBanco, long idPedido, string serial)
        {
            CancelarApolice cancelarApolice = new CancelarApolice();
            // Joins the order's warranty rows to its items and, through the stock item, to the
            // warranty table, keeping only warranties whose form type is 17, 18 or 19; this
            // supplies the store, warranty id and policy number used below.
            System.Data.DataTable dataTable = fnBanco.execute(string.Format("select\r\n\t                                                                  v.tbFiliais_id, g.tbGarantias_id, g.tbGarantias_TipoForm, pg.tbPedidoVendaGarantia_Apolice\r\n                                                                  from tbPedidoVendaGarantia pg\r\n                                                                  join tbPedidoVenda v on v.tbPedidoVenda_id = pg.tbPedidoVenda_id\r\n                                                                  join tbPedidoVendaItem i on i.tbPedidoVenda_id = pg.tbPedidoVenda_id\r\n\t                                                                  and i.tbPedidoVendaItem_Item = pg.tbPedidoVendaItem_Item\r\n                                                                  join tbGarantiasTabela t on t.tbEstoqueFicha_id = i.tbEstoqueFicha_id\r\n                                                                  join tbGarantias g on g.tbGarantias_id = t.tbGarantias_id\r\n                                                                  where g.tbGarantias_TipoForm in (17,18,19)\r\n                                                                      and pg.tbPedidoVenda_id={0}", (object)idPedido.ToString()), stBanco);
            if (dataTable == null || dataTable.Rows.Count == 0)
            {
                cancelarApolice.status = false;
                cancelarApolice.message = "Pedido informado não possui uma garantia habilitada para esta integração.";
                return cancelarApolice;
            }
            // Passing the warranty id means the token lookup needs a configuration for this exact
            // warranty at this store, not just any warranty of the store.
            TokenAPI tokenAPI = this.GetToken(stBanco, int.Parse(dataTable.Rows[0]["tbFiliais_id"].ToString()), new int?(int.Parse(dataTable.Rows[0]["tbGarantias_id"].ToString())));
            if (tokenAPI == null)
            {
                cancelarApolice.status = false;
                cancelarApolice.message = "Não foi possível gerar o token da integração com a SIS. Certifique que o usuário e senha do parceiro estão configuradas no BrisaNia.";
                return cancelarApolice;
            }
            // Built from urlIntegracao, which the GetToken call above has just set; the token's
            // status field is not consulted before this request.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(this.urlIntegracao + "//apolice//cancelar");
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Headers.Add("APIKEY: " + tokenAPI.api_key);
            object obj1 = (object)"";
            string jsonEnvio = "";
            try
            {
                // The body carries a single field, for example a stored policy "A123" produces
                // {"policy_cod":"A123"}.
                jsonEnvio = Newtonsoft.Json.JsonConvert.SerializeObject((object)new
                {
                    policy_cod = dataTable.Rows[0]["tbPedidoVendaGarantia_Apolice"].ToString()
                });
                using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(jsonEnvio);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader streamReader = new StreamReader(response.GetResponseStream());
                obj1 = streamReader.ReadToEnd();
                response.Close();
                streamReader.Close();
                // The parsed reply replaces the locally built object, so status and message now
                // come from the API; if the body deserializes to null, no log is written and the
                // method returns null.
                cancelarApolice = Newtonsoft.Json.JsonConvert.DeserializeObject<CancelarApolice>(obj1.ToString());
                if (cancelarApolice != null)
                {
                    // Logging uses its own connection and transaction, separate from any caller's,
                    // and a logging failure is rolled back and swallowed, so it never changes the
                    // result returned.
                    using (SqlConnection connection = new SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
                    {
                        connection.Open();
                        SqlTransaction tran = connection.BeginTransaction();
                        try
                        {
                            // nameof gives the string "CancelarApolice", which is stored as the
                            // request method in the log.
                            this.InsertLog(connection, tran, idPedido, jsonEnvio, obj1.ToString(), nameof(CancelarApolice));
                            tran.Commit();
                        }
                        catch
                        {
                            tran.Rollback();
                        }
                        finally
                        {
                            connection.Close();
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // When the error carries an HTTP response with more than four headers, the value
                // of the header at index 4 is appended to the message; otherwise only the
                // exception text is shown.
                cancelarApolice.status = false;
                cancelarApolice.message = string.Format("Erro na transmissão dos bilhetes com a integração com a SIS. Tente novamente.<br /> {0}<br />{1}", (object)ex.Message, (object)(ex.Response != null && ex.Response.Headers.Count > 4 ? ex.Response.Headers[4].ToString() : string.Empty));
            }
            catch (Exception ex)
            {
                // Catches everything else, including JSON errors in the reply; no log row is
                // written on either error path.
                cancelarApolice.status = false;
                cancelarApolice.message = string.Format("Erro na transmissão dos bilhetes com a integração com a SIS. Tente novamente.<br />{0}", (object)ex.Message);
            }
            return cancelarApolice;
        }

        /// <summary>
        /// Posts a voucher update to the third-party voucher endpoint and returns the parsed reply.
        /// A missing store configuration is reported as code "-1" with an empty message, while
        /// request or parsing failures are thrown as ArgumentException. The log row goes into the
        /// caller's transaction, so if the caller rolls back, the log row is lost too.
        /// </summary>
        public GeneraliSIS.ReturnSinistro AtualizarVoucher(SqlConnection Conn, SqlTransaction Tran, string stBanco, int loja_id, string numeroVoucher, string numeroBilhete, string modeloIndenizado)
        {
            ReturnSinistro returnSinistro = new ReturnSinistro();
            string str1 = string.Empty;
            string str2 = "";
            new VoucherTerceiros();
            // Runs on the caller's connection and transaction; only the first row for the store
            // under this voucher name is used.
            System.Data.DataTable dataTable = fnBanco.executeComTransacao(string.Format("select * from Integracoes.tbConfigVoucherTerceiros where tbFiliais_id = {0} and NomeVoucher='GENERALI-SIS'", (object)loja_id), Conn, Tran, false);
            if (dataTable == null || dataTable.Rows.Count == 0)
            {
                returnSinistro.code = "-1";
                returnSinistro.message = "";
                return returnSinistro;
            }
            // Picks the environment from the current web request: a request URL containing "QA" in
            // any case, or a host containing "localhost", selects URLHomolog, and anything else
            // selects URLProducao. HttpContext.Current must be non-null, so this method can only
            // run inside a web request.
            if (System.Web.HttpContext.Current.Request.Url.ToString().ToUpper().Contains("QA") || System.Web.HttpContext.Current.Request.Url.DnsSafeHost.ToString().Contains("localhost"))
            {
                // Both branches build the same Basic credential, base64 of "user:password"; only
                // the target URL differs between them.
                str2 = Extras.Base64Encode(dataTable.Rows[0]["Usuario"].ToString() + ":" + dataTable.Rows[0]["Senha"].ToString());
                str1 = dataTable.Rows[0]["URLHomolog"].ToString();
            }
            else
            {
                str2 = Extras.Base64Encode(dataTable.Rows[0]["Usuario"].ToString() + ":" + dataTable.Rows[0]["Senha"].ToString());
                str1 = dataTable.Rows[0]["URLProducao"].ToString();
            }
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(str1 + "/atualizar_voucher");
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Headers.Add("Authorization: Basic " + str2);
            // The finalization date is today's date as year-month-day, with month and day padded
            // to two digits, so month 3 becomes "03" while day 12 stays "12".
            string str3 = DateTime.Now.Year.ToString();
            string str4 = DateTime.Now.Month <= 9 ? "0" + DateTime.Now.Month.ToString() : DateTime.Now.Month.ToString();
            string str5 = DateTime.Now.Day <= 9 ? "0" + DateTime.Now.Day.ToString() : DateTime.Now.Day.ToString();
            // The body is assembled by string concatenation with the operation fixed at "999", the
            // voucher and ticket numbers, the date built above and the indemnified device model,
            // each inserted as given.
            string str6 = "{\"operation\":\"999\",\"numeroVoucher\":\"" + numeroVoucher + "\",\"numeroBilhete\":\"" + numeroBilhete + "\",\"dataFinalizacaoIndenizacao\":\"" + string.Format("{0}-{1}-{2}", (object)str3, (object)str4, (object)str5) + "\",\"aparelhoIndenizado\":\"" + modeloIndenizado + "\"}";
            // The request stream is opened and written before the try, so a connection failure at
            // this point propagates with its own exception type instead of being wrapped in
            // ArgumentException.
            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(str6);
                streamWriter.Flush();
                streamWriter.Close();
            }
            try
            {
                // An HTTP error status throws here and ends in the outer catch, which wraps it in
                // ArgumentException.
                HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader streamReader = new StreamReader(response.GetResponseStream());
                object obj = streamReader.ReadToEnd();
                try
                {
                    // Deserialization and logging share this try, so a failure in either,
                    // including GetIdVoucher finding no voucher row, is thrown with the
                    // deserialization prefix and then wrapped again by the outer catch, so the
                    // final message carries both prefixes.
                    returnSinistro = Newtonsoft.Json.JsonConvert.DeserializeObject<ReturnSinistro>(obj.ToString());
                    this.InsertLogVoucherTerceiros(Conn, Tran, numeroVoucher, str6, obj.ToString(), nameof(AtualizarVoucher));
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Não foi possível deserializar o objeto de retorno. " + ex.Message.Replace("'", ""));
                }
                try
                {
                    // Close errors are ignored because the reply has already been parsed and
                    // logged by this point.
                    response.Close();
                    streamReader.Close();
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                // Single quotes are stripped from the inner message before it is wrapped into the
                // final exception text.
                throw new ArgumentException("Falha na requisição do método verificar_voucher. " + ex.Message.Replace("'", ""));
            }
            return returnSinistro;
        }

        /// <summary>
        /// Follows the same sequence as AtualizarVoucher: configuration lookup, environment choice,
        /// Basic credentials, POST, parse and log in the caller's transaction, with the same "-1"
        /// result and ArgumentException behavior. Only the endpoint path and the body differ.
        /// </summary>
        public ReturnSinistro ReverterVoucher(SqlConnection Conn, SqlTransaction Tran, string stBanco, int loja_id, string numeroVoucher)
        {
            ReturnSinistro returnSinistro = new ReturnSinistro();
            string str1 = string.Empty;
            string str2 = "";
            new VoucherTerceiros();
            System.Data.DataTable dataTable = fnBanco.executeComTransacao(string.Format("select * from Integracoes.tbConfigVoucherTerceiros where tbFiliais_id = {0} and NomeVoucher='GENERALI-SIS'", (object)loja_id), Conn, Tran, false);
            if (dataTable == null || dataTable.Rows.Count == 0)
            {
                returnSinistro.code = "-1";
                returnSinistro.message = "";
                return returnSinistro;
            }
            if (System.Web.HttpContext.Current.Request.Url.ToString().ToUpper().Contains("QA") || System.Web.HttpContext.Current.Request.Url.DnsSafeHost.ToString().Contains("localhost"))
            {
                str2 = Extras.Base64Encode(dataTable.Rows[0]["Usuario"].ToString() + ":" + dataTable.Rows[0]["Senha"].ToString());
                str1 = dataTable.Rows[0]["URLHomolog"].ToString();
            }
            else
            {
                str2 = Extras.Base64Encode(dataTable.Rows[0]["Usuario"].ToString() + ":" + dataTable.Rows[0]["Senha"].ToString());
                str1 = dataTable.Rows[0]["URLProducao"].ToString();
            }
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(str1 + "/reveter_voucher");
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Headers.Add("Authorization: Basic " + str2);
            // The body carries only the fixed operation "999" and the voucher number, and this
            // same string is logged as the JSON sent.
            string requestBodyJson = "{\"operation\":\"999\", \"numeroVoucher\":\"" + numeroVoucher + "\"}";
            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(requestBodyJson);
                streamWriter.Flush();
                streamWriter.Close();
            }
            try
            {
                HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader streamReader = new StreamReader(response.GetResponseStream());
                object obj = streamReader.ReadToEnd();
                try
                {
                    returnSinistro = Newtonsoft.Json.JsonConvert.DeserializeObject<ReturnSinistro>(obj.ToString());
                    // nameof gives "ReverterVoucher" as the request method in the voucher log.
                    this.InsertLogVoucherTerceiros(Conn, Tran, numeroVoucher, requestBodyJson, obj.ToString(), nameof(ReverterVoucher));
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Não foi possível deserializar o objeto de retorno. " + ex.Message.Replace("'", ""));
                }
                try
                {
                    response.Close();
                    streamReader.Close();
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Falha na requisição do método verificar_voucher. " + ex.Message.Replace("'", ""));
            }
            return returnSinistro;
        }

        /// <summary>
        /// Resolves the store's device models through a chain of three lookups: category, then
        /// brand within that category, then models for the pair. A token is fetched without a
        /// warranty id, so any qualifying configuration of the store is used, and it must report
        /// status true. Null is returned when there is no token, no category or brand matches, a
        /// lookup fails or any exception occurs; an empty list comes back only when the model
        /// lookup returns no models.
        /// </summary>
        public System.Collections.Generic.List<Modelo> GetModelosSIS(
          string stBanco,
          int lojaId,
          string grupoEstoque,
          string fabricante)
        {
            TokenAPI tokenAPI = this.GetToken(stBanco, lojaId, new int?());
            if (tokenAPI == null || !tokenAPI.status)
                return null;
            try
            {
                System.Collections.Generic.List<Categoria> categorias = this.GetCategorias(tokenAPI, this.urlIntegracao);
                if (categorias != null && categorias.Count > 0)
                {
                    // Takes the first category matching the stock group: a name containing TABLET
                    // when the group contains TABLET, or a name containing CELULAR or SMARTPHONE
                    // when the group contains CELULAR or APARELHO, all compared in upper case. For
                    // example, group "aparelho celular" matches a category named "Smartphones"; a
                    // null group or category name throws and ends in the catch, which returns
                    // null.
                    Categoria categoria = System.Linq.Enumerable.FirstOrDefault<Categoria>(System.Linq.Enumerable.Where<Categoria>((System.Collections.Generic.IEnumerable<Categoria>)categorias, (Func<Categoria, bool>)(x => x.nome.ToUpper().Contains("TABLET") && grupoEstoque.ToUpper().Contains("TABLET") || (x.nome.ToUpper().Contains("CELULAR") || x.nome.ToUpper().Contains("SMARTPHONE")) && (grupoEstoque.ToUpper().Contains("CELULAR") || grupoEstoque.ToUpper().Contains("APARELHO")))));
                    if (categoria != null)
                    {
                        System.Collections.Generic.List<Marca> marcas = this.GetMarcas(tokenAPI, this.urlIntegracao, categoria.equipamento_categoria_id);
                        if (marcas != null && marcas.Count > 0)
                        {
                            // The brand must equal the manufacturer exactly apart from letter
                            // case; partial names such as a prefix do not match.
                            Marca marca = System.Linq.Enumerable.FirstOrDefault<Marca>(System.Linq.Enumerable.Where<Marca>((System.Collections.Generic.IEnumerable<Marca>)marcas, (Func<Marca, bool>)(x => x.nome.ToUpper().Equals(fabricante.ToUpper()))));
                            if (marca != null)
                                return this.GetModelos(tokenAPI, this.urlIntegracao, categoria.equipamento_categoria_id, marca.equipamento_marca_id);
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Fetches the whole category list with the API key; any request or parsing error returns
        /// null, which GetModelosSIS treats as no match.
        /// </summary>
        private System.Collections.Generic.List<Categoria> GetCategorias(TokenAPI token, string url)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url + "//equipamento/categorias");
            httpWebRequest.Method = "GET";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            httpWebRequest.Headers.Add("APIKEY: " + token.api_key);
            try
            {
                HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader streamReader = new StreamReader(response.GetResponseStream());
                object obj = streamReader.ReadToEnd();
                response.Close();
                streamReader.Close();
                return Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<Categoria>>(obj.ToString());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches the brands of one category, passing the category id as a query value; returns
        /// null on any error.
        /// </summary>
        private System.Collections.Generic.List<Marca> GetMarcas(
          TokenAPI token,
          string url,
          string categoria_id)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url + string.Format("//equipamento/marcas?equipamento_categoria_id={0}", (object)categoria_id));
            httpWebRequest.Method = "GET";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            httpWebRequest.Headers.Add("APIKEY: " + token.api_key);
            try
            {
                HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader streamReader = new StreamReader(response.GetResponseStream());
                object obj = streamReader.ReadToEnd();
                response.Close();
                streamReader.Close();
                return Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<Marca>>(obj.ToString());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches the models for one category and brand and returns new Modelo objects carrying
        /// only the EAN and the name in upper case, leaving the other fields empty. An empty or
        /// null reply gives an empty list, while any exception, including a model whose name is
        /// null, gives null.
        /// </summary>
        private System.Collections.Generic.List<Modelo> GetModelos(
          TokenAPI token,
          string url,
          string categoria_id,
          string marca_id)
        {
            System.Collections.Generic.List<Modelo> modeloList1 = new System.Collections.Generic.List<Modelo>();
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url + string.Format("//equipamento/modelomarca?equipamento_categoria_id={0}&equipamento_marca_id={1}", (object)categoria_id, (object)marca_id));
            httpWebRequest.Method = "GET";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            httpWebRequest.Headers.Add("APIKEY: " + token.api_key);
            try
            {
                HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader streamReader = new StreamReader(response.GetResponseStream());
                object obj = streamReader.ReadToEnd();
                response.Close();
                streamReader.Close();
                System.Collections.Generic.List<Modelo> modeloList2 = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<Modelo>>(obj.ToString());
                if (modeloList2 != null && modeloList2.Count > 0)
                {
                    foreach (Modelo modelo in modeloList2)
                        modeloList1.Add(new Modelo()
                        {
                            ean = modelo.ean,
                            nome = modelo.nome.ToUpper()
                        });
                }
            }
            catch
            {
                return null;
            }
            return modeloList1;
        }

        /// <summary>
        /// Writes a voucher log row on its own connection and transaction. Every failure is rolled
        /// back and swallowed, including the case where no voucher has this number and the Rows[0]
        /// lookup throws, so callers never see an error and no row is written.
        /// </summary>
        public void InsertLogVoucherTerceiros(
          string stBanco,
          string numeroVoucher,
          string jsonEnvio,
          string jsonRetorno,
          string metodo)
        {
            using (SqlConnection sqlConnection = new SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
            {
                sqlConnection.Open();
                SqlTransaction tran = sqlConnection.BeginTransaction();
                try
                {
                    System.Data.DataTable dataTable = this.GetIdVoucher(sqlConnection, tran, numeroVoucher);
                    using (SqlCommand sqlCommand = new SqlCommand())
                    {
                        sqlCommand.Connection = sqlConnection;
                        sqlCommand.Transaction = tran;
                        sqlCommand.CommandType = System.Data.CommandType.Text;
                        sqlCommand.CommandText = "INSERT INTO Integracoes.tbVoucherTerceirosLog (IDVOUCHER, DataRegistro, MetodoRequisicao, JsonEnvio, JsonRetorno)\r\n                                               Values (@IDVOUCHER, @DataRegistro, @MetodoRequisicao, @JsonEnvio, @JsonRetorno)";
                        // The first column of the first row is IDVoucher from GetIdVoucher; when
                        // several vouchers share the number, the first one returned is used.
                        sqlCommand.Parameters.Add(new SqlParameter("@IDVOUCHER", System.Data.SqlDbType.BigInt)).Value = dataTable.Rows[0][0];
                        sqlCommand.Parameters.Add(new SqlParameter("@DataRegistro", System.Data.SqlDbType.DateTime)).Value = (object)DateTime.Now;
                        sqlCommand.Parameters.Add(new SqlParameter("@MetodoRequisicao", System.Data.SqlDbType.VarChar)).Value = (object)metodo;
                        sqlCommand.Parameters.Add(new SqlParameter("@JsonEnvio", System.Data.SqlDbType.VarChar)).Value = (object)jsonEnvio;
                        sqlCommand.Parameters.Add(new SqlParameter("@JsonRetorno", System.Data.SqlDbType.VarChar)).Value = (object)jsonRetorno;
                        sqlCommand.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
                catch
                {
                    tran.Rollback();
                }
                finally
                {
                    sqlConnection.Close();
                }
            }
        }

        /// <summary>
        /// Writes the same voucher log row as the public overload, but inside the caller's
        /// connection and transaction and without catching anything, so a missing voucher throws to
        /// the caller.
        /// </summary>
        private void InsertLogVoucherTerceiros(
          SqlConnection Conn,
          SqlTransaction Tran,
          string numeroVoucher,
          string jsonEnvio,
          string jsonRetorno,
          string metodo)
        {
            System.Data.DataTable dataTable = this.GetIdVoucher(Conn, Tran, numeroVoucher);
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                sqlCommand.Connection = Conn;
                sqlCommand.Transaction = Tran;
                sqlCommand.CommandType = System.Data.CommandType.Text;
                sqlCommand.CommandText = "INSERT INTO Integracoes.tbVoucherTerceirosLog (IDVOUCHER, DataRegistro, MetodoRequisicao, JsonEnvio, JsonRetorno)\r\n                                               Values (@IDVOUCHER, @DataRegistro, @MetodoRequisicao, @JsonEnvio, @JsonRetorno)";
                sqlCommand.Parameters.Add(new SqlParameter("@IDVOUCHER", System.Data.SqlDbType.BigInt)).Value = dataTable.Rows[0][0];
                sqlCommand.Parameters.Add(new SqlParameter("@DataRegistro", System.Data.SqlDbType.DateTime)).Value = (object)DateTime.Now;
                sqlCommand.Parameters.Add(new SqlParameter("@MetodoRequisicao", System.Data.SqlDbType.VarChar)).Value = (object)metodo;
                sqlCommand.Parameters.Add(new SqlParameter("@JsonEnvio", System.Data.SqlDbType.VarChar)).Value = (object)jsonEnvio;
                sqlCommand.Parameters.Add(new SqlParameter("@JsonRetorno", System.Data.SqlDbType.VarChar)).Value = (object)jsonRetorno;
                sqlCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Finds voucher ids by comparing the NumeroOs column with the given voucher number, where
        /// a null number becomes an empty string. The table is returned even when empty, and
        /// callers index its first row directly.
        /// </summary>
        private System.Data.DataTable GetIdVoucher(SqlConnection Conn, SqlTransaction Tran, string numeroVoucher)
        {
            System.Data.DataTable dataTable = new System.Data.DataTable();
            using (SqlCommand sqlCommand = new SqlCommand("select IDVoucher from Integracoes.tbVoucherTerceiros where NumeroOs = @NumeroOs", Conn, Tran))
            {
                sqlCommand.Parameters.Add(new SqlParameter("@NumeroOs", System.Data.SqlDbType.VarChar)).Value = (object)(numeroVoucher ?? string.Empty);
                using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                    sqlDataAdapter.Fill(dataTable);
            }
            return dataTable;
        }

        /// <summary>
        /// Shape of the access endpoint reply; status gates GetModelosSIS and api_key is sent as
        /// the APIKEY header, while validade and parceiro_id are not read here.
        /// </summary>
        private class TokenAPI
        {
            public bool status { get; set; }

            public string api_key { get; set; }

            public string validade { get; set; }

            public string parceiro_id { get; set; }
        }

        /// <summary>
        /// Serves both as the deserialization target for the cancel reply and as the carrier of
        /// locally built error messages.
        /// </summary>
        public class CancelarApolice
        {
            public bool status { get; set; }

            public string message { get; set; }
        }

        /// <summary>
        /// Reply of the voucher endpoints; code "-1" with an empty message is also produced locally
        /// when the store has no voucher configuration.
        /// </summary>
        public class ReturnSinistro
        {
            public string code { get; set; }

            public string message { get; set; }
        }

        /// <summary>
        /// Category entry from the API; only equipamento_categoria_id and nome are used here.
        /// </summary>
        public class Categoria
        {
            public string equipamento_categoria_id { get; set; }

            public string equipamento_categoria_pai { get; set; }

            public string equipamento_categoria_mestre { get; set; }

            public string equipamento_categoria_nivel { get; set; }

            public string nome { get; set; }

            public string descricao { get; set; }

            public string codigo { get; set; }

            /// <summary>
            /// Non-nullable, so a null criacao in the reply makes Json.NET throw and GetCategorias
            /// return null.
            /// </summary>
            public DateTime criacao { get; set; }

            public DateTime? alteracao { get; set; }

            public string alteracao_usuario_id { get; set; }

            public string fixo_edit { get; set; }

            public string fixo_delete { get; set; }

            public string deletado { get; set; }
        }

        /// <summary>
        /// Brand entry; equipamento_marca_id and nome are the only fields read in this class.
        /// </summary>
        public class Marca
        {
            public string equipamento_marca_id { get; set; }

            public string nome { get; set; }

            public string descricao { get; set; }

            public string slug { get; set; }

            /// <summary>
            /// Non-nullable like Categoria.criacao, so a null value here fails the whole brand
            /// list.
            /// </summary>
            public DateTime criacao { get; set; }

            public DateTime? alteracao { get; set; }

            public string alteracao_usuario_id { get; set; }

            public string deletado { get; set; }
        }

        /// <summary>
        /// Model entry from the API; GetModelos copies only ean and nome into its result.
        /// </summary>
        public class Modelo
        {
            public string equipamento_id { get; set; }

            public string equipamento_marca_id { get; set; }

            public string equipamento_categoria_id { get; set; }

            public string nome { get; set; }

            public string ean { get; set; }

            public string equipamento_sub_categoria_id { get; set; }
        }
    }
}
