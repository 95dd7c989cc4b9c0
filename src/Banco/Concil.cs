using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using Functions.Code;

namespace wsCaixa.Banco
{
    /// <summary>
    /// The only instance state is stMensagem, so one instance can run these methods one after
    /// another; the caller reads the result through the returned bool and that field.
    /// </summary>
    public class Concil
    {
        /// <summary>
        /// Error text for the caller after a false return: an exception message, the body of an
        /// HTTP error reply or a fixed Portuguese message. It can also hold a reply body after a
        /// true return, because the no-data replies in ConfirmacaoConciliacaoConcil and
        /// ExecutaBaixa are stored here before the method carries on or returns true.
        /// </summary>
        public String stMensagem = String.Empty;

        /// <summary>
        /// Tells whether the branch has any setup row. A non-numeric id returns false without
        /// querying, and because the text is parsed to long first, only a number is interpolated
        /// into the SQL. Unlike SetupConcil, an id of 0 has no special meaning here and matches
        /// only a setup row whose tbFiliais_id is 0.
        /// </summary>
        public bool FilialHabilitadaConcil(String stBanco, string stIdFilial)
        {
            long idFilial;
            if (!long.TryParse(stIdFilial, out idFilial))
                return false;

            // A null table from the helper and an empty one both give false, so the caller cannot
            // tell a failed query from a branch with no setup.
            DataTable result = fnBanco.execute($"select * from integracoes.tbSetupConcil where tbFiliais_id = {idFilial}", stBanco);
            
            if (result != null && result.Rows.Count > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Returns the setup rows for one branch, or for every branch when the id is 0. Null stands
        /// for a non-numeric id, a failed query or no match, so a non-null result always has at
        /// least one row. EntradaVendas calls it with its own branch text and reads the client id
        /// and token from row 0.
        /// </summary>
        public DataTable SetupConcil(String stBanco, string stIdFilial)
        {
            long idFilial;
            if (!long.TryParse(stIdFilial, out idFilial))
                return null;

            // The or-clause makes 0 a wildcard: id 7 gives 'tbFiliais_id = 7 or 7 = 0', which
            // matches only branch 7, while id 0 gives 'tbFiliais_id = 0 or 0 = 0', which is true
            // for every row.
            DataTable result = fnBanco.execute($"select * from integracoes.tbSetupConcil where tbFiliais_id = {idFilial} or {idFilial} = 0", stBanco);

            if (result != null && result.Rows.Count > 0)
                return result;

            return null;
        }

        /// <summary>
        /// Sends the card installments of registers closed on stData, for one branch or for all
        /// branches when the id is 0, that are not yet linked in integracoes.tbCartoesConcil. Rows
        /// go to the sales-entry endpoint in rank windows, each reply is logged in
        /// Integracoes.tbConcilLogEnvio, and all log rows share one transaction that commits after
        /// the last window. Returns false for a non-numeric id, a failed query, a failed send or a
        /// database error, and true when there is nothing to send, in which case no request is
        /// made.
        /// </summary>
        public bool EntradaVendas(String stBanco, String stData, string stIdFilial)
        {
            // Stays true unless the outer catch runs; the early exits return false directly.
            bool result = true;
            stMensagem = string.Empty;

            long idFilial;
            if (!long.TryParse(stIdFilial, out idFilial))
                return false;
            // Single quotes are doubled so the date text stays inside the quoted literal of the
            // query below, and a null date becomes an empty literal. The query compares this text
            // with dbo.SoData of the closing date and leaves out installments whose
            // tbCaixaCCredito_id already appears in integracoes.tbCartoesConcil, so installments
            // already linked there are not sent again.
            string dataFiltro = (stData ?? string.Empty).Replace("'", "''");

            // Column aliases become the JSON property names. rank numbers rows 1..N by NSU and
            // installment for the batching below. adquirente falls back to a view lookup on the
            // first five characters of tbCaixacCredito_Bandeira. bandeira tests the card
            // description in the listed order and the first match wins, so a description with both
            // AMEX and VISA becomes AMEX; unmatched text passes through. produto is CREDITO when
            // the due date is more than one day after closing: two days gives CREDITO, one gives
            // DEBITO. key joins order, movement and installment ids, for example 123-456-2. Dates
            // use style 103, dd/mm/yyyy.
            DataTable dt = fnBanco.execute($@"select row_number() over(order by tbCaixaCCredito_NSUTEF, tbCaixaCCredito_parcela) as rank, 
                                                                         sc.tbSetupConcil_ClienteId clienteId, 
                                                                         sc.tbSetupConcil_FilialId filialId, 
                                                                         isnull(cc.tbCaixaCCredito_Administradora, 
                                                                                (select Descricao from financeiro.vwAdministradoraCartaoTEF where Codigo = substring(cc.tbCaixacCredito_Bandeira, 1,5))) adquirente,
                                                                         f.tbFiliais_CNPJ cnpj,
                                                                         case when charindex('AURA', c.tbCartoes_descricao) > 0 Then 'AURA'
     	                                                                      when charindex('AMEX', c.tbCartoes_descricao) > 0 or charindex('AMERICAN', c.tbCartoes_descricao) > 0 Then 'AMEX'
                                                                              when charindex('SICREDI', c.tbCartoes_descricao) > 0 Then 'SICREDI'
     	                                                                      when charindex('VISA', c.tbCartoes_descricao) > 0 Then 'VISA'
                                                                              when charindex('MASTER', c.tbCartoes_descricao) > 0 or charindex('MAESTRO', c.tbCartoes_descricao) > 0 or charindex('REDESHOP', c.tbCartoes_descricao) > 0
                                                                              		Then 'MASTERCARD'
                                                                              when charindex('DINERS', c.tbCartoes_descricao) > 0 Then 'DINERS CLUB'
                                                                              when charindex('ELO', c.tbCartoes_descricao) > 0 Then 'ELO'
                                                                              when charindex('SOROCRED', c.tbCartoes_descricao) > 0 Then 'SOROCRED'
                                                                              when charindex('HIPERCARD', c.tbCartoes_descricao) > 0 Then 'HIPERCARD'
                                                                              when charindex('CABAL', c.tbCartoes_descricao) > 0 Then 'CABAL'
                                                                              else c.tbCartoes_descricao
                                                                           end bandeira,
                                                                         case when datediff(day, cf.tbCaixaFechamento_Data, cc.tbCaixaCCredito_BomPara) > 1 Then 'CREDITO'
                                                                              else 'DEBITO'
                                                                         end produto,
                                                                         isnull(cc.tbCaixaCCredito_parcela, 1) numeroDaParcela,
                                                                         isnull((select count(c2.tbCaixaCCredito_id) from tbCaixaCCredito c2 where c2.tbcaixamovimento_id = cm.tbCaixaMovimento_id), 1) quantidadeDeParcelas,
                                                                         convert(int, (isnull(cc.tbCaixaCCredito_NSUTEF,'0'))) NSU,
                                                                         cc.tbCaixaCCredito_Autorizacao autorizacao,
                                                                         cc.tbCaixaCCredito_valor valorBruto,
                                                                         isnull(cc.tbCaixacCredito_ValorLiquido, cc.tbCaixaCCredito_valor) valorLiquido,
                                                                         cl.tbClientes_Nome cliente,
                                                                         convert(varchar(10),cf.tbCaixaFechamento_Data, 103) dataVenda,
                                                                         'TEF'origem,
                                                                         Convert(varchar(10), pv.tbPedidoVenda_id) + '-' + Convert(varchar(10),cm.tbCaixaMovimento_id) + '-' + convert(varchar(2), cc.tbCaixaCCredito_parcela) [key],
                                                                         convert(varchar(10),cc.tbCaixaCCredito_BomPara,103) dataPrevisaoVencimento
                                                                    from integracoes.tbSetupConcil sc
                                                                    join tbfiliais f on f.tbfiliais_id = sc.tbFiliais_id
                                                                    join tbcaixafechamento cf on cf.tbFiliais_id = f.tbFiliais_id
                                                                    join tbcaixamovimento cm on cm.tbCaixaFechamento_id = cf.tbCaixaFechamento_id
                                                                    join tbcaixaccredito cc on cc.tbCaixaMovimento_id = cm.tbCaixaMovimento_id
                                                                    join tbcartoes c on c.tbCartoes_id = cc.tbCartoes_id
                                                                    join tbpedidovendacaixa pvc on pvc.tbCaixaMovimento_id = cm.tbCaixaMovimento_id
                                                                    join tbpedidovenda pv on pv.tbPedidoVenda_id = pvc.tbPedidoVenda_id
                                                                    join tbclientes cl on cl.tbClientes_CPFCNPJ = pv.tbClientes_CPFCNPJ
                                                                    where (cf.tbFiliais_id = {idFilial} or {idFilial} = 0) 
                                                                    and dbo.SoData(cf.tbCaixaFechamento_Data) = '{dataFiltro}'
                                                                    and not exists (select tbCartoesConcil.tbCaixaCCredito_id from integracoes.tbCartoesConcil where tbCartoesConcil.tbCaixaCCredito_id = cc.tbCaixaCCredito_id)", stBanco);
            // A null table means the query failed and gives false. An empty one means nothing is
            // pending for that day, so true is returned before any setup lookup, request or log
            // row.
            if (dt == null)
                return false;

            if (dt.Rows.Count == 0)
                return true;

            // Looked up with the same branch text. For branch 0 this returns every setup row, and
            // only row 0 supplies the client id in the URL and the App-Token header for all
            // batches.
            DataTable setup = SetupConcil(stBanco, stIdFilial);

            String url = $"https://api.concildesenvolvedores.com.br/concilcard/v1-1/entradas/vendas?clienteId={setup.Rows[0]["tbSetupConcil_ClienteId"].ToString()}";

            string v_RetJson = string.Empty;
            HttpWebRequest httpReq = null;
            HttpWebResponse httpRes = null;
            // Lower bound of the current rank window. It starts at 0 and grows by 100 for each
            // request, while the ranks from the query start at 1.
            int RowAt = 0;
            // One connection and one transaction hold every log insert of this call, so the log
            // rows of all batches commit together or are all discarded.
            using (SqlConnection dbConn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                dbConn.Open();
                // The transaction is opened before the first send, so every log insert in the loop
                // runs inside it.
                SqlTransaction dbTran = dbConn.BeginTransaction();
                try
                {
                    // Each window covers ranks RowAt..RowAt+99 while RowAt is at most the row
                    // count. For 150 rows, window 0-99 sends ranks 1-99 and window 100-199 sends
                    // ranks 100-150; RowAt then becomes 200 and the loop ends. For exactly 100
                    // rows, the second window holds only rank 100. Because a window starts only
                    // when RowAt does not exceed the row count, each window holds at least one
                    // row.
                    while (RowAt <= dt.Rows.Count)
                    {
                        // RowFilter works on the table's default view, so ToTable below copies
                        // only the rows of this window. RowAt moves on right away, because the
                        // filter string has already taken the old bounds.
                        dt.DefaultView.RowFilter = $"rank >= {RowAt} and rank <= {RowAt + 99}";
                        RowAt = RowAt + 100;

                        // The filtered copy serializes as a JSON array with one object per row,
                        // keyed by the SQL aliases, so the rank column is sent too. The same text
                        // is stored later as the logged payload.
                        v_RetJson = JsonConvert.SerializeObject(dt.DefaultView.ToTable(), Formatting.Indented);

                        // A new request is built for every window because an HttpWebRequest can be
                        // sent only once.
                        httpReq = (HttpWebRequest)HttpWebRequest.Create(url);
                        httpReq.Method = "POST";
                        httpReq.ContentType = "application/json";
                        httpReq.Headers.Add("App-Token", setup.Rows[0]["tbSetupConcil_Token"].ToString());
                        // The body must be fully written and its stream closed before GetResponse,
                        // which sends the request.
                        using (var streamWriter = new StreamWriter(httpReq.GetRequestStream()))
                        {
                            streamWriter.Write(v_RetJson);
                            streamWriter.Flush();
                            streamWriter.Close();
                        }
                        httpRes = null;
                        try
                        {
                            // GetResponse throws for a non-success status as well as for network
                            // errors, so a rejected batch also lands in the catch below.
                            httpRes = (HttpWebResponse)httpReq.GetResponse();
                        }
                        catch (Exception erro)
                        {
                            stMensagem = erro.Message;
                            // Rolling back here also discards the log rows of earlier windows of
                            // this call. The method then returns false with the exception message,
                            // and the using block disposes of the connection after the explicit
                            // close.
                            dbTran.Rollback();
                            dbConn.Close();
                            return false;
                        }

                        // The reply is parsed without a target type and turned back into text,
                        // which re-indents the JSON for the log column. An empty body parses to
                        // null, and calling ToString on it below throws, which the outer catch
                        // turns into a rollback and false.
                        var streamReader = new StreamReader(httpRes.GetResponseStream());
                        var resultRequest = streamReader.ReadToEnd();
                        var retRequest = JsonConvert.DeserializeObject(resultRequest);

                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = dbConn;
                            cmd.Transaction = dbTran;
                            cmd.CommandType = CommandType.Text;
                            // One log row per window is written in the shared transaction: tipo
                            // '1', the status name such as OK, the JSON sent and the reply.
                            cmd.CommandText = @"INSERT INTO Integracoes.tbConcilLogEnvio(tbFiliais_id, tbConcilLogEnvio_DataEnvio, tbConcilLogEnvio_StatusRetorno, tbConcilLogEnvio_JsonEnvio,
                                                                                    tbConcilLogEnvio_Retorno, tbConcilLogEnvio_Tipo, tbConcilLogEnvio_DataMovimento) 
                                                                            VALUES (@tbFiliais_id, @tbConcilLogEnvio_DataEnvio, @tbConcilLogEnvio_StatusRetorno, @tbConcilLogEnvio_JsonEnvio, 
                                                                                    @tbConcilLogEnvio_Retorno, @tbConcilLogEnvio_Tipo, @tbConcilLogEnvio_DataMovimento);";
                            // The id text is already known to parse as a long. The provider
                            // converts it to bigint when the command runs.
                            cmd.Parameters.Add(new SqlParameter("@tbFiliais_id", SqlDbType.BigInt)).Value = stIdFilial;
                            // Only the date part of the current local time is kept as the send
                            // date.
                            cmd.Parameters.Add(new SqlParameter("@tbConcilLogEnvio_DataEnvio", SqlDbType.Date)).Value = DateTime.Now.Date;
                            cmd.Parameters.Add(new SqlParameter("@tbConcilLogEnvio_StatusRetorno", SqlDbType.VarChar, 10)).Value = httpRes.StatusCode.ToString();
                            cmd.Parameters.Add(new SqlParameter("@tbConcilLogEnvio_JsonEnvio", SqlDbType.VarChar)).Value = v_RetJson.ToString();
                            cmd.Parameters.Add(new SqlParameter("@tbConcilLogEnvio_Retorno", SqlDbType.VarChar)).Value = retRequest.ToString();
                            cmd.Parameters.Add(new SqlParameter("@tbConcilLogEnvio_Tipo", SqlDbType.Char, 1)).Value = "1";
                            // stData is passed as text and converted to a date when the command
                            // executes. Text that does not convert makes ExecuteNonQuery throw, so
                            // the whole transaction rolls back and false is returned.
                            cmd.Parameters.Add(new SqlParameter("@tbConcilLogEnvio_DataMovimento", SqlDbType.Date)).Value = stData;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // The commit runs only after every window has been sent and logged.
                    dbTran.Commit();
                }
                catch (Exception erro)
                {
                    // Any exception in the loop, from the request stream, the reply parsing or an
                    // insert, ends up here. The result becomes false, stMensagem keeps the
                    // exception message and all log rows of this call are discarded.
                    result = false;
                    stMensagem = erro.Message;
                    dbTran.Rollback();
                };
                // The using block disposes of the connection anyway; this close only releases it
                // earlier.
                if (dbConn.State == ConnectionState.Open) { dbConn.Close(); }
            }

            return result;
        }

        /// <summary>
        /// Pulls sale-return pages from the API one day at a time from Inicio through Fim, then one
        /// page of pending returns from the 30 days before Inicio. Only after all requests succeed
        /// does it upsert every entry into Integracoes.tbCartoesConcil and run
        /// integracoes.spConciliacaoConcil, in one transaction. Returns false for a range over 31
        /// days, a missing setup row, any HTTP or parsing failure, or a database error.
        /// </summary>
        public bool ConfirmacaoConciliacaoConcil(String Banco, DateTime Inicio, DateTime Fim)
        {
            stMensagem = String.Empty;
            // Stays true unless the storage step fails; every earlier failure returns false
            // directly.
            bool result = true;
            // TimeSpan.Days counts whole days and drops the time part, so a 31-day span passes and
            // 32 is rejected. When Fim is before Inicio, Days is negative, the check passes and
            // the day loop below does not run, but the pending request still does.
            var dias = Fim - Inicio;
            if (dias.Days > 31)
            {
                stMensagem = "Informe um intervalo menor ou igual a 31 dias!";
                return false;
            }

            // Only the first setup row is used, with no branch filter, so its client id and token
            // serve every request of this method.
            DataTable dtSetup = fnBanco.execute("select top 1 * from integracoes.tbSetupConcil", Banco);
            if (dtSetup.Rows.Count.Equals(0))
            {
                stMensagem = "Não existe configuração de setup para a concil!";
                return false;
            }

            // Both dataInicial and dataFinal take Inicio, so each request asks for a single day.
            // Each '/' of the culture's short date string is written as %2F so it can sit inside
            // the query string.
            string url = $"https://api.concildesenvolvedores.com.br/concilcard/v1/retornos/vendas?clienteId={dtSetup.Rows[0]["tbSetupConcil_ClienteId"].ToString()}&dataInicial={Inicio.ToShortDateString().Replace("/", "%2F")}&dataFinal={Inicio.ToShortDateString().Replace("/", "%2F")}&offset=1&limit=100";
            
            // Every page stays in memory until the database step, so an HTTP failure on any day
            // returns false before anything is written.
            List<RetornoLancamentosConcil> folhas = new List<RetornoLancamentosConcil>();
            bool processar = true;
            // The day loop advances Inicio, so its starting value is kept here for the pending
            // window.
            DateTime dtAux = Inicio;
            // The outer loop runs over the days, Fim included. The inner loop runs over the pages
            // of one day until a reply has no next link or the API reports no data.
            while (Inicio <= Fim)
            {
                processar = true;
                while (processar)
                {

                    // Built again for every page because a request object can be sent only once.
                    // url holds the next page address set at the end of the previous pass.
                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(url);
                    httpReq.Method = "GET";
                    httpReq.ContentType = "application/json";
                    httpReq.Headers.Add("App-Token", dtSetup.Rows[0]["tbSetupConcil_Token"].ToString());
                    HttpWebResponse httpRes = null;
                    try
                    {
                        httpRes = (HttpWebResponse)httpReq.GetResponse();
                    }
                    catch (WebException ex)
                    {
                        // A missing response object means no reply arrived at all, as with a DNS
                        // failure or a timeout, so there is no body to read.
                        if (ex.Response == null) { stMensagem = ex.Message; return false; }
                        // The error body is kept in stMensagem. Only an exact match with the
                        // no-data JSON, spacing and \n line breaks included, counts as an empty
                        // day: break leaves the page loop, the next day follows and stMensagem
                        // still holds that body. Any other error body ends the method with false.
                        var sr = new StreamReader((ex.Response as HttpWebResponse).GetResponseStream());
                        stMensagem = sr.ReadToEnd();
                        if (stMensagem.Equals("{\n   \"message\" : \"No data has been found\"\n}"))
                            break;

                        return false;
                    }
                    catch (Exception ex)
                    {
                        stMensagem = ex.Message;
                        return false;
                    }

                    string stringRetorno = string.Empty;
                    try
                    {
                        var streamReader = new StreamReader(httpRes.GetResponseStream());
                        // The reply is parsed and turned back into text. A body that is not JSON
                        // throws here and gives false.
                        stringRetorno = JsonConvert.DeserializeObject(streamReader.ReadToEnd()).ToString();
                    }
                    catch (Exception ex)
                    {
                        stMensagem = ex.Message;
                        return false;
                    }

                    // GetResponse already throws for error statuses, so this check only rejects
                    // other success codes, such as 204, by comparing the status name with OK.
                    if (!httpRes.StatusCode.ToString().Equals("OK"))
                    {
                        stMensagem = "Não foi possível receber os dados da CONCIL. " + httpRes.StatusCode.ToString();
                        return false;
                    }

                    // The typed result supplies retornos, the entries stored later, and proximo,
                    // the next-page link or null on the last page.
                    RetornoLancamentosConcil retornoLancamentosConcil = JsonConvert.DeserializeObject<RetornoLancamentosConcil>(stringRetorno);

                    folhas.Add(retornoLancamentosConcil);

                    // A null proximo ends the paging for this day.
                    if (retornoLancamentosConcil.proximo == null)
                        processar = false;
                    else
                    {
                        // offset is the text between 'offset=' and '&limit=', and limit runs from
                        // just after '&limit=' to the end of the link, so limit must be its last
                        // parameter. For a link ending in '&offset=101&limit=100', offset is '101'
                        // and limit is '100', and the next request asks for that page of the same
                        // day.
                        string offset = retornoLancamentosConcil.proximo.Substring(retornoLancamentosConcil.proximo.IndexOf("offset=") + 7, retornoLancamentosConcil.proximo.IndexOf("&limit=") - retornoLancamentosConcil.proximo.IndexOf("offset=") - 7);
                        string limit = retornoLancamentosConcil.proximo.Substring(retornoLancamentosConcil.proximo.IndexOf("&limit=") + 7, retornoLancamentosConcil.proximo.Length - (retornoLancamentosConcil.proximo.IndexOf("&limit=") + 7));
                        if (Convert.ToInt32(limit) > 0)
                        {
                            url = $"https://api.concildesenvolvedores.com.br/concilcard/v1/retornos/vendas?clienteId={dtSetup.Rows[0]["tbSetupConcil_ClienteId"].ToString()}&dataInicial={Inicio.ToShortDateString().Replace("/", "%2F")}&dataFinal={Inicio.ToShortDateString().Replace("/", "%2F")}&offset={offset}&limit={limit}";
                        }
                    }
                }

                // Once a day is done, the date moves forward and paging starts again at offset 1
                // with limit 100.
                Inicio = Inicio.AddDays(1);
                url = $"https://api.concildesenvolvedores.com.br/concilcard/v1/retornos/vendas?clienteId={dtSetup.Rows[0]["tbSetupConcil_ClienteId"].ToString()}&dataInicial={Inicio.ToShortDateString().Replace("/", "%2F")}&dataFinal={Inicio.ToShortDateString().Replace("/", "%2F")}&offset=1&limit=100";
            }

            // PENDENTES


            url = $"https://api.concildesenvolvedores.com.br/concilcard/v1/retornos/vendas?clienteId={dtSetup.Rows[0]["tbSetupConcil_ClienteId"].ToString()}&statusConciliacao=PENDENTES&dataInicial={dtAux.AddDays(-30).ToShortDateString().Replace("/", "%2F")}&dataFinal={dtAux.AddDays(-1).ToShortDateString().Replace("/", "%2F")}&offset=1&limit=100";

            // A single request fetches entries with statusConciliacao PENDENTES from 30 days
            // before the original start through the day before it. Only this first page of up to
            // 100 entries is fetched. Unlike in the day loop, a no-data reply gets no special
            // treatment here: any error reply returns false.
            HttpWebRequest httpReq2 = (HttpWebRequest)HttpWebRequest.Create(url);
            httpReq2.Method = "GET";
            httpReq2.ContentType = "application/json";
            httpReq2.Headers.Add("App-Token", dtSetup.Rows[0]["tbSetupConcil_Token"].ToString());
            HttpWebResponse httpRes2 = null;
            try
            {
                httpRes2 = (HttpWebResponse)httpReq2.GetResponse();
            }
            catch (WebException ex)
            {
                if (ex.Response == null) { stMensagem = ex.Message; return false; }
                var sr = new StreamReader((ex.Response as HttpWebResponse).GetResponseStream());
                stMensagem = sr.ReadToEnd();
                return false;
            }
            catch (Exception ex)
            {
                stMensagem = ex.Message;
                return false;
            }

            string stringRetorno2 = string.Empty;
            try
            {
                var streamReader = new StreamReader(httpRes2.GetResponseStream());
                stringRetorno2 = JsonConvert.DeserializeObject(streamReader.ReadToEnd()).ToString();
            }
            catch (Exception ex)
            {
                stMensagem = ex.Message;
                return false;
            }

            if (!httpRes2.StatusCode.ToString().Equals("OK"))
            {
                stMensagem = "Não foi possível receber os dados da CONCIL. " + httpRes2.StatusCode.ToString();
                return false;
            }

            RetornoLancamentosConcil retornoLancamentosConcil2 = JsonConvert.DeserializeObject<RetornoLancamentosConcil>(stringRetorno2);

            // The pending page joins the daily pages, so the upsert below handles both kinds of
            // entry the same way.
            folhas.Add(retornoLancamentosConcil2);

            // PENDENTES

            using (SqlConnection dbConn = new SqlConnection(Conexao.ConnectionString(Banco)))
            {
                // One transaction spans every upsert and the stored procedure call, so a failure
                // in any of them leaves the tables as they were before this step.
                dbConn.Open();
                SqlTransaction dbTran = dbConn.BeginTransaction();
                try
                {
                    foreach (var folha in folhas)
                    {
                        

                        // Each entry gets its own command and parameter set. A page whose retornos
                        // is null makes the foreach throw, and the whole step rolls back.
                        foreach (LancamentosConcil lancamentoConcil in folha.retornos)
                        {
                            //Salvar Within DB
                            using (SqlCommand cmd = new SqlCommand())
                            {
                                cmd.Connection = dbConn;
                                cmd.Transaction = dbTran;
                                cmd.CommandType = CommandType.Text;
                                // Upsert by key. When a row with the same non-null key exists, its
                                // status, card, value, bank and date fields are overwritten, and
                                // client, branch, launch id and installment number keep their
                                // first values. Otherwise the entry is inserted only if no row has
                                // its lancamentoId yet. An entry without a key is therefore
                                // matched by lancamentoId: it is inserted the first time and
                                // skipped afterwards. An entry with a new key but an existing
                                // lancamentoId is skipped too.
                                cmd.CommandText = @"if exists (select tbCartoesConcil_id from Integracoes.tbCartoesConcil where tbCartoesConcil_key = @tbCartoesConcil_key and @tbCartoesConcil_key is not null)
	                                                        UPDATE Integracoes.tbCartoesConcil SET tbCartoesConcil_statusConciliacao = @tbCartoesConcil_statusConciliacao, tbCartoesConcil_adquirente = @tbCartoesConcil_adquirente, 
                                                                    tbCartoesConcil_cnpj = @tbCartoesConcil_cnpj, tbCartoesConcil_bandeira = @tbCartoesConcil_bandeira, tbCartoesConcil_produto = @tbCartoesConcil_produto, 
                                                                    tbCartoesConcil_quantidadeDeParcelas = @tbCartoesConcil_quantidadeDeParcelas, tbCartoesConcil_nsu = @tbCartoesConcil_nsu,
                                                                    tbCartoesConcil_autorizacao = @tbCartoesConcil_autorizacao, tbCartoesConcil_valorBrutoConta = @tbCartoesConcil_valorBrutoConta,
                                                                    tbCartoesConcil_valorBrutoContraPartida = @tbCartoesConcil_valorBrutoContraPartida, tbCartoesConcil_valorLiquidoConta = @tbCartoesConcil_valorLiquidoConta,
                                                                    tbCartoesConcil_valorLiquidoContraPartida = @tbCartoesConcil_valorLiquidoContraPartida, tbCartoesConcil_taxaConta = @tbCartoesConcil_taxaConta,
                                                                    tbCartoesConcil_taxaContraPartida = @tbCartoesConcil_taxaContraPartida, tbCartoesConcil_banco = @tbCartoesConcil_banco,
                                                                    tbCartoesConcil_agencia = @tbCartoesConcil_agencia, tbCartoesConcil_conta = @tbCartoesConcil_conta,
                                                                    tbCartoesConcil_terminal = @tbCartoesConcil_terminal, tbCartoesConcil_estabelecimento = @tbCartoesConcil_estabelecimento,
                                                                    tbCartoesConcil_dataVenda = @tbCartoesConcil_dataVenda, tbCartoesConcil_dataRecebimento = @tbCartoesConcil_dataRecebimento,
                                                                    tbCartoesConcil_sistemaOrigem = @tbCartoesConcil_sistemaOrigem, tbCartoesConcil_dataDePrevisaoDoVencimento = @tbCartoesConcil_dataDePrevisaoDoVencimento,
                                                                    tbCartoesConcil_notaFiscal = @tbCartoesConcil_notaFiscal
	                                                        WHERE tbCartoesConcil_key = @tbCartoesConcil_key
                                                        else if not exists (select tbCartoesConcil_id from Integracoes.tbCartoesConcil where tbCartoesConcil_lancamentoId = @tbCartoesConcil_lancamentoId)
                                                            INSERT INTO Integracoes.tbCartoesConcil(tbCartoesConcil_clienteId, tbCartoesConcil_filialId, tbCartoesConcil_filialCodigo,
                                                                                                tbCartoesConcil_key, tbCartoesConcil_lancamentoId, tbCartoesConcil_statusConciliacao,
                                                                                                tbCartoesConcil_adquirente, tbCartoesConcil_cnpj, tbCartoesConcil_bandeira,
                                                                                                tbCartoesConcil_produto, tbCartoesConcil_numeroDaParcela, tbCartoesConcil_quantidadeDeParcelas,
                                                                                                tbCartoesConcil_nsu, tbCartoesConcil_autorizacao, tbCartoesConcil_valorBrutoConta,
                                                                                                tbCartoesConcil_valorBrutoContraPartida, tbCartoesConcil_valorLiquidoConta,
                                                                                                tbCartoesConcil_valorLiquidoContraPartida, tbCartoesConcil_taxaConta,
                                                                                                tbCartoesConcil_taxaContraPartida, tbCartoesConcil_banco, tbCartoesConcil_agencia, 
                                                                                                tbCartoesConcil_conta, tbCartoesConcil_terminal, tbCartoesConcil_estabelecimento,
                                                                                                tbCartoesConcil_dataVenda, tbCartoesConcil_dataRecebimento, tbCartoesConcil_sistemaOrigem,
                                                                                                tbCartoesConcil_dataDePrevisaoDoVencimento, tbCartoesConcil_notaFiscal) 
                                                                                        VALUES (@tbCartoesConcil_clienteId, @tbCartoesConcil_filialId, @tbCartoesConcil_filialCodigo,
                                                                                                @tbCartoesConcil_key, @tbCartoesConcil_lancamentoId, @tbCartoesConcil_statusConciliacao,
                                                                                                @tbCartoesConcil_adquirente, @tbCartoesConcil_cnpj, @tbCartoesConcil_bandeira,
                                                                                                @tbCartoesConcil_produto, @tbCartoesConcil_numeroDaParcela, @tbCartoesConcil_quantidadeDeParcelas,
                                                                                                @tbCartoesConcil_nsu, @tbCartoesConcil_autorizacao, @tbCartoesConcil_valorBrutoConta,
                                                                                                @tbCartoesConcil_valorBrutoContraPartida, @tbCartoesConcil_valorLiquidoConta, 
                                                                                                @tbCartoesConcil_valorLiquidoContraPartida, @tbCartoesConcil_taxaConta,
                                                                                                @tbCartoesConcil_taxaContraPartida, @tbCartoesConcil_banco, @tbCartoesConcil_agencia,
                                                                                                @tbCartoesConcil_conta, @tbCartoesConcil_terminal, @tbCartoesConcil_estabelecimento,
                                                                                                @tbCartoesConcil_dataVenda, @tbCartoesConcil_dataRecebimento, @tbCartoesConcil_sistemaOrigem,
                                                                                                @tbCartoesConcil_dataDePrevisaoDoVencimento, @tbCartoesConcil_notaFiscal);";

                                // Every field below follows one rule: an empty string becomes SQL
                                // NULL, and any other text is passed as it is and converted to the
                                // parameter's type when the command runs. A value that does not
                                // convert, or a null field on which Equals throws, aborts the step
                                // and rolls everything back.
                                if (lancamentoConcil.clienteId.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_clienteId", SqlDbType.BigInt)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_clienteId", SqlDbType.BigInt)).Value = lancamentoConcil.clienteId;

                                if (lancamentoConcil.filialId.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_filialId", SqlDbType.BigInt)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_filialId", SqlDbType.BigInt)).Value = lancamentoConcil.filialId;

                                if (lancamentoConcil.filialCodigo.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_filialCodigo", SqlDbType.VarChar, 100)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_filialCodigo", SqlDbType.VarChar, 100)).Value = lancamentoConcil.filialCodigo;

                                if (lancamentoConcil.key.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_key", SqlDbType.VarChar, 50)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_key", SqlDbType.VarChar, 50)).Value = lancamentoConcil.key;

                                if (lancamentoConcil.lancamentoId.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_lancamentoId", SqlDbType.BigInt)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_lancamentoId", SqlDbType.BigInt)).Value = lancamentoConcil.lancamentoId;

                                if (lancamentoConcil.statusConciliacao.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_statusConciliacao", SqlDbType.VarChar, 50)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_statusConciliacao", SqlDbType.VarChar, 50)).Value = lancamentoConcil.statusConciliacao;

                                if (lancamentoConcil.adquirente.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_adquirente", SqlDbType.VarChar, 50)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_adquirente", SqlDbType.VarChar, 50)).Value = lancamentoConcil.adquirente;

                                if (lancamentoConcil.cnpj.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_cnpj", SqlDbType.VarChar, 20)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_cnpj", SqlDbType.VarChar, 20)).Value = lancamentoConcil.cnpj;

                                if (lancamentoConcil.bandeira.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_bandeira", SqlDbType.VarChar, 50)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_bandeira", SqlDbType.VarChar, 50)).Value = lancamentoConcil.bandeira;

                                if (lancamentoConcil.produto.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_produto", SqlDbType.VarChar, 50)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_produto", SqlDbType.VarChar, 50)).Value = lancamentoConcil.produto;

                                if (lancamentoConcil.numeroDaParcela.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_numeroDaParcela", SqlDbType.Int)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_numeroDaParcela", SqlDbType.Int)).Value = lancamentoConcil.numeroDaParcela;

                                if (lancamentoConcil.quantidadeDeParcelas.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_quantidadeDeParcelas", SqlDbType.Int)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_quantidadeDeParcelas", SqlDbType.Int)).Value = lancamentoConcil.quantidadeDeParcelas;

                                if (lancamentoConcil.nsu.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_nsu", SqlDbType.VarChar, 20)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_nsu", SqlDbType.VarChar, 20)).Value = lancamentoConcil.nsu;

                                if (lancamentoConcil.autorizacao.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_autorizacao", SqlDbType.VarChar, 20)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_autorizacao", SqlDbType.VarChar, 20)).Value = lancamentoConcil.autorizacao;

                                // The '.' in money text becomes ',' before conversion, so
                                // '1234.56' becomes '1234,56', and the conversion must read a
                                // comma as the decimal mark. The same holds for the three money
                                // fields after this one and for the two rate fields.
                                if (lancamentoConcil.valorBrutoConta.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorBrutoConta", SqlDbType.Money)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorBrutoConta", SqlDbType.Money)).Value = lancamentoConcil.valorBrutoConta.Replace(".", ",");

                                if (lancamentoConcil.valorBrutoContraPartida.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorBrutoContraPartida", SqlDbType.Money)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorBrutoContraPartida", SqlDbType.Money)).Value = lancamentoConcil.valorBrutoContraPartida.Replace(".", ",");

                                if (lancamentoConcil.valorLiquidoConta.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorLiquidoConta", SqlDbType.Money)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorLiquidoConta", SqlDbType.Money)).Value = lancamentoConcil.valorLiquidoConta.Replace(".", ",");

                                if (lancamentoConcil.valorLiquidoContraPartida.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorLiquidoContraPartida", SqlDbType.Money)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorLiquidoContraPartida", SqlDbType.Money)).Value = lancamentoConcil.valorLiquidoContraPartida.Replace(".", ",");

                                // The rates get the same dot-to-comma change but go to float
                                // columns.
                                if (lancamentoConcil.taxaConta.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_taxaConta", SqlDbType.Float)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_taxaConta", SqlDbType.Float)).Value = lancamentoConcil.taxaConta.Replace(".", ",");

                                if (lancamentoConcil.taxaContraPartida.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_taxaContraPartida", SqlDbType.Float)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_taxaContraPartida", SqlDbType.Float)).Value = lancamentoConcil.taxaContraPartida.Replace(".", ",");

                                if (lancamentoConcil.banco.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_banco", SqlDbType.VarChar, 50)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_banco", SqlDbType.VarChar, 50)).Value = lancamentoConcil.banco;

                                if (lancamentoConcil.agencia.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_agencia", SqlDbType.VarChar, 10)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_agencia", SqlDbType.VarChar, 10)).Value = lancamentoConcil.agencia;

                                if (lancamentoConcil.conta.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_conta", SqlDbType.VarChar, 10)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_conta", SqlDbType.VarChar, 10)).Value = lancamentoConcil.conta;

                                if (lancamentoConcil.terminal.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_terminal", SqlDbType.VarChar, 20)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_terminal", SqlDbType.VarChar, 20)).Value = lancamentoConcil.terminal;

                                if (lancamentoConcil.estabelecimento.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_estabelecimento", SqlDbType.VarChar, 20)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_estabelecimento", SqlDbType.VarChar, 20)).Value = lancamentoConcil.estabelecimento;

                                // Date fields are passed as text and converted to date when the
                                // command executes.
                                if (lancamentoConcil.dataVenda.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_dataVenda", SqlDbType.Date)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_dataVenda", SqlDbType.Date)).Value = lancamentoConcil.dataVenda;

                                if (lancamentoConcil.dataRecebimento.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_dataRecebimento", SqlDbType.Date)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_dataRecebimento", SqlDbType.Date)).Value = lancamentoConcil.dataRecebimento;

                                if (lancamentoConcil.sistemaOrigem.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_sistemaOrigem", SqlDbType.VarChar, 100)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_sistemaOrigem", SqlDbType.VarChar, 100)).Value = lancamentoConcil.sistemaOrigem;

                                if (lancamentoConcil.dataDePrevisaoDoVencimento.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_dataDePrevisaoDoVencimento", SqlDbType.Date)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_dataDePrevisaoDoVencimento", SqlDbType.Date)).Value = lancamentoConcil.dataDePrevisaoDoVencimento;

                                if (lancamentoConcil.notaFiscal.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_notaFiscal", SqlDbType.VarChar, 15)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_notaFiscal", SqlDbType.VarChar, 15)).Value = lancamentoConcil.notaFiscal;

                                cmd.ExecuteNonQuery();
                            }

                        }
                    }

                    // After all entries are stored, integracoes.spConciliacaoConcil runs with no
                    // parameters inside the same transaction, so its effects commit or roll back
                    // together with the upserts.
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = dbConn;
                        cmd.Transaction = dbTran;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = @"integracoes.spConciliacaoConcil";
                        cmd.ExecuteNonQuery();
                    }

                    dbTran.Commit();
                }
                catch
                {
                    // Any failure during storage or in the procedure rolls everything back and
                    // replaces the exception with a fixed message, so the original error text is
                    // lost.
                    result = false;
                    dbTran.Rollback();
                    stMensagem = @"Não foi possível gravar e conciliar os dados retornados pela Concil no banco de dados. Tente novamente ou entre em contato com o suporte técnico!";
                }
                if (dbConn.State == ConnectionState.Open) { dbConn.Close(); }
            }

            return result;
        }

        /// <summary>
        /// Pulls receipt pages for the whole Inicio..Fim range in one paged query, then requests by
        /// key each stored entry that is past its expected due date and still has no receipt date.
        /// All pages then update matching Integracoes.tbCartoesConcil rows, and after each page a
        /// batch creates deposit records and marks the linked card installments as received, all in
        /// one transaction. Unlike ConfirmacaoConciliacaoConcil, this method puts no limit on the
        /// range.
        /// </summary>
        public bool ExecutaBaixa(String Banco, DateTime Inicio, DateTime Fim)
        {
            bool result = true;
            stMensagem = String.Empty;

            // As in the other methods that pull data, only the first setup row is read.
            DataTable dtSetup = fnBanco.execute("select top 1 * from integracoes.tbSetupConcil", Banco);
            if (dtSetup.Rows.Count.Equals(0))
            {
                stMensagem = "Não existe configuração de setup para a concil!";
                return false;
            }

            // Unlike in ConfirmacaoConciliacaoConcil, the first request covers the full range from
            // Inicio to Fim.
            string url = $"https://api.concildesenvolvedores.com.br/concilcard/v1/retornos/recebimentos?clienteId={dtSetup.Rows[0]["tbSetupConcil_ClienteId"].ToString()}&dataInicial={Inicio.ToShortDateString().Replace("/", "%2F")}&dataFinal={Fim.ToShortDateString().Replace("/", "%2F")}&offset=1&limit=100";
            
            List<RetornoLancamentosConcil> folhas = new List<RetornoLancamentosConcil>();
            bool processar = true;
            // The first request is built before the loop. Later pages replace it when a reply
            // carries a next link with a positive limit.
            HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(url);
            httpReq.Method = "GET";
            httpReq.ContentType = "application/json";
            httpReq.Headers.Add("App-Token", dtSetup.Rows[0]["tbSetupConcil_Token"].ToString());
            while (processar)
            {
                HttpWebResponse httpRes = null;
                try
                {
                    httpRes = (HttpWebResponse)httpReq.GetResponse();
                }
                catch (WebException ex)
                {
                    // A request that got no reply ends the method, because there is no body to
                    // compare.
                    if (ex.Response == null) { stMensagem = ex.Message; return false; }
                    var sr = new StreamReader((ex.Response as HttpWebResponse).GetResponseStream());
                    stMensagem = sr.ReadToEnd();
                    // An exact no-data reply returns true at once, which skips the per-key lookups
                    // and the whole database step.
                    if (stMensagem.Equals("{\n   \"message\" : \"No data has been found\"\n}"))
                        return true;

                    return false;
                }
                catch (Exception ex)
                {
                    stMensagem = ex.Message;
                    return false;
                }

                string stringRetorno = string.Empty;
                try
                {
                    var streamReader = new StreamReader(httpRes.GetResponseStream());
                    stringRetorno = JsonConvert.DeserializeObject(streamReader.ReadToEnd()).ToString();
                }
                catch (Exception ex)
                {
                    stMensagem = ex.Message;
                    return false;
                }

                // The same status-name check as in ConfirmacaoConciliacaoConcil: only 200 counts
                // as success.
                if (!httpRes.StatusCode.ToString().Equals("OK"))
                {
                    stMensagem = "Não foi possível receber os dados da CONCIL. " + httpRes.StatusCode.ToString();
                    return false;
                }

                RetornoLancamentosConcil retornoLancamentosConcil = JsonConvert.DeserializeObject<RetornoLancamentosConcil>(stringRetorno);

                folhas.Add(retornoLancamentosConcil);

                if (retornoLancamentosConcil.proximo == null)
                    processar = false;
                else
                {
                    // The next-page offset and limit are cut from proximo as in
                    // ConfirmacaoConciliacaoConcil. Here a positive limit also rebuilds the
                    // request object, because the old one has already been sent.
                    string offset = retornoLancamentosConcil.proximo.Substring(retornoLancamentosConcil.proximo.IndexOf("offset=") + 7, retornoLancamentosConcil.proximo.IndexOf("&limit=") - retornoLancamentosConcil.proximo.IndexOf("offset=") - 7);
                    string limit = retornoLancamentosConcil.proximo.Substring(retornoLancamentosConcil.proximo.IndexOf("&limit=") + 7, retornoLancamentosConcil.proximo.Length - (retornoLancamentosConcil.proximo.IndexOf("&limit=") + 7));
                    if (Convert.ToInt32(limit) > 0)
                    {
                        url = $"https://api.concildesenvolvedores.com.br/concilcard/v1/retornos/recebimentos?clienteId={dtSetup.Rows[0]["tbSetupConcil_ClienteId"].ToString()}&dataInicial={Inicio.ToShortDateString().Replace("/", "%2F")}&dataFinal={Fim.ToShortDateString().Replace("/", "%2F")}&offset={offset}&limit={limit}";
                        httpReq = (HttpWebRequest)HttpWebRequest.Create(url);
                        httpReq.Method = "GET";
                        httpReq.ContentType = "application/json";
                        httpReq.Headers.Add("App-Token", dtSetup.Rows[0]["tbSetupConcil_Token"].ToString());
                    }
                }
            }

            // Selects the keys of stored entries whose expected due date is before the current
            // time and whose receipt date is still empty. Each key is requested on its own below,
            // and the replies join the pages so the same update applies to them.
            DataTable dtAux = fnBanco.execute(@"select tbCartoesConcil_key from integracoes.tbCartoesConcil where tbCartoesConcil_dataDePrevisaoDoVencimento < getdate()
                                                        and tbCartoesConcil_dataRecebimento is null and tbCartoesConcil_key is not null", Banco);
            // An error reply that has a body skips only this key. An error without a reply, any
            // other exception or a non-OK status still ends the method with false.
            foreach (DataRow row in dtAux.Rows)
            {
                url = $"https://api.concildesenvolvedores.com.br/concilcard/v1/retornos/recebimentos?clienteId={dtSetup.Rows[0]["tbSetupConcil_ClienteId"].ToString()}&key={row["tbCartoesConcil_key"].ToString()}";
                httpReq = (HttpWebRequest)HttpWebRequest.Create(url);
                httpReq.Method = "GET";
                httpReq.ContentType = "application/json";
                httpReq.Headers.Add("App-Token", dtSetup.Rows[0]["tbSetupConcil_Token"].ToString());
                HttpWebResponse httpRes = null;
                try
                {
                    httpRes = (HttpWebResponse)httpReq.GetResponse();
                }
                catch (WebException ex)
                {
                    if (ex.Response == null) { stMensagem = ex.Message; return false; }
                    var sr = new StreamReader((ex.Response as HttpWebResponse).GetResponseStream());
                    string stMens = sr.ReadToEnd();                    
                    continue;
                }
                catch (Exception ex)
                {
                    stMensagem = ex.Message;
                    return false;
                }

                var streamReader = new StreamReader(httpRes.GetResponseStream());
                // This parse is outside any try, so an unparseable or empty reply propagates as an
                // exception instead of returning false.
                string retornoaux = JsonConvert.DeserializeObject(streamReader.ReadToEnd()).ToString();
                if (!httpRes.StatusCode.ToString().Equals("OK"))
                {
                    stMensagem = "Não foi possível receber os dados da CONCIL. " + httpRes.StatusCode.ToString();
                    return false;
                }

                // Each per-key reply becomes one more page for the update step.
                RetornoLancamentosConcil retornoLancamentosConcil = JsonConvert.DeserializeObject<RetornoLancamentosConcil>(retornoaux);

                folhas.Add(retornoLancamentosConcil);

                if (retornoLancamentosConcil.proximo == null)
                    processar = false;
                else
                {
                    string offset = retornoLancamentosConcil.proximo.Substring(retornoLancamentosConcil.proximo.IndexOf("offset=") + 7, retornoLancamentosConcil.proximo.IndexOf("&limit=") - retornoLancamentosConcil.proximo.IndexOf("offset=") - 7);
                    string limit = retornoLancamentosConcil.proximo.Substring(retornoLancamentosConcil.proximo.IndexOf("&limit=") + 7, retornoLancamentosConcil.proximo.Length - (retornoLancamentosConcil.proximo.IndexOf("&limit=") + 7));
                    if (Convert.ToInt32(limit) > 0)
                    {
                        url = $"https://api.concildesenvolvedores.com.br/concilcard/v1/retornos/recebimentos?clienteId={dtSetup.Rows[0]["tbSetupConcil_ClienteId"].ToString()}&dataInicial={Inicio.ToShortDateString().Replace("/", "%2F")}&dataFinal={Fim.ToShortDateString().Replace("/", "%2F")}&offset={offset}&limit={limit}";
                    }
                }
            }

            // Storage starts only after every request has succeeded. One transaction covers the
            // updates and every deposit batch.
            using (SqlConnection dbConn = new SqlConnection(Conexao.ConnectionString(Banco)))
            {
                dbConn.Open();
                SqlTransaction dbTran = dbConn.BeginTransaction();
                try
                {
                    foreach (var folha in folhas)
                    {
                        

                        foreach (LancamentosConcil lancamentoConcil in folha.retornos)
                        {
                            //Salvar Within DB
                            using (SqlCommand cmd = new SqlCommand())
                            {
                                cmd.Connection = dbConn;
                                cmd.Transaction = dbTran;
                                cmd.CommandType = CommandType.Text;
                                // Only rows whose key already exists are updated, and nothing is
                                // inserted: status, values, bank data and receipt date are
                                // overwritten. An entry with an empty key gets a NULL parameter,
                                // which no row equals, so it changes nothing.
                                cmd.CommandText = @"if exists (select tbCartoesConcil_id from integracoes.tbCartoesConcil WHERE tbCartoesConcil_key = @tbCartoesConcil_key)
	                                                        UPDATE Integracoes.tbCartoesConcil SET tbCartoesConcil_statusConciliacao = @tbCartoesConcil_statusConciliacao,
                                                                                                   tbCartoesConcil_valorBrutoConta = @tbCartoesConcil_valorBrutoConta,
                                                                                                   tbCartoesConcil_valorBrutoContraPartida = @tbCartoesConcil_valorBrutoContraPartida,
                                                                                                   tbCartoesConcil_valorLiquidoConta = @tbCartoesConcil_valorLiquidoConta, 
                                                                                                   tbCartoesConcil_valorLiquidoContraPartida = @tbCartoesConcil_valorLiquidoContraPartida,
                                                                                                   tbCartoesConcil_banco = @tbCartoesConcil_banco, 
                                                                                                   tbCartoesConcil_agencia = @tbCartoesConcil_agencia,
                                                                                                   tbCartoesConcil_conta = @tbCartoesConcil_conta,
                                                                                                   tbCartoesConcil_dataRecebimento = @tbCartoesConcil_dataRecebimento
                                                                          WHERE tbCartoesConcil_key = @tbCartoesConcil_key";

                                // Each field below maps an empty string to SQL NULL and passes any
                                // other text as it is. A null field makes Equals throw and rolls
                                // the whole step back.
                                if (lancamentoConcil.clienteId.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_clienteId", SqlDbType.BigInt)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_clienteId", SqlDbType.BigInt)).Value = lancamentoConcil.clienteId;

                                if (lancamentoConcil.filialId.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_filialId", SqlDbType.BigInt)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_filialId", SqlDbType.BigInt)).Value = lancamentoConcil.filialId;

                                if (lancamentoConcil.filialCodigo.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_filialCodigo", SqlDbType.VarChar, 100)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_filialCodigo", SqlDbType.VarChar, 100)).Value = lancamentoConcil.filialCodigo;

                                if (lancamentoConcil.key.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_key", SqlDbType.VarChar, 50)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_key", SqlDbType.VarChar, 50)).Value = lancamentoConcil.key;

                                if (lancamentoConcil.lancamentoId.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_lancamentoId", SqlDbType.BigInt)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_lancamentoId", SqlDbType.BigInt)).Value = lancamentoConcil.lancamentoId;

                                if (lancamentoConcil.statusConciliacao.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_statusConciliacao", SqlDbType.VarChar, 50)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_statusConciliacao", SqlDbType.VarChar, 50)).Value = lancamentoConcil.statusConciliacao;

                                if (lancamentoConcil.adquirente.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_adquirente", SqlDbType.VarChar, 50)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_adquirente", SqlDbType.VarChar, 50)).Value = lancamentoConcil.adquirente;

                                if (lancamentoConcil.cnpj.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_cnpj", SqlDbType.VarChar, 20)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_cnpj", SqlDbType.VarChar, 20)).Value = lancamentoConcil.cnpj;

                                if (lancamentoConcil.bandeira.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_bandeira", SqlDbType.VarChar, 50)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_bandeira", SqlDbType.VarChar, 50)).Value = lancamentoConcil.bandeira;

                                if (lancamentoConcil.produto.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_produto", SqlDbType.VarChar, 50)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_produto", SqlDbType.VarChar, 50)).Value = lancamentoConcil.produto;

                                if (lancamentoConcil.numeroDaParcela.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_numeroDaParcela", SqlDbType.Int)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_numeroDaParcela", SqlDbType.Int)).Value = lancamentoConcil.numeroDaParcela;

                                if (lancamentoConcil.quantidadeDeParcelas.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_quantidadeDeParcelas", SqlDbType.Int)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_quantidadeDeParcelas", SqlDbType.Int)).Value = lancamentoConcil.quantidadeDeParcelas;

                                if (lancamentoConcil.nsu.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_nsu", SqlDbType.VarChar, 20)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_nsu", SqlDbType.VarChar, 20)).Value = lancamentoConcil.nsu;

                                if (lancamentoConcil.autorizacao.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_autorizacao", SqlDbType.VarChar, 20)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_autorizacao", SqlDbType.VarChar, 20)).Value = lancamentoConcil.autorizacao;

                                // Money values get the same dot-to-comma change as in
                                // ConfirmacaoConciliacaoConcil, so '99.90' becomes '99,90'.
                                if (lancamentoConcil.valorBrutoConta.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorBrutoConta", SqlDbType.Money)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorBrutoConta", SqlDbType.Money)).Value = lancamentoConcil.valorBrutoConta.Replace(".", ",");

                                if (lancamentoConcil.valorBrutoContraPartida.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorBrutoContraPartida", SqlDbType.Money)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorBrutoContraPartida", SqlDbType.Money)).Value = lancamentoConcil.valorBrutoContraPartida.Replace(".", ",");

                                if (lancamentoConcil.valorLiquidoConta.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorLiquidoConta", SqlDbType.Money)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorLiquidoConta", SqlDbType.Money)).Value = lancamentoConcil.valorLiquidoConta.Replace(".", ",");

                                if (lancamentoConcil.valorLiquidoContraPartida.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorLiquidoContraPartida", SqlDbType.Money)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_valorLiquidoContraPartida", SqlDbType.Money)).Value = lancamentoConcil.valorLiquidoContraPartida.Replace(".", ",");

                                if (lancamentoConcil.taxaConta.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_taxaConta", SqlDbType.Float)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_taxaConta", SqlDbType.Float)).Value = lancamentoConcil.taxaConta.Replace(".", ",");

                                if (lancamentoConcil.taxaContraPartida.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_taxaContraPartida", SqlDbType.Float)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_taxaContraPartida", SqlDbType.Float)).Value = lancamentoConcil.taxaContraPartida.Replace(".", ",");

                                if (lancamentoConcil.banco.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_banco", SqlDbType.VarChar, 50)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_banco", SqlDbType.VarChar, 50)).Value = lancamentoConcil.banco;

                                if (lancamentoConcil.agencia.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_agencia", SqlDbType.VarChar, 10)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_agencia", SqlDbType.VarChar, 10)).Value = lancamentoConcil.agencia;

                                if (lancamentoConcil.conta.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_conta", SqlDbType.VarChar, 10)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_conta", SqlDbType.VarChar, 10)).Value = lancamentoConcil.conta;

                                if (lancamentoConcil.terminal.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_terminal", SqlDbType.VarChar, 20)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_terminal", SqlDbType.VarChar, 20)).Value = lancamentoConcil.terminal;

                                if (lancamentoConcil.estabelecimento.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_estabelecimento", SqlDbType.VarChar, 20)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_estabelecimento", SqlDbType.VarChar, 20)).Value = lancamentoConcil.estabelecimento;

                                if (lancamentoConcil.dataVenda.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_dataVenda", SqlDbType.Date)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_dataVenda", SqlDbType.Date)).Value = lancamentoConcil.dataVenda;

                                if (lancamentoConcil.dataRecebimento.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_dataRecebimento", SqlDbType.Date)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_dataRecebimento", SqlDbType.Date)).Value = lancamentoConcil.dataRecebimento;

                                if (lancamentoConcil.sistemaOrigem.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_sistemaOrigem", SqlDbType.VarChar, 100)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_sistemaOrigem", SqlDbType.VarChar, 100)).Value = lancamentoConcil.sistemaOrigem;

                                if (lancamentoConcil.dataDePrevisaoDoVencimento.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_dataDePrevisaoDoVencimento", SqlDbType.Date)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_dataDePrevisaoDoVencimento", SqlDbType.Date)).Value = lancamentoConcil.dataDePrevisaoDoVencimento;

                                if (lancamentoConcil.notaFiscal.Equals(string.Empty))
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_notaFiscal", SqlDbType.VarChar, 15)).Value = DBNull.Value;
                                else
                                    cmd.Parameters.Add(new SqlParameter("@tbCartoesConcil_notaFiscal", SqlDbType.VarChar, 15)).Value = lancamentoConcil.notaFiscal;

                                cmd.ExecuteNonQuery();
                            }

                        }

                        // This block sits inside the page loop, so it runs once after each page's
                        // updates, all in the same transaction. Cursor C takes only rows whose
                        // tbFINDepositos_id is null, and the update in cursor D touches only
                        // credit rows whose tbFINDepositos_id is null before setting it. The bank
                        // account is matched on account and agency with '.' and '-' removed, so
                        // '1234-5' matches '12345'; when nothing matches, an active account is
                        // created with an empty description and zero balance.
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = dbConn;
                            cmd.Transaction = dbTran;
                            cmd.CommandType = CommandType.Text;
                            // Cursor C groups received rows within the date range by agency,
                            // account, bank and receipt date and sums valorLiquidoContraPartida,
                            // so one deposit of type 'Baixa' is inserted per group. IDENT_CURRENT
                            // returns the last identity generated for tbFINDepositos in any
                            // session. Cursor D then walks every stored row with the same date,
                            // account, agency and bank, and takes the movement id from the key
                            // between its first and second '-', so '123-456-2' gives 456. The
                            // credit row for that movement and installment gets the receipt date
                            // and the deposit id.
                            cmd.CommandText = @"declare @Agencia varchar(10),
		                                            @Conta varchar(10),
                                                    @Banco varchar(50),
                                                    @valor money,
                                                    @data date        
                                            declare @idBanco bigint, @idDeposito bigint        

                                            declare @valorParcela money, @parcela int, @idMovimento bigint

                                            declare C cursor for
	                                            select tbCartoesConcil_agencia, tbCartoesConcil_conta, tbCartoesConcil_banco, sum(tbCartoesConcil_valorLiquidoContraPartida), tbCartoesConcil_dataRecebimento
                                                from integracoes.tbCartoesConcil 
                                                join tbCaixaCCredito on tbcaixaccredito.tbCaixaCCredito_id = tbCartoesConcil.tbCaixaCCredito_id
                                                where tbCartoesConcil_key is not null and tbCartoesConcil_dataRecebimento between @DataInicial and @DataFinal
                                                and tbFINDepositos_id is null
                                                group by tbCartoesConcil_agencia, tbCartoesConcil_conta, tbCartoesConcil_banco, tbCartoesConcil_dataRecebimento    
                                            open C
                                            fetch next from C into @Agencia, @Conta, @Banco, @valor, @data
                                            while (@@Fetch_Status = 0)
                                            Begin
	                                            select @idBanco = null, @idDeposito = null
    
                                                if not exists (select tbFINBancos_id from tbFINBancos where replace(replace(tbFINBancos_conta, '.', ''), '-', '') = replace(replace(@Conta, '.', ''), '-', '') 
    													                                            and replace(replace(tbFINBancos_agencia, '.', ''), '-', '') = replace(replace(@Agencia, '.', ''), '-', ''))
    	                                            insert into tbFINBancos (tbFINBancos_descricao, tbFINBancos_conta, tbFINBancos_banco, tbFINBancos_Ativo, tbFINBancos_agencia, tbFINBancos_Saldo)
    	                                            values ('', @Conta, @Banco, 1, @Agencia, 0)
	
                                                select @idBanco = tbFINBancos_id from tbFINBancos where replace(replace(tbFINBancos_conta, '.', ''), '-', '') = replace(replace(@Conta, '.', ''), '-', '') 
    													                                            and replace(replace(tbFINBancos_agencia, '.', ''), '-', '') = replace(replace(@Agencia, '.', ''), '-', '') 
        
	                                            insert into  tbFINDepositos (tbFINDepositos_DTLancamento, tbFINDepositos_DTExecucao,tbFINDepositos_Tipo,tbFINDepositos_ValorDepositado,
    							                                             tbFINBancos_id,tbFINDepositos_Historico)
	                                            values (getdate(), @data, 'Baixa', @valor, @idBanco, 'Recebimento parcela (origem: Concil)')

                                                select @idDeposito = IDENT_CURRENT('tbFINDepositos')
	
                                                select @valorParcela = null, @parcela = null, @idMovimento = null    
                                                declare D cursor for
                                                    select tbCartoesConcil_valorLiquidoContraPartida, tbCartoesConcil_numeroDaParcela,
                                                    substring(tbCartoesConcil_key, charindex('-', tbCartoesConcil_key, 0) + 1, charindex('-', tbCartoesConcil_key, charindex('-', tbCartoesConcil_key, 0) + 1) - charindex('-', tbCartoesConcil_key, 0) - 1)
                                                    from integracoes.tbCartoesConcil where tbCartoesConcil_key is not null and tbCartoesConcil_dataRecebimento = @data
                                                    and tbCartoesConcil_conta = @Conta and tbCartoesConcil_agencia = @Agencia and tbCartoesConcil_banco = @Banco
	                                            open D
                                                fetch next from D into @valorParcela, @parcela, @idMovimento
                                                While (@@Fetch_Status = 0)
                                                Begin    
    	                                            update tbcaixaccredito set tbCaixaCCredito_recebido = @data, tbFINDepositos_id = @idDeposito
                                                    where tbCaixaMovimento_id = @idMovimento and tbCaixaCCredito_parcela = @parcela and tbFINDepositos_id is null
                                                    fetch next from D into @valorParcela, @parcela, @idMovimento
	                                            End
                                                Close D
                                                Deallocate D
    
	                                            fetch next from C into @Agencia, @Conta, @Banco, @valor, @data
                                            End
                                            Close C
                                            Deallocate C";
                            // The dates are passed as short date text and converted to date when
                            // the batch runs; between includes both Inicio and Fim.
                            cmd.Parameters.Add(new SqlParameter("@DataInicial", SqlDbType.Date)).Value = Inicio.ToShortDateString();
                            cmd.Parameters.Add(new SqlParameter("@DataFinal", SqlDbType.Date)).Value = Fim.ToShortDateString();
                            cmd.ExecuteNonQuery();

                        }

                    }

                    
                    dbTran.Commit();
                }
                catch
                {
                    // The same fixed-message rollback as in ConfirmacaoConciliacaoConcil; the
                    // exception text is not kept.
                    result = false;
                    dbTran.Rollback();
                    stMensagem = @"Não foi possível gravar a baixa dos dados retornados pela Concil no banco de dados. Tente novamente ou entre em contato com o suporte técnico!";
                }
                if (dbConn.State == ConnectionState.Open) { dbConn.Close(); }
            }

            return result;
        }

        /// <summary>
        /// Asks the API to delete the client's data for Inicio..Fim with a POST and returns true
        /// once a success status comes back. For error replies and for exceptions with no reply,
        /// false is returned and stMensagem is left empty; only other exceptions put their message
        /// there.
        /// </summary>
        public bool ExcluirPeriodo(String Banco, DateTime Inicio, DateTime Fim)
        {
            stMensagem = String.Empty;
            DataTable dtSetup = fnBanco.execute("select top 1 * from integracoes.tbSetupConcil", Banco);
            if (dtSetup.Rows.Count.Equals(0))
            {
                stMensagem = "Não existe configuração de setup para a concil!";
                return false;
            }

            // Both ends of the range go into the query string, with each '/' written as %2F.
            string url = $"https://api.concildesenvolvedores.com.br/concilcard/v1/excluir/periodo?clienteId={dtSetup.Rows[0]["tbSetupConcil_ClienteId"].ToString()}&dataInicial={Inicio.ToShortDateString().Replace("/", "%2F")}&dataFinal={Fim.ToShortDateString().Replace("/", "%2F")}";

            HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(url);
            // The POST carries no body; as in every other call, the setup token goes in the
            // App-Token header.
            httpReq.Method = "POST";
            httpReq.ContentType = "application/json";
            httpReq.Headers.Add("App-Token", dtSetup.Rows[0]["tbSetupConcil_Token"].ToString());
            try
            {
                HttpWebResponse httpRes = (HttpWebResponse)httpReq.GetResponse();
            }
            catch (WebException ex)
            {
                if (ex.Response == null) return false;
                var sr = new StreamReader((ex.Response as HttpWebResponse).GetResponseStream());
                string stMens = sr.ReadToEnd();
                return false;
            }
            catch (Exception ex)
            {
                stMensagem = ex.Message;
                return false;
            }

            return true;
        }
    }
}
