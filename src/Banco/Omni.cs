/*
 * Records the payment, fiscal-note emission, cancellation and pickup of an online sales order in a
 * per-customer store database. Each public instance method resolves the database name from a
 * customer code through RetornaStBanco. It then finds the order by the protocol number stored in
 * tbPedidoVendaExpedicao and updates that order. These methods report results in an
 * IntegracaoBrisaniaResponse, filling mensagem and sucesso instead of throwing, because each wraps
 * its work in a catch-all. The two static helpers change expedition timestamps for a known note or
 * order, on their own connection and transaction, and let exceptions reach the caller.
 */
using Functions.Code;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using wsCaixa.OmniDto;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Has no fields; every method opens and closes its own connections, so one instance can serve
    /// any number of calls.
    /// </summary>
    public class Omni
    {
        /// <summary>
        /// Picks a note type, stamps the payment rows and runs the receipt stored procedure. Inside
        /// one transaction it then sets the payment date and inserts a sales record carrying
        /// NumeroOrdemSiebel. After the commit it sends the payment status and triggers
        /// activations. Any failure before the commit rolls back and returns sucesso false. A
        /// failure after the commit only replaces mensagem and leaves sucesso true, because the
        /// written data can no longer be undone.
        /// </summary>
        public IntegracaoBrisaniaResponse PreparaRecebimentoVenda(long protocoloAtendimentoId, string custCode, string NumeroOrdemSiebel, DataTable dtItensRecebimento)
        {
            IntegracaoBrisaniaResponse response = new IntegracaoBrisaniaResponse();
            // Must start empty: the check after the stored procedure treats any non-empty mensagem
            // as a procedure error and rolls back.
            response.mensagem = "";
            response.sucesso = true;
            try
            {
                // Throws "PDV não Localizado" for an unknown or inactive customer code; the
                // outermost catch turns that into a failed response.
                var stBanco = RetornaStBanco(custCode);

                using (SqlConnection cn = new SqlConnection(Conexao.ConnectionString(stBanco)))
                {
                    cn.Open();
                    SqlTransaction transaction = cn.BeginTransaction();
                    try
                    {
                        // Several expedition rows may share the protocol; only the first returned
                        // row is used below.
                        DataTable dtPedidoVenda = fnBanco.execute(string.Format(@"select pv.* from tbPedidoVenda pv
                                    join tbPedidoVendaExpedicao pve on pve.tbPedidoVenda_id = pv.tbPedidoVenda_id
                                    where pve.tbPedidoVendaExpedicao_PedidoWS = {0}", protocoloAtendimentoId), stBanco);

                        if (dtPedidoVenda == null || dtPedidoVenda.Rows.Count == 0)
                        {
                            throw new Exception("Pedido de venda não encontrado.");
                        }

                        long idPedidoVenda = long.Parse(dtPedidoVenda.Rows[0]["tbPedidoVenda_id"].ToString());
                        long idFilial = long.Parse(dtPedidoVenda.Rows[0]["tbFiliais_id"].ToString());

                        // An order that already has a note id counts as already received, so the
                        // method returns success without writing anything and leaves the
                        // transaction uncommitted.
                        if (!string.IsNullOrWhiteSpace(dtPedidoVenda.Rows[0]["tbNotaFiscal_id"].ToString()))
                        {
                            return response;
                        }

                        DataTable dtFilial = fnBanco.execute(string.Format(@"select * from tbFiliais where tbFiliais_id = {0}", idFilial), stBanco);
                        // Only the presence of an active row matters: any row at all makes the
                        // first condition of the type-3 test true.
                        DataTable dtVersoes = fnBanco.execute(string.Format(@"select * from tbVersoes where tbVersoes_Codigo = 'DTS5LJAPVD0009' and tbVersoes_Ativo = 1"), stBanco);
                        DataTable dtSetup = fnBanco.execute(string.Format(@"select * from tbSetup where tbFiliais_id = {0}", idFilial), stBanco);
                        DataTable dtSetupSistema = fnBanco.execute(string.Format(@"select * from tbSetupSistema"), stBanco);
                        DataTable dtCliente = fnBanco.execute(string.Format(@"select * from tbClientes where tbClientes_CPFCNPJ = '{0}'", dtPedidoVenda.Rows[0]["tbClientes_CPFCNPJ"].ToString().Replace("'", "''")), stBanco);

                        // Reads the fiscal-document flag of the stock group of every item in the
                        // order.
                        DataTable dtVerifGrupoDevice = fnBanco.execute(string.Format(@"
                            select g.tbEstoqueGrupo_UsaDocFiscal
                            from tbEstoqueGrupo g
                            join tbEstoqueFicha f on f.tbEstoqueGrupo_id = g.tbEstoqueGrupo_id
                            join tbPedidoVendaItem pvi on pvi.tbEstoqueFicha_id = f.tbEstoqueFicha_id
                            where pvi.tbPedidoVenda_id = {0}", idPedidoVenda), stBanco);

                        bool blGrupoDevice = false;
                        // Stops at the first item whose group has the flag set. A DBNull flag
                        // makes Convert.ToBoolean throw, and that aborts the whole receipt through
                        // the catch below.
                        foreach (DataRow item in dtVerifGrupoDevice.Rows)
                        {
                            if (Convert.ToBoolean(item["tbEstoqueGrupo_UsaDocFiscal"]))
                            {
                                blGrupoDevice = true;
                                break;
                            }
                        }

                        // Starting type: 2 if any item group has the flag, otherwise 0. The checks
                        // below may raise it to 3 and then force it back to 2, in that order, so
                        // the later checks win.
                        int tipoNF = blGrupoDevice ? 2 : 0;

                        // Equals(true) on the boxed column value is false for DBNull, so a missing
                        // setup flag counts as off. The document length is taken from the stored
                        // string, for example "12345678901" has 11 characters and passes.
                        if (dtSetup.Rows[0]["tbSetup_NFCeAtivo"].Equals(true) && dtCliente.Rows[0]["tbClientes_CPFCNPJ"].ToString().Length <= 11)
                        {
                            // Any one of four conditions is enough: an active version row, the
                            // same UF for branch and customer, a customer UF of "CONSUMIDOR", or a
                            // foreign-customer flag.
                            if (dtVersoes.Rows.Count > 0 || dtFilial.Rows[0]["tbFiliais_UF"].ToString() == dtCliente.Rows[0]["tbClientes_uf"].ToString()
                                || dtCliente.Rows[0]["tbClientes_uf"].ToString() == "CONSUMIDOR" || dtCliente.Rows[0]["tbClientes_Estrangeiro"].Equals(true))
                            {
                                tipoNF = 3;
                            }
                        }

                        // Orders older than two hours always get type 2. For example, an order
                        // placed at 10:00 and received at 12:30 ends as 2 even after the type-3
                        // test passed. The date is parsed from its string form with the current
                        // culture.
                        if (DateTime.Parse(dtPedidoVenda.Rows[0]["tbPedidoVenda_DTPedido"].ToString()) < DateTime.Now.AddHours(-2))
                        {
                            tipoNF = 2;
                        }
                        // A set system-wide flag together with a customer document longer than 11
                        // characters also forces type 2, whatever the earlier steps chose.
                        if (dtSetupSistema.Rows[0]["tbSetupSistema_NFVendaJurico"].Equals(true) && dtCliente.Rows[0]["tbClientes_CPFCNPJ"].ToString().Length > 11)
                        {
                            tipoNF = 2;
                        }

                        // Nothing has been written yet at this point, so failing here only rolls
                        // back an empty transaction.
                        if (dtItensRecebimento == null)
                        {
                            throw new Exception("Dados de pagamento não enviado!");
                        }

                        // Every payment row gets the same method id, taken from whichever single
                        // active card method the query returns.
                        DataTable dtFormaPagamento = fnBanco.execute(string.Format(@"select top 1 * from tbCaixaFormas where tbCaixaFormas_Cartao = 1 and tbCaixaFormas_Ativo = 1"), stBanco);
                        if (dtFormaPagamento == null || dtFormaPagamento.Rows.Count == 0)
                        {
                            throw new Exception("Não localizado forma de pagamento no Brisania!");
                        }

                        // Changes the caller's table. Adding "indice" throws if the column already
                        // exists, and the loop needs an existing "idFormaPagamento" column.
                        dtItensRecebimento.Columns.Add(new DataColumn("indice"));
                        for (int i = 0; i < dtItensRecebimento.Rows.Count; i++)
                        {
                            // Numbers rows from zero, so three payment rows get indices 0, 1 and 2
                            // in the JSON sent to the procedure.
                            dtItensRecebimento.Rows[i]["indice"] = i;
                            dtItensRecebimento.AcceptChanges();
                            dtItensRecebimento.Rows[i]["idFormaPagamento"] = dtFormaPagamento.Rows[0]["tbCaixaFormas_id"];
                        }

                        // The table is serialized as a JSON array with one object per row, keyed
                        // by column name, including the added indice column.
                        string stRecebimentoTim = JsonConvert.SerializeObject(dtItensRecebimento);

                        using (SqlCommand sqlCommand = new SqlCommand())
                        {
                            sqlCommand.Connection = cn;
                            sqlCommand.Transaction = transaction;
                            // Long timeout of 220 seconds, because the procedure does the whole
                            // receipt in one call.
                            sqlCommand.CommandTimeout = 220;
                            sqlCommand.CommandType = CommandType.StoredProcedure;
                            sqlCommand.CommandText = "Integracoes.SPRecebimentoLojaVirtual";
                            sqlCommand.Parameters.Add(new SqlParameter("@IdPedido", idPedidoVenda));
                            sqlCommand.Parameters.Add(new SqlParameter("@CPF", dtCliente.Rows[0]["tbClientes_CPFCNPJ"].ToString()));
                            sqlCommand.Parameters.Add(new SqlParameter("@TipoNF", tipoNF));
                            sqlCommand.Parameters.Add(new SqlParameter("@JsonFormasPagamento", stRecebimentoTim));
                            // Both outputs are declared as varchar(200). The procedure reports its
                            // status through @Erro and a text through @Msg.
                            sqlCommand.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 200));
                            sqlCommand.Parameters.Add(new SqlParameter("@Msg", SqlDbType.VarChar, 200));
                            sqlCommand.Parameters["@Erro"].Direction = ParameterDirection.Output;
                            sqlCommand.Parameters["@Msg"].Direction = ParameterDirection.Output;
                            sqlCommand.ExecuteNonQuery();
                            // "00" means success, the same code RetornoErro uses by default. For
                            // any other code, @Msg becomes mensagem. If @Msg is empty, mensagem
                            // stays empty and processing continues.
                            if (!sqlCommand.Parameters["@Erro"].Value.Equals("00"))
                            {
                                response.mensagem = sqlCommand.Parameters["@Msg"].Value.ToString();
                            }
                        }

                        // A procedure error rolls back everything in the transaction and returns
                        // sucesso false with the procedure's own text.
                        if (response.mensagem != string.Empty)
                        {
                            transaction.Rollback();
                            transaction.Dispose();
                            cn.Close();
                            response.sucesso = false;
                            return response;
                        }

                        using (SqlCommand sqlCommand = new SqlCommand())
                        {
                            sqlCommand.Connection = cn;
                            sqlCommand.Transaction = transaction;
                            sqlCommand.CommandType = CommandType.Text;
                            // Stamps the server-side payment date on every expedition row of the
                            // order; CancelaPedidoExpedicao clears this same column.
                            sqlCommand.CommandText = string.Format(@"update tbPedidoVendaExpedicao set tbPedidoVendaExpedicao_DTPagamento=getdate() where tbPedidoVenda_id = @tbPedidoVenda_Id",
                                idPedidoVenda);
                            sqlCommand.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", idPedidoVenda));
                            sqlCommand.ExecuteNonQuery();
                        }

                                    using (SqlCommand sqlCommand = new SqlCommand())
                        {
                            sqlCommand.Connection = cn;
                            sqlCommand.Transaction = transaction;
                            sqlCommand.CommandType = CommandType.Text;
                            // Copies the branch and order date from the order row into the sales
                            // record and uses a fixed JSON marker.
                            // PreparaCancelamentoRecebimentoVenda later finds this record by the
                            // same order id and number to flag it deleted.
                            sqlCommand.CommandText = @"INSERT INTO gctim2.tbVendasSiebel (tbVendasSiebel_IdOrigem, tbVendasSiebel_Tipo, tbFiliais_Id,tbVendasSiebel_JSON,tbVendasSiebel_DataVenda,tbVendasSiebel_NumeroPedidoSiebel)
                                                        SELECT @tbPedidoVenda_id, 'V', tbFiliais_id, 'INTEGRACAO OMNI',tbPedidoVenda_DTPedido, @NumeroSiebel FROM tbPedidoVenda where tbPedidoVenda_id = @tbPedidoVenda_id";
                            sqlCommand.Parameters.Add(new SqlParameter("@NumeroSiebel", NumeroOrdemSiebel));
                            sqlCommand.Parameters.Add(new SqlParameter("@tbPedidoVenda_id", idPedidoVenda));
                            sqlCommand.ExecuteNonQuery();
                        }

                        // From here on the receipt is permanent. The two follow-up steps each
                        // catch their own errors, and if both fail the second message replaces the
                        // first.
                        transaction.Commit();
                        // A missing user row surfaces as an exception at Rows[0] inside the
                        // status-notice try block below.
                        DataTable userIdAdmin = fnBanco.execute(string.Format(@"Select tbusuarios_id from tbusuarios where tbUsuarios_login = 'CXA_LOJAVIRTUAL'"), stBanco);
                        try
                        {
                            var integracaoTim = new IntegracaoApiLordeRia();
                            // Sends the "PAGO" status for the order, attributed to the fixed
                            // system user looked up above.
                            integracaoTim.EnviaStatusPagamento(stBanco, idPedidoVenda, int.Parse(userIdAdmin.Rows[0][0].ToString()), "PAGO");
                        }
                        catch (Exception ex)
                        {
                            response.mensagem = "Erro ao atualizar status pagamento na Tim";
                        }

                        var caixa_ADO = new Caixa_ADO();
                        try
                        {
                            // The branch id is narrowed from long to int through its string form;
                            // a value outside the int range throws and is reported as an
                            // activation error.
                            caixa_ADO.ProcessaAtivacoesOperadora(stBanco, idPedidoVenda, int.Parse(idFilial.ToString()));
                        }
                        catch (Exception ex)
                        {
                            response.mensagem = "Erro ao gerar ativação";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rolls back every write made in this transaction and prefixes the
                        // underlying exception text so the caller sees its cause.
                        transaction.Rollback();
                        response.mensagem = "Não foi possivel efetuar o recebimento no brisania: " + ex.Message;
                        response.sucesso = false;
                    }

                    if (cn.State == ConnectionState.Open)
                    {
                        cn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures that happen outside the inner handler, such as database
                // resolution, opening the connection or a failing rollback.
                response.mensagem = "Exception - Omni.PreparaRecebimentoVenda: " + ex.Message;
                response.sucesso = false;
            }
            return response;
        }

        /// <summary>
        /// Sets the note-emission date on the expedition rows of every order linked to the given
        /// note id. It updates zero rows if none match. Exceptions propagate to the caller, and the
        /// using block discards the uncommitted transaction.
        /// </summary>
        public static void AtualizarPedidoExpedicao(string stBanco, long idNotaFiscal)
        {
            using (SqlConnection cn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                cn.Open();
                using (SqlTransaction transaction = cn.BeginTransaction())
                {
                    using (SqlCommand sqlCommand = new SqlCommand())
                    {
                        sqlCommand.Connection = cn;
                        sqlCommand.Transaction = transaction;
                        sqlCommand.CommandType = CommandType.Text;
                        sqlCommand.CommandText = @"Update tbPedidoVendaExpedicao set tbPedidoVendaExpedicao_DTEmissaoNF=getdate()
                                                    from tbPedidoVendaExpedicao pve
                                                    join tbPedidoVenda pv on pv.tbpedidovenda_id = pve.tbPedidoVenda_id
                                                    where pv.tbNotaFiscal_id = @tbNotaFiscal_Id";
                        sqlCommand.Parameters.Add(new SqlParameter("@tbNotaFiscal_Id", idNotaFiscal));
                        sqlCommand.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
        }
        
        /// <summary>
        /// Clears the payment date set by PreparaRecebimentoVenda for every expedition row of the
        /// order, in its own committed transaction; exceptions propagate to the caller.
        /// </summary>
        public static void CancelaPedidoExpedicao(string stBanco, long idPedidoVenda)
        {
            using (SqlConnection cn = new SqlConnection(Conexao.ConnectionString(stBanco)))
            {
                cn.Open();
                using (SqlTransaction transaction = cn.BeginTransaction())
                {
                    using (SqlCommand sqlCommand = new SqlCommand())
                    {
                        sqlCommand.Connection = cn;
                        sqlCommand.Transaction = transaction;
                        sqlCommand.CommandType = CommandType.Text;
                        sqlCommand.CommandText = @"Update tbPedidoVendaExpedicao set tbPedidoVendaExpedicao_DTPagamento=null
                                                    from tbPedidoVendaExpedicao pve
                                                    where pve.tbPedidoVenda_Id = @tbPedidoVenda_Id";
                        sqlCommand.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", idPedidoVenda));
                        sqlCommand.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Reads the note id stored on the order and asks Fiscal to emit the electronic note as the
        /// fixed system user, with empty strings for two text arguments. Any error, including a
        /// failed emission, returns sucesso false with the exception text.
        /// </summary>
        public IntegracaoBrisaniaResponse PreparaEmissaNotaFiscal(long protocoloAtendimentoId, string custCode)
        {
            IntegracaoBrisaniaResponse response = new IntegracaoBrisaniaResponse();
            response.mensagem = "";
            response.sucesso = true;
            try
            {
                var stBanco = RetornaStBanco(custCode);

                using (SqlConnection cn = new SqlConnection(Conexao.ConnectionString(stBanco)))
                {
                    cn.Open();
                    SqlTransaction transaction = cn.BeginTransaction();

                    DataTable dtPedidoVenda = fnBanco.execute(string.Format(@"select pv.* from tbPedidoVenda pv
                                    join tbPedidoVendaExpedicao pve on pve.tbPedidoVenda_id = pv.tbPedidoVenda_id
                                    where pve.tbPedidoVendaExpedicao_PedidoWS = {0}", protocoloAtendimentoId), stBanco);

                    if (dtPedidoVenda == null || dtPedidoVenda.Rows.Count == 0)
                    {
                        throw new Exception("Pedido de venda não encontrado.");
                    }

                    long idPedidoVenda = long.Parse(dtPedidoVenda.Rows[0]["tbPedidoVenda_id"].ToString());
                    long idFilial = long.Parse(dtPedidoVenda.Rows[0]["tbFiliais_id"].ToString());

                    DataTable userIdAdmin = fnBanco.execute(string.Format(@"Select tbusuarios_id from tbusuarios where tbUsuarios_login = 'CXA_LOJAVIRTUAL'"), stBanco);


                    // The order id comes from this same table, so a row normally exists. If
                    // tbNotaFiscal_id is null, its empty string makes int.Parse throw, and the
                    // catch reports that failure.
                    DataTable dtNotaFiscal = fnBanco.execute(string.Format(@"select tbNotaFiscal_id from tbPedidoVenda where tbPedidoVenda_id = {0}", idPedidoVenda), stBanco);

                    if (dtNotaFiscal.Rows.Count > 0)
                    {
                        var objFiscal = new Fiscal();
                        objFiscal.EmiteNotaEletronica(stBanco, int.Parse(dtNotaFiscal.Rows[0][0].ToString()), int.Parse(idFilial.ToString()), null, string.Empty, string.Empty, userIdAdmin.Rows[0][0].ToString(), 1);
                    }
                    else
                    {
                        // Reported in mensagem only; sucesso stays true on this branch.
                        response.mensagem = "Não foi possivel localizar a NF gerada no Brisania!";
                    }
                }
            }
            catch (Exception ex)
            {
                response.mensagem = "Exception - Omni.PreparaEmissaNotaFiscal: " + ex.Message;
                response.sucesso = false;
            }
            return response;
        }

        /// <summary>
        /// Cancels the receipt through Caixa_ADO with a fixed origin code, then sends the
        /// "CANCELADO" status and flags the matching sales record as deleted. sucesso is set only
        /// at the end, as true when mensagem is still empty.
        /// </summary>
        public IntegracaoBrisaniaResponse PreparaCancelamentoRecebimentoVenda(long protocoloAtendimentoId, string custCode, string NumeroOrdemSiebel)
        {
            IntegracaoBrisaniaResponse response = new IntegracaoBrisaniaResponse();
            response.mensagem = "";
            try
            {
                var stBanco = RetornaStBanco(custCode);

                using (SqlConnection cn = new SqlConnection(Conexao.ConnectionString(stBanco)))
                {
                    cn.Open();
                    SqlTransaction transaction = cn.BeginTransaction();


                    DataTable dtPedidoVenda = fnBanco.execute(string.Format(@"select pv.* from tbPedidoVenda pv
                                    join tbPedidoVendaExpedicao pve on pve.tbPedidoVenda_id = pv.tbPedidoVenda_id
                                    where pve.tbPedidoVendaExpedicao_PedidoWS = {0}", protocoloAtendimentoId), stBanco);

                    if (dtPedidoVenda == null || dtPedidoVenda.Rows.Count == 0)
                    {
                        throw new Exception("Pedido de venda não encontrado.");
                    }

                    // Ids are parsed as int here, so an order or branch id above int.MaxValue
                    // throws and ends in the catch-all response.
                    int idPedidoVenda = int.Parse(dtPedidoVenda.Rows[0]["tbPedidoVenda_id"].ToString());
                    int idFilial = int.Parse(dtPedidoVenda.Rows[0]["tbFiliais_id"].ToString());

                    int userIdAdmin = int.Parse(fnBanco.execute(string.Format(@"Select tbusuarios_id from tbusuarios where tbUsuarios_login = 'CXA_LOJAVIRTUAL'"), stBanco).Rows[0][0].ToString());

                    var caixa_ado = new Caixa_ADO();
                    // Any text returned here is acted on only after the status notice and the
                    // deleted flag have run and been committed.
                    string strMsg = caixa_ado.CancelaRecebimentoVenda(stBanco, idPedidoVenda, userIdAdmin, idFilial, "TIM", null);
                    try
                    {
                        var integracaoTim = new IntegracaoApiLordeRia();
                        integracaoTim.EnviaStatusPagamento(stBanco, idPedidoVenda, userIdAdmin, "CANCELADO");
                        using (SqlCommand sqlCommand = new SqlCommand())
                        {
                            sqlCommand.Connection = cn;
                            sqlCommand.Transaction = transaction;
                            sqlCommand.CommandType = CommandType.Text;
                            sqlCommand.CommandText = @"UPDATE gctim2.tbVendasSiebel
                                                    SET tbVendasSiebel_Deletado = 1
                                                    WHERE tbVendasSiebel_NumeroPedidoSiebel = @NumeroSiebel
                                                    AND tbVendasSiebel_IdOrigem = @tbPedidoVenda_id";
                            // The order number is sent as varchar(30) and has to match the number
                            // stored when the sales record was inserted.
                            sqlCommand.Parameters.Add(new SqlParameter("@NumeroSiebel", SqlDbType.VarChar,30)).Value = NumeroOrdemSiebel;
                            sqlCommand.Parameters.Add(new SqlParameter("@tbPedidoVenda_id", idPedidoVenda));

                            sqlCommand.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // If the carrier notice fails, the deleted flag is never committed and the
                        // response fails with this message.
                        response.mensagem = "Erro ao atualizar status pagamento na Tim";
                    }
                    // A message from the cancellation call overrides everything else and becomes
                    // the failure text through the catch below.
                    if (strMsg != string.Empty)
                    {
                        throw new Exception(strMsg);
                    }
                    response.sucesso = response.mensagem == string.Empty;
                }
            }
            catch (Exception ex)
            {
                response.mensagem = "Exception - Omni.PreparaCancelamentoRecebimentoVenda: " + ex.Message;
                response.sucesso = false;
            }

            return response;
        }
        
        /// <summary>
        /// Marks the order as picked up by stamping the server-side date on every expedition row of
        /// the order, in its own committed transaction.
        /// </summary>
        public IntegracaoBrisaniaResponse AtualizaRetiradaVendaOmni(long protocoloAtendimentoId, string custCode)
        {
            IntegracaoBrisaniaResponse response = new IntegracaoBrisaniaResponse();
            response.mensagem = "";
            response.sucesso = true;
            try
            {
                var stBanco = RetornaStBanco(custCode);

                using (SqlConnection cn = new SqlConnection(Conexao.ConnectionString(stBanco)))
                {
                    cn.Open();
                    SqlTransaction transaction = cn.BeginTransaction();


                    DataTable dtPedidoVenda = fnBanco.execute(string.Format(@"select pv.* from tbPedidoVenda pv
                                    join tbPedidoVendaExpedicao pve on pve.tbPedidoVenda_id = pv.tbPedidoVenda_id
                                    where pve.tbPedidoVendaExpedicao_PedidoWS = {0}", protocoloAtendimentoId), stBanco);

                    if (dtPedidoVenda == null || dtPedidoVenda.Rows.Count == 0)
                    {
                        throw new Exception("Pedido de venda não encontrado.");
                    }

                    long idPedidoVenda = long.Parse(dtPedidoVenda.Rows[0]["tbPedidoVenda_id"].ToString());


                    using (SqlCommand sqlCommand = new SqlCommand())
                    {
                        sqlCommand.Connection = cn;
                        sqlCommand.Transaction = transaction;
                        sqlCommand.CommandType = CommandType.Text;
                        sqlCommand.CommandText = @"Update tbPedidoVendaExpedicao 
                                                set tbPedidoVendaExpedicao_DTBaixa = getdate() 
                                                where tbPedidoVenda_id = @tbPedidoVenda_id";
                        sqlCommand.Parameters.Add(new SqlParameter("@tbPedidoVenda_id", idPedidoVenda));
                        sqlCommand.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                response.mensagem = "Exception - Omni.PreparaRecebimentoVenda: " + ex.Message;
                response.sucesso = false;
            }
            return response;
        }

        /// <summary>
        /// Looks up the store database name for custCode in the DTS_WSTIM database. It only
        /// considers rows that have a non-null name and are joined to an active integration row,
        /// and it uses the first row returned.
        /// </summary>
        private string RetornaStBanco(string custCode)
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(Conexao.FindConnectionDatabase("DTS_WSTIM")))
                {
                    if (cn.State != ConnectionState.Open)
                    {
                        cn.Open();
                    }

                    using (SqlCommand command = new SqlCommand(
                        @"
                select d.tbDadosImplantacaoTim_DatabaseName
                from tbDadosImplantacaoTim d
                join Portaltim.tbIntegracaoApiLordeRia i on i.tbDadosImplantacaoTim_Id = d.tbDadosImplantacaoTim_Id
                where d.tbDadosImplantacaoTim_Custcode = @custCode
                and d.tbDadosImplantacaoTim_DatabaseName is not null
                and i.Ativo = 1",
                cn))
                    {
                        command.Parameters.AddWithValue("@custCode", custCode);

                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            // Finding no row or only a blank name both fall through to the throw
                            // below.
                            if (reader.Read())
                            {
                                string databaseName = reader["tbDadosImplantacaoTim_DatabaseName"].ToString();
                                if (!string.IsNullOrWhiteSpace(databaseName))
                                {
                                    return databaseName;
                                }
                            }
                        }
                    }
                }
                throw new Exception("PDV não Localizado");
            }
            catch (Exception)
            {
                // Every failure is turned into the same "PDV não Localizado" exception, including
                // SQL errors and the throw just above. The original cause is therefore not passed
                // to callers.
                throw new Exception("PDV não Localizado");
            }
        }
    }
}
