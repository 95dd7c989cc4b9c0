/*
 * Sends sales orders from store databases to a remote SOAP integration service as JSON and records
 * each answer. The central path is EnviaDadosTimCentralizado. It checks the store's configured
 * operator, reads the order rows from integracoes.fnIntegracaoGarteRia and posts one payload per
 * item. SalvarDadosTimCentralizado then upserts each result into TFP.tbVendasParceiros on
 * DTS_WSTIM and into Integracoes.tbRetornoTimIntegracaoCaixa inside the caller's transaction, and
 * ReprocessaPendenciaDocCenter copies a device's import code into the order's document and
 * activation rows. The batch entry points spread this over many databases in parallel:
 * EnviarDadosTimReupload works from the pending flags in TFP.TFP_Vendas2024, and
 * EnviaDadosEsteiraTodosParceirosTim works from a list of connection rows; EnviaDadosTimLote and
 * EnviaDadosTimLote_LogBanco send each whole order in one payload and only report or log the
 * answers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading.Tasks;
using Newtonsoft.Json;
using wsCaixa.wsIntegracaoGarteRia;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Declares no fields; every method works through connections and transactions that are passed
    /// in or opened locally, so an instance carries no state from one call to the next.
    /// </summary>
    public class IntegracaoGarteRia
    {
        public void EnviaDadosTimContingencia(string Banco)
        {
        }

        public void EnviaDadosTimContingencia(SqlConnection Conn, SqlTransaction Tran)
        {
        }

        public void EnviaDadosTim(string Banco, string stJsonEnvio)
        {
        }

        /// <summary>
        /// Re-sends every order still flagged enviado = 0 in TFP.TFP_Vendas2024 on DTS_WSTIM for
        /// the month in stMesAno, which must parse as a date once "01/" is put in front of it. The
        /// database list itself is not filtered by month, so a database whose pending rows all fall
        /// in other months is still visited and simply finds nothing to send.
        /// </summary>
        public void EnviarDadosTimReupload(string stMesAno)
        {
            // Databases are ordered by pending count ascending, so those with few pending rows
            // start first, and at most eight run at once; the shared DataTable rows are only read,
            // and each iteration opens its own connections inside EnviarDadosTimReuploadProcessar.
            Parallel.ForEach(fnBanco.execute(@"Select database_name from TFP.TFP_Vendas2024 where enviado = 0 group by database_name order by count(*) asc", "DTS_WSTIM").Rows.Cast<DataRow>(), new ParallelOptions() { MaxDegreeOfParallelism = 8 }, item => {

                try
                {
                    EnviarDadosTimReuploadProcessar(stMesAno, item["database_name"].ToString());
                }
                catch (Exception _ex)
                {
                    // A failure for one database, such as an unparseable month or a connection
                    // error, is logged with that database name and does not stop the other
                    // iterations.
                    Funcoes.Extras.GravarLog("TFP", "[SalvarDadosTimCentralizado/Upload] - " + JsonConvert.SerializeObject(new { database = item["database_name"].ToString() }, Formatting.None), _ex);
                }
            });
        }

        /// <summary>
        /// Handles one database: it lists the database's pending orders for the month and sends
        /// each order's device items in a separate transaction on one shared connection. It sets
        /// the tracking flag in DTS_WSTIM only when every item of that order received an import
        /// code.
        /// </summary>
        private void EnviarDadosTimReuploadProcessar(string mesAno, string database)
        {
            // The parse uses the current culture, so "01/" + mesAno is read day first only under a
            // day-first culture. The end is one month after day 1, minus one day: for February in
            // a leap year that is day 29, and for a 31-day month day 31.
            DateTime dtInicio = DateTime.Parse("01/" + mesAno);
            DateTime dtFim = dtInicio.AddMonths(1).AddDays(-1);

            // Runs on the store database itself (the second argument) and reaches the tracking
            // table through its DTS_WSTIM prefix. The d column is 1 when any tbPedidoDevolucao row
            // points at the order, and distinct collapses the per-item tracking rows to one line
            // per order. Apostrophes in the name are doubled to keep the SQL literal valid, and
            // the dates are written dd/MM/yyyy, so the server must read that layout.
            DataTable dados = fnBanco.execute(string.Format(@"Select distinct tfp.idpedido_origem, (case when pd.tbPedidoDevolucao_Id is null then 0 else 1 end) [d] from DTS_WSTIM.TFP.TFP_Vendas2024 tfp
                                            left join tbPedidoDevolucao pd on pd.tbPedidoVenda_Id = tfp.idpedido_origem
                                            where tfp.database_name = '{0}' 
                                              and convert(date, tfp.dt_servico) between '{1:dd/MM/yyyy}' and '{2:dd/MM/yyyy}' 
                                              and enviado = 0", database.Replace("'", "''"), dtInicio, dtFim), database);

            // A single connection serves every order of this database; FindConnectionDatabase
            // resolves its connection string from the database name.
            using (var Conn = new SqlConnection(Functions.Code.Conexao.FindConnectionDatabase(database)))
            {
                Conn.Open();

                foreach (DataRow item in dados.Rows)
                {
                    // Each order gets its own transaction, so a failure rolls back only that
                    // order's writes made through Conn.
                    using (var Tran = Conn.BeginTransaction())
                    {
                        try
                        {
                            // A returned order is only marked devolvido = 1 and is never sent. Its
                            // enviado stays 0, so later runs select it again and mark it again.
                            // The continue leaves the using block and disposes the transaction
                            // without a commit, which has no effect because nothing was written
                            // through it.
                            if (item["d"].ToString().Equals("1"))
                            {
                                fnBanco.update(string.Format("update TFP.TFP_Vendas2024 set devolvido = 1 where database_name = '{0}' and idpedido_origem = {1}", database.Replace("'", "''"), item[0].ToString()), "DTS_WSTIM");
                                continue;
                            }

                            // Sends as a sale with the database name given, with no cancellation
                            // or return flag. Items that already have a code are included, but
                            // only device items (non-zero imei) are kept. The result is true only
                            // if every sent item came back with an import code.
                            bool blRetorno = EnviaDadosTimCentralizado(Conn, Tran, database, Convert.ToInt64(item[0].ToString()), false, false, false, true);

                            // The commit comes before the tracking flag is set, so the return rows
                            // and document updates are kept even when some items got no code;
                            // enviado then stays 0 and the order is sent again on a later run. If
                            // the send throws, Commit is skipped and disposing the transaction
                            // rolls the order back.
                            Tran.Commit();

                            if (blRetorno)
                            {
                                // The flag is written through fnBanco on DTS_WSTIM, outside Tran;
                                // if that write fails after the commit, the catch logs it and the
                                // order simply stays pending.
                                fnBanco.update(string.Format("update TFP.TFP_Vendas2024 set enviado = 1 where database_name = '{0}' and idpedido_origem = {1}", database.Replace("'", "''"), item[0].ToString()), "DTS_WSTIM");
                            }
                        }
                        catch (Exception _ex)
                        {
                            // Logs the database and order id, and the loop goes on with the next
                            // order.
                            Funcoes.Extras.GravarLog("TFP", "[SalvarDadosTimCentralizado/Upload] - " + JsonConvert.SerializeObject(new { database, idpedido_origem = item[0].ToString() }, Formatting.None), _ex);
                        }
                    }
                }
            }
        }

        
        /// <summary>
        /// Sends one order item by item and records every answer. It returns false without sending
        /// when the operator set in tbsetupsistema is not the one checked, when the function yields
        /// no rows, or when the filters leave none; otherwise it returns true only if every item
        /// received an import code. Every query runs on Conn inside Tran, so the caller decides
        /// whether the return rows and document updates are kept, while the DTS_WSTIM copy is
        /// written on a separate connection and is kept either way. Any exception is logged with
        /// the call's arguments and rethrown.
        /// </summary>
        private bool EnviaDadosTimCentralizado(
            SqlConnection Conn,
            SqlTransaction Tran,
            string stNomeBase,
            long idPedido,
            bool blCancelamento,
            bool blDevolucao,
            bool blSomenteItensSemTFP,
            bool blSomenteAparelhos = false)
        {
            try
            {
                // Rows[0][0] needs at least one row in tbsetupsistema; an empty table throws here
                // and reaches the log-and-rethrow at the end. ToUpper makes the comparison
                // case-insensitive.
                var blRetorno = fnBanco.executeComTransacao("select tbsetupsistema_operadora from tbsetupsistema", Conn, Tran, false).Rows[0][0].ToString();

                if (!blRetorno.ToUpper().Equals("TIM"))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(stNomeBase))
                {
                    // When no base name is passed, as the EnviaDadosTim overload that takes a
                    // connection does, the name of the database the connection is using is taken
                    // instead; it is later stored as database_name.
                    stNomeBase = fnBanco.executeComTransacao($"SELECT DB_NAME()", Conn, Tran, false).Rows[0][0].ToString();
                }

                // Both cancellation and return map to "Cancelamento". This text is part of the key
                // in both upserts, so a sale and a cancellation of the same order item are stored
                // as separate rows.
                string stTipo = blCancelamento || blDevolucao ? "Cancelamento" : "Venda";

                // The order id and both flags, as 1 or 0, go straight into the function call. Its
                // rows must carry an item column, which the loop groups by, and cod_importacao,
                // erro and SerialId columns, which later steps read, overwrite or remove.
                DataTable dadosPedido = fnBanco.executeComTransacao(
                    $"SELECT * FROM integracoes.fnIntegracaoGarteRia({idPedido}, {(blCancelamento ? "1" : "0")}, {(blDevolucao ? "1" : "0")});", Conn, Tran, true);

                if (dadosPedido == null || dadosPedido.Rows.Count == 0)
                {
                    return false;
                }

                if (blSomenteItensSemTFP)
                {
                    // DataTable.Select keeps rows whose cod_importacao is null or empty, that is,
                    // items not yet given an import code; CopyToDataTable builds a new table from
                    // them.
                    DataRow[] rows = dadosPedido.Select("isnull(cod_importacao, '') = ''");

                    if (rows.Length == 0)
                    {
                        return false;
                    }

                    dadosPedido = rows.CopyToDataTable();
                }

                if (blSomenteAparelhos)
                {
                    // Keeps device rows only: imei must be present and non-zero. An order with one
                    // phone and two accessories whose imei is 0 keeps just the phone's row.
                    DataRow[] rows = dadosPedido.Select("imei is not null and imei <> 0");

                    if (rows.Length == 0)
                    {
                        return false;
                    }

                    dadosPedido = rows.CopyToDataTable();
                }

                if (dadosPedido.Rows.Count == 0)
                {
                    return false;
                }

                // These four columns are added after filtering, on whatever table is current by
                // then. They must not already exist in the function's result, or Add throws a
                // DuplicateNameException. They carry the values that are written to DTS_WSTIM and
                // read back as parameters in SalvarDadosTimCentralizado.
                dadosPedido.Columns.Add(new DataColumn("database_name", typeof(string)));
                dadosPedido.Columns.Add(new DataColumn("tipo", typeof(string)));
                dadosPedido.Columns.Add(new DataColumn("idpedido_origem", typeof(long)));
                dadosPedido.Columns.Add(new DataColumn("retorno_json", typeof(string)));

                // Set when any item's call fails or comes back without an import code; it does not
                // stop the later items.
                bool blErro = false;

                foreach (DataRow item in dadosPedido.Rows)
                {
                    // Selecting by item value copies every row with that item number into a
                    // separate table, so the column removals below leave dadosPedido and the row
                    // being updated untouched. The filter text is built as item=<value>, so item
                    // must be numeric.
                    DataTable copy = dadosPedido.Select($"item={item["item"]}").CopyToDataTable();

                    // Produto do pedido
                    copy.Columns.Remove("item");
                    // Stripping these leaves the function's own columns without item and SerialId.
                    // cod_importacao, erro and retorno_json are not removed, so they are part of
                    // the payload too.
                    copy.Columns.Remove("database_name");    // database_name
                    copy.Columns.Remove("tipo");             // tipo
                    copy.Columns.Remove("idpedido_origem");  // idpedido_origem
                    copy.Columns.Remove("SerialId");

                    // Newtonsoft serializes a DataTable as a JSON array with one object per row,
                    // for example [ { "imei": ..., "cod_importacao": null } ].
                    string stJsonEnvio = JsonConvert.SerializeObject(copy, Formatting.Indented);
                    string stJsonRetorno = string.Empty;
                    List<RetornoIntegracaoTim> retornoTim = new List<RetornoIntegracaoTim>();

                    try
                    {
                        // A new SOAP client is created for each item, using the application's
                        // configured endpoint.
                        IntegracaoCaixaSoapClient integracao = new IntegracaoCaixaSoapClient();

                        // ServicePointManager.SecurityProtocol is process-wide, so this setting
                        // applies to every later outbound connection the process makes, not only
                        // to this call.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        // The service takes JSON text and answers with JSON text that must
                        // deserialize to a list of answer objects; an answer that is not such JSON
                        // makes deserialization throw and is handled like a failed call.
                        stJsonRetorno = integracao.Integracao(stJsonEnvio);

                        // Processa o retorno
                        retornoTim = JsonConvert.DeserializeObject<List<RetornoIntegracaoTim>>(stJsonRetorno);
                    }
                    catch (Exception _ex)
                    {
                        // On failure the error text replaces the answer and becomes retorno_json,
                        // so the stored row shows why no code came back: "Erro no envio do Json:
                        // Exception: <message>", followed by "|Detail:<inner message>" when there
                        // is an inner exception.
                        stJsonRetorno = "Erro no envio do Json: Exception: " + _ex.Message;

                        if (_ex.InnerException != null)
                        {
                            stJsonRetorno = stJsonRetorno + "|Detail:" + _ex.InnerException.Message;
                        }

                        blErro = true;
                    }
                    
                    // Only the first answer object is used; a null or empty list gives null, which
                    // the check below treats as a missing code.
                    RetornoIntegracaoTim mRetornoTim = retornoTim != null && retornoTim.Count > 0 ? retornoTim[0] : null;

                    // A missing import code counts as an error even when the call itself
                    // succeeded, which is what makes the result true only when every item got a
                    // code.
                    if (mRetornoTim?.cod_importacao == null)
                    {
                        blErro = true;
                    }

                    // The answer's code and error text overwrite the function's columns on the
                    // row, or become DBNull when absent, so both upserts see these values.
                    item["cod_importacao"] = (object)mRetornoTim?.cod_importacao ?? DBNull.Value;
                    item["erro"] = (object)mRetornoTim?.erro ?? DBNull.Value;
                    // Together with item, database_name, tipo and idpedido_origem form the key of
                    // the DTS_WSTIM upsert; idpedido_origem, item and tipo are the key of the
                    // Integracoes upsert.
                    item["database_name"] = stNomeBase;
                    item["tipo"] = stTipo;
                    item["retorno_json"] = stJsonRetorno;
                    item["idpedido_origem"] = idPedido;

                    // Each item is saved right after its call. SalvarDadosTimCentralizado logs its
                    // own failures and does not throw, so a failed save neither stops the loop nor
                    // changes the returned value.
                    SalvarDadosTimCentralizado(Conn, Tran, item, stJsonEnvio, mRetornoTim);
                }

                // Runs after every item is saved in Tran, so its lookup of device import codes in
                // tbRetornoTimIntegracaoCaixa sees the rows just written. An exception here
                // reaches the catch below and is rethrown.
                ReprocessaPendenciaDocCenter(Conn, Tran, idPedido);

                return !blErro;
            }
            catch (Exception _ex)
            {
                // The message includes the base name, the order and the flags. Rethrowing means
                // EnviaDadosTim rolls its transaction back, the reupload logs the order, and the
                // per-connection batch rolls back that database's whole run.
                Funcoes.Extras.GravarLog("TFP", $"[EnviaDadosTimCentralizado] Base: ${stNomeBase} - Pedido: ${idPedido} - Cancelamento: ${blCancelamento} - Devolucao: ${blDevolucao} - Sem TFP: ${blSomenteItensSemTFP}", _ex);

                throw _ex;
            }
        }

        /// <summary>
        /// Upserts one item's result twice, each in its own try, so when one write fails it is
        /// logged with the row's whole table and the other still runs. The first write goes to
        /// TFP.tbVendasParceiros on a new DTS_WSTIM connection, outside the caller's transaction;
        /// the second goes to Integracoes.tbRetornoTimIntegracaoCaixa on conn within tran.
        /// retornoTim is null when the call failed, and then code, phone and imei are stored as
        /// null and the row is flagged for retry.
        /// </summary>
        private void SalvarDadosTimCentralizado(SqlConnection conn, SqlTransaction tran, DataRow dados, string stJsonEnvio, RetornoIntegracaoTim retornoTim = null)
        {
            try
            {
                // One parameter is built per column of the row's table and named after it. The
                // statement uses only the names it mentions, so the row must have a column for
                // each @name used there; if one is missing, ExecuteNonQuery fails and the failure
                // is only logged.
                var parameters = dados.Table.Columns.Cast<DataColumn>().Select(x => {
                    return new SqlParameter("@" + x.ColumnName, (dados[x.ColumnName] ?? DBNull.Value)); 
                }).ToArray();

                try
                {
                    // Because this is a separate connection, the write commits on its own, and a
                    // later rollback of the caller's transaction does not undo it.
                    using (var Conn = new SqlConnection(Functions.Code.Conexao.FindConnectionDatabase("DTS_WSTIM")))
                    {
                        if (Conn.State != ConnectionState.Open)
                        {
                            Conn.Open();
                        }

                        // Both the existence check and the update match database_name, order, item
                        // and tipo, so sending the same item and type again updates its row
                        // instead of adding another.
                        using (
                            SqlCommand cmdBD = new SqlCommand(
                                @"
                        IF NOT EXISTS (SELECT 1 FROM TFP.tbVendasParceiros WITH (NOLOCK) WHERE database_name = @database_name AND idpedido_origem = @idpedido_origem AND item = @item AND tipo = @tipo)
                            INSERT INTO TFP.tbVendasParceiros WITH (ROWLOCK) 
                                (database_name, item, cod_importacao, dt_importado, nom_cliente, ddd, num_telefone, 
                                num_documento, dt_servico, nom_plano, SerialId, imei, valor_aparelho, val_entrada_dinh, 
                                val_entrada_bol, val_entrada_vouc, val_entrada_pix, val_entrada_deb, cod_aut_1, qtde_parc_1, 
                                vl_cartao_credito_1, cod_aut_2, qtde_parc_2, vl_cartao_credito_2, sit_fidelizacao, vl_desconto,
                                nom_tipo_negociacao, vl_pre_tabela, dt_sellin, dt_sellout, vl_desconto_promo, num_nf, lk_nf, 
                                num_dsf, sit_cliente_novo, sit_aparelho_tim, cod_tm, dt_operacao, nom_operacao, imei_novo, 
                                desc_motivo, erro, vl_venda_acessorios, nom_fornecedor, cod_Protocolo_Venda, custcode_nivel_75, 
                                Serial_Acessorio, ICCID, Fidelizacao, item_juros, retorno_json, tipo, idpedido_origem, promo_aparelho_acessorio, vl_boost_fabricante, vl_tradein, Service_Id) 
                            VALUES 
                                (@database_name, @item, @cod_importacao, @dt_importado, @nom_cliente, @ddd, @num_telefone, 
                                @num_documento, @dt_servico, @nom_plano, @SerialId, @imei, @valor_aparelho, @val_entrada_dinh, 
                                @val_entrada_bol, @val_entrada_vouc, @val_entrada_pix, @val_entrada_deb, @cod_aut_1, @qtde_parc_1, 
                                @vl_cartao_credito_1, @cod_aut_2, @qtde_parc_2, @vl_cartao_credito_2, @sit_fidelizacao, @vl_desconto,
                                @nom_tipo_negociacao, @vl_pre_tabela, @dt_sellin, @dt_sellout, @vl_desconto_promo, @num_nf, @lk_nf, 
                                @num_dsf, @sit_cliente_novo, @sit_aparelho_tim, @cod_tm, @dt_operacao, @nom_operacao, @imei_novo, 
                                @desc_motivo, @erro, @vl_venda_acessorios, @nom_fornecedor, @cod_Protocolo_Venda, @custcode_nivel_75, 
                                @Serial_Acessorio, @ICCID, @Fidelizacao, @item_juros, @retorno_json, @tipo, @idpedido_origem, @promo_aparelho_acessorio, @vl_boost_fabricante, @vl_tradein, @Service_Id)
                        ELSE
                            UPDATE TFP.tbVendasParceiros WITH (ROWLOCK) 
                                SET cod_importacao = @cod_importacao, dt_importado = @dt_importado, nom_cliente = @nom_cliente, ddd = @ddd, num_telefone = @num_telefone, 
                                    num_documento = @num_documento, dt_servico = @dt_servico, nom_plano = @nom_plano, SerialId = @SerialId, imei = @imei, valor_aparelho = @valor_aparelho, val_entrada_dinh = @val_entrada_dinh, 
                                    val_entrada_bol = @val_entrada_bol, val_entrada_vouc = @val_entrada_vouc, val_entrada_pix = @val_entrada_pix, val_entrada_deb = @val_entrada_deb, cod_aut_1 = @cod_aut_1, qtde_parc_1 = @qtde_parc_1, 
                                    vl_cartao_credito_1 = @vl_cartao_credito_1, cod_aut_2 = @cod_aut_2, qtde_parc_2 = @qtde_parc_2, vl_cartao_credito_2 = @vl_cartao_credito_2, sit_fidelizacao = @sit_fidelizacao, vl_desconto = @vl_desconto,
                                    nom_tipo_negociacao = @nom_tipo_negociacao, vl_pre_tabela = @vl_pre_tabela, dt_sellin = @dt_sellin, dt_sellout = @dt_sellout, vl_desconto_promo = @vl_desconto_promo, num_nf = @num_nf, lk_nf = @lk_nf, 
                                    num_dsf = @num_dsf, sit_cliente_novo = @sit_cliente_novo, sit_aparelho_tim = @sit_aparelho_tim, cod_tm = @cod_tm, dt_operacao = @dt_operacao, nom_operacao = @nom_operacao, imei_novo = @imei_novo, 
                                    desc_motivo = @desc_motivo, erro = @erro, vl_venda_acessorios = @vl_venda_acessorios, nom_fornecedor = @nom_fornecedor, cod_Protocolo_Venda = @cod_Protocolo_Venda, custcode_nivel_75 = @custcode_nivel_75, 
                                    Serial_Acessorio = @Serial_Acessorio, ICCID = @ICCID, Fidelizacao = @Fidelizacao, item_juros = @item_juros, retorno_json = @retorno_json,  idpedido_origem = @idpedido_origem, promo_aparelho_acessorio = @promo_aparelho_acessorio,
                                    vl_boost_fabricante = @vl_boost_fabricante, vl_tradein = @vl_tradein, Service_Id = @Service_Id
                            WHERE database_name = @database_name AND tipo = @tipo AND item = @item AND idpedido_origem = @idpedido_origem
                   ", Conn))
                        {
                            // Allows up to 500 seconds for the upsert.
                            cmdBD.CommandTimeout = 500;

                            cmdBD.Parameters.AddRange(parameters);

                            cmdBD.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception _ex)
                {
                    // The log serializes every row of the table, which in the centralized path
                    // means all items of the order, not only the one that failed.
                    Funcoes.Extras.GravarLog("TFP", $"[SalvarDadosTimCentralizado/DTS_WSTIM] - " + JsonConvert.SerializeObject(dados.Table, Formatting.None), _ex);
                }


                // The second write uses the caller's connection and transaction, so it commits or
                // rolls back together with the rest of the send.
                try
                {
                    
                    // The lookup and the update both match order, item and type, so each type
                    // keeps its own row for that item.
                    using (
                        SqlCommand cmdBD = new SqlCommand(
                            @"
                    if not exists (select top 1 Id from Integracoes.tbRetornoTimIntegracaoCaixa WITH (NOLOCK) where tbPedidoVenda_Id=@tbPedidoVenda_Id and tbPedidoVendaItem_Item=@tbPedidoVendaItem_Item and Tipo=@tipo)
                     INSERT INTO Integracoes.tbRetornoTimIntegracaoCaixa WITH (ROWLOCK) 
                        (Num_Telefone, Imei, Erro, Cod_Importacao, tbPedidoVenda_Id, tbPedidoVendaItem_Item, Data, json, Tipo, TentarNovamente)
                     VALUES 
                        (@Num_Telefone, @Imei, @Erro, @Cod_Importacao, @tbPedidoVenda_Id, @tbPedidoVendaItem_Item, @Data, @json, @Tipo, @TentarNovamente)
                   else
                     update integracoes.tbRetornoTimIntegracaoCaixa WITH (ROWLOCK)
                          set Num_Telefone = @Num_Telefone,
                              Imei = @Imei,
                              Erro = @Erro,
                              Cod_Importacao = @Cod_Importacao,
                              Data = @Data,
                              TentarNovamente = @TentarNovamente
                     where tbPedidoVenda_Id = @tbPedidoVenda_Id
                         and tbPedidoVendaItem_Item = @tbPedidoVendaItem_Item
                         and Tipo = @tipo", conn, tran))
                    {
                        // Unlike the first write, these parameters are typed explicitly. @json is
                        // sized at 2000 characters and @Erro at 500, so longer payloads or answers
                        // are cut to those lengths when sent. @Erro takes retorno_json, so it
                        // holds either the raw answer or the call's exception text.
                        // TentarNovamente is set to 1 exactly when no import code came back.
                        cmdBD.Parameters.AddRange(new[]
                                                  {
                                                        new SqlParameter("@tbPedidoVenda_Id", SqlDbType.BigInt)
                                                        {
                                                            Value = dados["idpedido_origem"]
                                                        },
                                                        new SqlParameter("@tbPedidoVendaItem_Item", SqlDbType.Int)
                                                        {
                                                            Value = dados["item"]
                                                        },
                                                        new SqlParameter("@Data", SqlDbType.DateTime)
                                                        {
                                                            Value = DateTime.Now
                                                        },
                                                        new SqlParameter("@json", SqlDbType.VarChar, 2000)
                                                        {
                                                            Value = stJsonEnvio
                                                        },
                                                        new SqlParameter("@Tipo", SqlDbType.VarChar, 30)
                                                        {
                                                            Value = dados["tipo"]
                                                        },
                                                        new SqlParameter("@Erro", SqlDbType.VarChar, 500)
                                                        {
                                                            Value = dados["retorno_json"]
                                                        },
                                                        new SqlParameter("@Num_Telefone", SqlDbType.VarChar, 20)
                                                        {
                                                            Value = (object)retornoTim?.num_telefone ?? DBNull.Value
                                                        },
                                                        new SqlParameter("@Imei", SqlDbType.VarChar, 30)
                                                        {
                                                            Value = (object)retornoTim?.imei ?? DBNull.Value
                                                        },
                                                        new SqlParameter("@Cod_Importacao", SqlDbType.BigInt)
                                                        {
                                                            Value = (object)retornoTim?.cod_importacao ?? DBNull.Value
                                                        },
                                                        new SqlParameter("@TentarNovamente", SqlDbType.Bit)
                                                        {
                                                            Value = retornoTim?.cod_importacao == null
                                                        }
                                                  }
                        );

                        // Allows up to 500 seconds for the upsert.
                        cmdBD.CommandTimeout = 500;

                        cmdBD.ExecuteNonQuery();
                    }
                }
                catch (Exception _ex)
                {
                    // Logs the whole table as above, under a separate tag, so the two writes can
                    // be told apart in the log.
                    Funcoes.Extras.GravarLog("TFP", $"[SalvarDadosTimCentralizado/Cliente] - " + JsonConvert.SerializeObject(dados.Table, Formatting.None), _ex);
                }
            }
            catch (Exception _ex)
            {
                // This catch covers building the parameter list, so the method as a whole does not
                // throw to its caller.
                Funcoes.Extras.GravarLog("TFP", $"[SalvarDadosTimCentralizado]", _ex);
            }
        }

        /// <summary>
        /// Sends one order on a new connection to stNomeBase in its own transaction and commits
        /// whatever the send wrote. Any exception, already logged by EnviaDadosTimCentralizado,
        /// causes a rollback and is swallowed, and the boolean result is ignored, so the caller
        /// cannot tell whether the send succeeded.
        /// </summary>
        public void EnviaDadosTim(string stNomeBase, long idPedido, bool blCancelamento = false, bool blDevolucao = false, bool blSomenteItensSemTFP = false, bool blSomenteAparelhos = false)
        {
            using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(stNomeBase)))
            {
                Conn.Open();

                using (SqlTransaction Tran = Conn.BeginTransaction())
                {
                    try
                    {
                        EnviaDadosTimCentralizado(Conn, Tran, stNomeBase, idPedido, blCancelamento, blDevolucao, blSomenteItensSemTFP, blSomenteAparelhos);

                        Tran.Commit();
                    }
                    catch (Exception)
                    {
                        Tran.Rollback();
                    }
                    finally
                    {
                        // The explicit close comes on top of the using blocks, which dispose the
                        // transaction and the connection anyway.
                        if (Conn.State == ConnectionState.Open)
                            Conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Sends within the caller's connection and transaction and passes no base name, so the
        /// name comes from DB_NAME(). All items are sent, including ones that already have a code.
        /// Exceptions reach the caller, which decides whether to commit or roll back.
        /// </summary>
        public void EnviaDadosTim(SqlConnection Conn, SqlTransaction Tran, long idPedido, bool blCancelamento, bool blDevolucao = false)
        {
            EnviaDadosTimCentralizado(Conn, Tran, null, idPedido, blCancelamento, blDevolucao, false, false);
        }

        private void ReprocessaPendenciaDocCenter(string stBanco, long idPedido)
        {
            using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(stBanco)))
            {
                Conn.Open();

                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (var cmd = new SqlCommand())
                    {
                        cmd.Connection = Conn;
                        cmd.Transaction = Tran;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = @"--Atualiza pendencia de doc center para ficar com o cod importação do aparelho no campo tbdocumentcert_chave ( ticket 12388)

                                        IF EXISTS(SELECT * FROM GCTIM2.tbDocumentCenter WHERE tbDocumentCenter_IDOrigem=@tbPedidoVenda_Id and tbDocumentCenter_chave ='TFPAPARELHO')
                                        BEGIN
                                            declare @codImportacao varchar(100) = 'TFPAPARELHO'

                                            set @codImportacao = (select top 1 convert(varchar(10),rt.Cod_Importacao) from Integracoes.tbRetornoTimIntegracaoCaixa rt
                                                     join tbPedidoVendaItem pvi WITH(NOLOCK) on pvi.tbPedidoVenda_Id = rt.tbPedidoVenda_id and pvi.tbPedidoVendaItem_Item = rt.tbPedidoVendaItem_Item
                                                     join tbEstoqueFicha ef WITH(NOLOCK) on ef.tbEstoqueFicha_id = pvi.tbEstoqueFicha_id
                                                     join tbEstoqueGrupo eg WITH(NOLOCK) on eg.tbEstoqueGrupo_id = ef.tbEstoqueGrupo_id 
                                                      where rt.tbPedidoVenda_Id = @tbPedidoVenda_Id and eg.tbEstoqueGrupo_Tipo='AP')
        
                                            if(@codImportacao is null)  
      		                                    set @codImportacao = 'TFPAPARELHO'
                                     
                                            UPDATE gctim2.tbDocumentCenter
                                            SET tbDocumentCenter_chave = @codImportacao,
                                                tbDocumentCenter_Status = 'ENVIADO-TFP',
                                                tbDocumentCenter_DTImportacao = GETDATE()
                                            WHERE tbDocumentCenter_IDOrigem=@tbPedidoVenda_Id AND tbDocumentCenter_chave = 'TFPAPARELHO'
                                            
                                            --Atualizando dados na ativação
                                            declare @IdAtivacao Bigint
     
                                            Select @idAtivacao = atv.tbAtivacoes_id from gctim2.tbAtivacoes atv 
                                            where atv.tbAtivacoes_IDOrigem = @tbPedidoVenda_Id and atv.tbAtivacoes_Tipo='V'
     
                                            Update GCTim2.tbAtivacoes 
                                            set tbAtivacoes_Status = 'PACOTE IMPORTADO', 
                                                tbAtivacoes_StatusAspix_Aparelho = 'IMPORTAR ASPIX',
                                                tbAtivacoes_IdPacoteTimCapture_Aparelho = @codImportacao            							        
                                            where tbAtivacoes_id = @IdAtivacao
                                        END";
                        cmd.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", SqlDbType.BigInt)).Value = idPedido;
                        cmd.ExecuteNonQuery();
                    }

                    Tran.Commit();
                }
                catch (Exception)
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
        /// When a document-center row of the order still has the key 'TFPAPARELHO', replaces that
        /// key with the import code of a device item (stock group type 'AP') from
        /// tbRetornoTimIntegracaoCaixa, or keeps 'TFPAPARELHO' when no device has a code. It also
        /// updates the order's sale activation. It runs in the caller's transaction, so it reads
        /// return rows written moments earlier by SalvarDadosTimCentralizado.
        /// </summary>
        private void ReprocessaPendenciaDocCenter(SqlConnection Conn, SqlTransaction Tran, long idPedido)
        {
            try
            {
                    // Example: if a device item came back with code 12345, the document row's key
                    // becomes '12345', its status 'ENVIADO-TFP' and its import date the current
                    // time. The 'V' activation gets 'PACOTE IMPORTADO', 'IMPORTAR ASPIX' and 12345
                    // as package id. With no device code, the key stays 'TFPAPARELHO' but status
                    // and activation are still updated. With several device codes, top 1 without
                    // an order by takes whichever row the server returns first.
                    var request = @"--Atualiza pendencia de doc center para ficar com o cod importação do aparelho no campo tbdocumentcert_chave ( ticket 12388)

                                    IF EXISTS(SELECT 1 FROM GCTIM2.tbDocumentCenter WHERE tbDocumentCenter_IDOrigem=@tbPedidoVenda_Id and tbDocumentCenter_chave ='TFPAPARELHO')
                                    BEGIN
                                        declare @codImportacao varchar(100) = 'TFPAPARELHO'

                                        set @codImportacao = ISNULL((select top 1 convert(varchar(10),rt.Cod_Importacao) from Integracoes.tbRetornoTimIntegracaoCaixa rt
                                                    join tbPedidoVendaItem pvi WITH(NOLOCK) on pvi.tbPedidoVenda_Id = rt.tbPedidoVenda_id and pvi.tbPedidoVendaItem_Item = rt.tbPedidoVendaItem_Item
                                                    join tbEstoqueFicha ef WITH(NOLOCK) on ef.tbEstoqueFicha_id = pvi.tbEstoqueFicha_id
                                                    join tbEstoqueGrupo eg WITH(NOLOCK) on eg.tbEstoqueGrupo_id = ef.tbEstoqueGrupo_id 
                                                    where rt.tbPedidoVenda_Id = @tbPedidoVenda_Id and eg.tbEstoqueGrupo_Tipo='AP'), 'TFPAPARELHO')
                        
                                        UPDATE gctim2.tbDocumentCenter
                                            SET tbDocumentCenter_chave = @codImportacao,
                                                tbDocumentCenter_Status = 'ENVIADO-TFP',
                                                tbDocumentCenter_DTImportacao = GETDATE()
                                            WHERE tbDocumentCenter_IDOrigem=@tbPedidoVenda_Id AND tbDocumentCenter_chave = 'TFPAPARELHO'
                                            
                                        Update GCTim2.tbAtivacoes 
                                            set tbAtivacoes_Status = 'PACOTE IMPORTADO', 
                                                tbAtivacoes_StatusAspix_Aparelho = 'IMPORTAR ASPIX',
                                                tbAtivacoes_IdPacoteTimCapture_Aparelho = @codImportacao            							        
                                            where tbAtivacoes_IDOrigem = @tbPedidoVenda_Id and tbAtivacoes_Tipo='V'
                                    END";

                using (var cmd = new SqlCommand())
                {
                    cmd.Connection = Conn;
                    cmd.Transaction = Tran;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = request;
                    // Allows up to 600 seconds for the statement.
                    cmd.CommandTimeout = 600;
                    cmd.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", SqlDbType.BigInt)).Value = idPedido;

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a new Exception that carries only the message,
                // prefixed with "Generic Exception: "; EnviaDadosTimCentralizado then logs it and
                // rethrows it.
                throw new Exception("Generic Exception: " + ex.Message);
            }
        }


        /// <summary>
        /// Runs EnviaDadosTimLote for every database listed in TFP.TFP_Vendas2024, over the month
        /// in mesAno (computed as in the reupload). The loop runs in parallel with no limit set,
        /// and the returned lists are discarded. An exception in any database, such as a missing
        /// setup row, ends the loop with an AggregateException.
        /// </summary>
        public void EnviarDadosTimLote(string mesAno)
        {
            DateTime dtInicio = DateTime.Parse("01/" + mesAno);
            DateTime dtFim = dtInicio.AddMonths(1).AddDays(-1);

            List<string> lstBancos = new List<string>();

            // count(*) serves only to order smaller databases first; only the name is read.
            DataTable dtBancos = fnBanco.execute(@"select database_name, count(*) from TFP.TFP_Vendas2024 group by database_name order by count(*) asc", "DTS_WSTIM");

            foreach (DataRow item in dtBancos.Rows)
            {
                lstBancos.Add(item["database_name"].ToString());
            }

            Parallel.ForEach(lstBancos, database => {
                EnviaDadosTimLote(database, dtInicio, dtFim);
            });
        }

        /// <summary>
        /// Sends each received order of Banco dated between Inicio and Fim that has no return id,
        /// one payload per order with all its rows, and collects one text line per answer; nothing
        /// is written to the database. Returns null when the configured operator is not the one
        /// checked, and an empty list when no order yields rows.
        /// </summary>
        public List<string> EnviaDadosTimLote(string Banco, DateTime Inicio, DateTime Fim)
        {
            List<string> lstBancosExec = new List<string>();

            var blRetorno = fnBanco.execute("select tbsetupsistema_operadora from tbsetupsistema", Banco).Rows[0][0].ToString();

            if (!blRetorno.ToUpper().Equals("TIM"))
            {
                return null;
            }

            // The dates come from ToShortDateString in the current culture and are compared with
            // the order date cut to a day, so the server must read dates in that culture's format.
            DataTable BuscaPedidos = fnBanco.execute(
                string.Format(@"select tbpedidovenda_id from tbpedidovenda where convert(date, tbPedidoVenda_DTPedido) between '{0}' and '{1}' and tbPedidoVenda_IDPedidoDevolucao is null 
                                                                and tbPedidoVenda_Recebido = 1",
                Inicio.ToShortDateString(), Fim.ToShortDateString()), Banco);
                
            foreach (DataRow item in BuscaPedidos.Rows)
            {
                // Unlike the centralized path, the whole function result goes out at once, item
                // column included and without the added metadata columns.
                DataTable dtPedido = fnBanco.execute($@"select * from integracoes.fnIntegracaoGarteRia({item["tbpedidovenda_id"].ToString()}, 0, 0)", Banco);

                if (dtPedido != null && dtPedido.Rows.Count > 0)
                {
                    string stJsonEnvio = JsonConvert.SerializeObject(dtPedido, Formatting.Indented);

                    string stJsonRetorno = string.Empty;
                    List<RetornoIntegracaoTim> retornoTim = new List<RetornoIntegracaoTim>();
                    try
                    {
                        IntegracaoCaixaSoapClient integracao = new IntegracaoCaixaSoapClient();
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        stJsonRetorno = integracao.Integracao(stJsonEnvio);

                        //Processa o retorno
                        retornoTim = JsonConvert.DeserializeObject<List<RetornoIntegracaoTim>>(stJsonRetorno);

                        // Only the first answer is reported, as in "Cod_Importacao: 123 | IMEI:
                        // ... | GSM: ... | Erro: ...". An empty or null answer list makes the
                        // indexing throw, which ends up in the catch like a failed call.
                        lstBancosExec.Add(string.Format("Cod_Importacao: {0} | IMEI: {1} | GSM: {2} | Erro: {3}",
                            retornoTim[0].cod_importacao,
                            retornoTim[0].imei,
                            retornoTim[0].num_telefone,
                            retornoTim[0].erro));
                    }
                    catch(Exception ex)
                    {
                        // A failure is recorded as "|" followed by the message, without the order
                        // id.
                        lstBancosExec.Add(string.Format("|{0}", ex.Message));
                    }                    
                }
            }

            return lstBancosExec;
        }



        /// <summary>
        /// Runs EnviaDadosEsteiraVenda for every connection row returned by
        /// RetornaConnectionStringBrisaNia, one task per row started at once, waits for all of them
        /// and returns their merged log lines. Returns null when the list is null or empty. Each
        /// row must provide Servidor, DataBaseName, User and Senha columns.
        /// </summary>
        public List<string> EnviaDadosEsteiraTodosParceirosTim(DateTime Inicio, DateTime Fim)
        {
            AcessoBrisania acessoBrisania = new AcessoBrisania();
            DataTable connectList = acessoBrisania.RetornaConnectionStringBrisaNia();

            if (connectList == null || connectList.Rows.Count == 0)
            {
                return null;
            }

            List<Task> tasks = new List<Task>();

            List<string> lstLog = new List<string>();

            foreach (DataRow item in connectList.Rows)
            {
                // Each lambda captures the foreach variable, which C# creates fresh on every
                // iteration, so each task works on its own row.
                tasks.Add(Task.Factory.StartNew(() => {

                    List<string> lstLogBanco = EnviaDadosEsteiraVenda(Inicio, Fim, item);

                    // List<T> is not thread-safe, so the tasks append under a lock on the list;
                    // the lines from different databases appear in the order the tasks take the
                    // lock.
                    lock (lstLog)
                    {
                        lstLog.AddRange(lstLogBanco);
                    }

                }));
            }

            // WaitAll throws an AggregateException if any task failed, for example when a
            // connection cannot be opened, since Conn.Open in EnviaDadosEsteiraVenda is outside
            // its try; the collected lines are then not returned.
            Task.WaitAll(tasks.ToArray());

            return lstLog;
        }

        /// <summary>
        /// For one database, sends again, in a single transaction, every order dated between Inicio
        /// and Fim that needs it according to tbRetornoTimIntegracaoCaixa. One failing order rolls
        /// back the return rows and document updates of every order in that run, while the
        /// TFP.tbVendasParceiros rows and the service calls already made stay. Returns log lines
        /// with the database name and either the order count or the error.
        /// </summary>
        private List<string> EnviaDadosEsteiraVenda(DateTime Inicio, DateTime Fim, DataRow connectItem)
        {
            List<string> lstlogIntegracao = new List<string>();

            using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.GetConnectionFromDataBase(connectItem["Servidor"].ToString(), connectItem["DataBaseName"].ToString(), connectItem["User"].ToString(), connectItem["Senha"].ToString())))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    // The left join lets orders that were never sent qualify: with no match, d's
                    // columns are null, the first exists finds nothing and the not exists holds.
                    // Otherwise an order qualifies when, for any item of d, a return row on or
                    // after the fixed cutoff is flagged TentarNovamente, or no row on or after the
                    // cutoff exists. The dates come from ToShortDateString in the current culture.
                    DataTable BuscaPedidos = fnBanco.executeComTransacao(
                                                string.Format(@"select
	                                                                                      distinct pv.tbpedidovenda_id ID
                                                                                      from dbo.tbpedidovenda pv
                                                                                      left join Integracoes.tbRetornoTimIntegracaoCaixa d on d.tbPedidoVenda_Id = pv.tbPedidoVenda_id
                                                                                      where convert(date,pv.tbPedidoVenda_DTPedido) BETWEEN '{0}' and '{1}'
                                                                                          and ((exists(select top 1 dx.Id
            	                                                                                       from Integracoes.tbRetornoTimIntegracaoCaixa dx
           	                                                                                           where dx.tbPedidoVenda_Id = d.tbPedidoVenda_id
                	                                                                                      and dx.tbPedidoVendaItem_Item = d.tbPedidoVendaItem_Item
               	                                                                                          and dx.TentarNovamente=1
               	                                                                                          and convert(date,dx.Data)>='17/03/2023')) or
		                                                                                       (not exists (select top 1 dx.Id
                                                                                                            from Integracoes.tbRetornoTimIntegracaoCaixa dx
                                                                                                            where dx.tbPedidoVenda_Id = d.tbPedidoVenda_id
                                                                                                               and dx.tbPedidoVendaItem_Item = d.tbPedidoVendaItem_Item
                                                                                                               and convert(date,dx.Data)>='17/03/2023')))",
                        Inicio.ToShortDateString(), Fim.ToShortDateString()), Conn, Tran, false);

                    // An empty result returns early; the finally still disposes the transaction,
                    // which has nothing to roll back, and closes the connection.
                    if (BuscaPedidos == null || BuscaPedidos.Rows.Count == 0)
                    {
                        lstlogIntegracao.Add(string.Format("DataBase:{0} | Total Pedido:0", connectItem["DataBaseName"].ToString()));
                        return lstlogIntegracao;
                    }
                 
                    lstlogIntegracao.Add(string.Format("DataBase:{0} | Total Pedido:{1}", connectItem["DataBaseName"].ToString(), BuscaPedidos.Rows.Count));

                    foreach (DataRow item in BuscaPedidos.Rows)
                    {
                        // Each order goes through EnviaDadosTim on the shared transaction with no
                        // base name, so all items are sent as sales, including those that already
                        // hold a code.
                        EnviaDadosTim(Conn, Tran, long.Parse(item["ID"].ToString()), false, false);
                    }
                    
                    // The commit happens only after every order has been sent; an exception from
                    // any order reaches the catch and rolls back the whole run.
                    Tran.Commit();
                }
                catch (Exception ex)
                {
                    Tran.Rollback();
                    // The lines added so far are kept, so a failed run returns, for example,
                    // "DataBase:X | Total Pedido:3" followed by "DataBase:X | Erro:<message>".
                    lstlogIntegracao.Add(string.Format("DataBase:{0} | Erro:{1}", connectItem["DataBaseName"].ToString(), ex.Message));
                }
                finally
                {
                    Tran.Dispose();
                    if (Conn.State == ConnectionState.Open)
                    {
                        Conn.Close();
                    }
                }
            }
            return lstlogIntegracao;
        }

        /// <summary>
        /// Works like EnviaDadosTimLote, but limited to received orders, sales and returns alike,
        /// that have at least one device item (stock group type 'AP'), and it stores each answer
        /// through InsertLogIntegracao. Tipo is 'Cancelamento' when the order has a return id and
        /// 'Venda' otherwise. Returns lines only for orders whose first answer lacks the success
        /// text, and null when the operator differs.
        /// </summary>
        public List<string> EnviaDadosTimLote_LogBanco(string Banco, DateTime Inicio, DateTime Fim)
        {
            List<string> lstBancosExec = new List<string>();

            var blRetorno = fnBanco.execute("select tbsetupsistema_operadora from tbsetupsistema", Banco).Rows[0][0].ToString();

            if (!blRetorno.ToUpper().Equals("TIM"))
            {
                return null;
            }

            // The dates come from ToShortDateString in the current culture, and
            // tbPedidoVenda_DTPedido is compared as it is, without being cut to a day.
            DataTable BuscaPedidos = fnBanco.execute(
                string.Format(@"select tbpedidovenda_id ID,
                                                                         case when tbPedidoVenda_IDPedidoDevolucao IS NULL Then 'Venda' ELSE 'Cancelamento' END Tipo
                                                                  from tbpedidovenda with(nolock)
                                                                  where tbPedidoVenda_DTPedido between '{0}' and '{1}'
                                                                      and tbPedidoVenda_Recebido = 1
	                                                                  and exists (select top 1 * from tbPedidoVendaItem with(nolock)
				                                                                  join tbEstoqueFicha with(nolock) on tbEstoqueFicha.tbEstoqueFicha_id = tbPedidoVendaItem.tbEstoqueFicha_id
				                                                                  join tbEstoqueGrupo with(nolock) on tbEstoqueGrupo.tbEstoqueGrupo_id = tbEstoqueFicha.tbEstoqueGrupo_id
				                                                                  where tbPedidoVendaItem.tbPedidoVenda_id = tbpedidovenda.tbPedidoVenda_id
					                                                                  and tbEstoqueGrupo.tbEstoqueGrupo_Tipo='AP')",
                Inicio.ToShortDateString(), Fim.ToShortDateString()), Banco);

            foreach (DataRow item in BuscaPedidos.Rows)
            {
                // The function is called with both flags at 0 for every order, whatever its Tipo.
                DataTable dtPedido = fnBanco.execute($@"select * from integracoes.fnIntegracaoGarteRia({item["ID"].ToString()}, 0, 0)", Banco);

                if (dtPedido != null && dtPedido.Rows.Count > 0)
                {
                    string stJsonEnvio = JsonConvert.SerializeObject(dtPedido, Formatting.Indented);

                    string stJsonRetorno = string.Empty;
                    List<RetornoIntegracaoTim> retornoTim = new List<RetornoIntegracaoTim>();
                    // Any failure of the call or the parsing is ignored; retornoTim then stays an
                    // empty list, or becomes null if the answer was JSON null, and
                    // InsertLogIntegracao records it as "Sem retorno".
                    try
                    {
                        IntegracaoCaixaSoapClient integracao = new IntegracaoCaixaSoapClient();
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        stJsonRetorno = integracao.Integracao(stJsonEnvio);
                        //Processa o retorno
                        retornoTim = JsonConvert.DeserializeObject<List<RetornoIntegracaoTim>>(stJsonRetorno);
                    }
                    catch { }

                    // One row is inserted for each order on every run, on its own connection and
                    // transaction.
                    InsertLogIntegracao(Banco, stJsonEnvio, item, retornoTim);

                    // A first answer with no error text counts as lacking the success text.
                    if (retornoTim != null && retornoTim.Count > 0 &&
                        retornoTim[0].erro?.Contains("sem erro, importado com sucesso.") != true)
                    {
                        // Produces lines such as "IDPedido:42 | Erro:<error text>"; the Contains
                        // test above is case-sensitive.
                        lstBancosExec.Add(string.Format("IDPedido:{0} | Erro:{1}", item["ID"].ToString(), retornoTim[0].erro));
                    }
                    
                }
            }
            return lstBancosExec;
        }

        /// <summary>
        /// Inserts one return row for an order into Banco's tbRetornoTimIntegracaoCaixa in its own
        /// transaction, without an item number, so repeated runs add rows rather than update one.
        /// With an answer, it stores the first object's phone, imei (empty text when null), error
        /// and code, and sets TentarNovamente to 0 whatever the error says. Without one, the error
        /// text is "Sem retorno - " plus the payload and TentarNovamente is 1. Failures are rolled
        /// back and swallowed.
        /// </summary>
        private void InsertLogIntegracao(string Banco, string stJsonEnvio, DataRow item, List<RetornoIntegracaoTim> retornoTim)
        {
            using (SqlConnection Conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(Banco)))
            {
                Conn.Open();
                SqlTransaction Tran = Conn.BeginTransaction();

                try
                {
                    using (var cmd = new SqlCommand())
                    {
                        cmd.Connection = Conn;
                        cmd.Transaction = Tran;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = @"insert into integracoes.tbRetornoTimIntegracaoCaixa (Num_Telefone, Imei, Erro, Cod_Importacao, tbPedidoVenda_Id, Data, json, Tipo, TentarNovamente)
                                                                                                       values (@Num_Telefone, @Imei, @Erro, @Cod_Importacao, @tbPedidoVenda_Id, @Data, @json, @Tipo, @TentarNovamente)";
                        // The id is passed as text and converted to BigInt by SqlClient when the
                        // command runs.
                        cmd.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", SqlDbType.BigInt)).Value = item["ID"].ToString();
                        cmd.Parameters.Add(new SqlParameter("@Data", SqlDbType.DateTime)).Value = DateTime.Now;
                        cmd.Parameters.Add(new SqlParameter("@json", SqlDbType.VarChar, 2000)).Value = stJsonEnvio;
                        cmd.Parameters.Add(new SqlParameter("@Tipo", SqlDbType.VarChar, 30)).Value = item["Tipo"].ToString();

                        if (retornoTim != null && retornoTim.Count > 0)
                        {
                            cmd.Parameters.Add(new SqlParameter("@Num_Telefone", SqlDbType.VarChar, 20)).Value = retornoTim[0].num_telefone;

                            if (retornoTim[0].imei == null)
                            {
                                cmd.Parameters.Add(new SqlParameter("@Imei", SqlDbType.VarChar, 30)).Value = "";
                            }
                            else
                            {
                                cmd.Parameters.Add(new SqlParameter("@Imei", SqlDbType.VarChar, 30)).Value = retornoTim[0].imei;
                            }

                            cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 500)).Value = retornoTim[0].erro;
                            cmd.Parameters.Add(new SqlParameter("@Cod_Importacao", SqlDbType.BigInt)).Value = (object)retornoTim[0].cod_importacao ?? DBNull.Value;
                            cmd.Parameters.Add(new SqlParameter("@TentarNovamente", SqlDbType.Bit)).Value = 0;
                        }
                        else
                        {
                            cmd.Parameters.Add(new SqlParameter("@Num_Telefone", SqlDbType.VarChar, 20)).Value = DBNull.Value;
                            cmd.Parameters.Add(new SqlParameter("@Imei", SqlDbType.VarChar, 30)).Value = "";
                            cmd.Parameters.Add(new SqlParameter("@Cod_Importacao", SqlDbType.BigInt)).Value = DBNull.Value;
                            // The @Erro parameter is sized at 500 characters, so only the start of
                            // the payload survives after the prefix.
                            cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 500)).Value = "Sem retorno - " + stJsonEnvio;
                            cmd.Parameters.Add(new SqlParameter("@TentarNovamente", SqlDbType.Bit)).Value = 1;
                        }
                        cmd.ExecuteNonQuery();

                        // The commit sits inside the try right after the insert, so a failure in
                        // either one reaches the rollback in the catch.
                        Tran.Commit();
                    }
                }
                catch (Exception)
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

        private void InsertLogIntegracao(SqlConnection Conn, string stJsonEnvio, DataRow item, List<RetornoIntegracaoTim> retornoTim)
        {

            using (var cmd = new SqlCommand())
            {
                cmd.Connection = Conn;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"if not exists (select top 1 Id from integracoes.tbRetornoTimIntegracaoCaixa where tbPedidoVenda_Id=@tbPedidoVenda_Id)
	                                      insert into integracoes.tbRetornoTimIntegracaoCaixa (Num_Telefone, Imei, Erro, Cod_Importacao, tbPedidoVenda_Id, Data, json, Tipo, TentarNovamente)
                                          values (@Num_Telefone, @Imei, @Erro, @Cod_Importacao, @tbPedidoVenda_Id, @Data, @json, @Tipo, @TentarNovamente)
                                      else
	                                      update integracoes.tbRetornoTimIntegracaoCaixa
    	                                      set Cod_Importacao = @Cod_Importacao,
        	                                      Data = @Data,
                                                  TentarNovamente = @TentarNovamente,
                                                  Erro = @Erro,
                                                  json = @json
                                          where tbPedidoVenda_Id=@tbPedidoVenda_Id";
                cmd.Parameters.Add(new SqlParameter("@tbPedidoVenda_Id", SqlDbType.BigInt)).Value = item["ID"].ToString();
                cmd.Parameters.Add(new SqlParameter("@Data", SqlDbType.DateTime)).Value = DateTime.Now;
                cmd.Parameters.Add(new SqlParameter("@json", SqlDbType.VarChar, 2000)).Value = stJsonEnvio;
                cmd.Parameters.Add(new SqlParameter("@Tipo", SqlDbType.VarChar, 30)).Value = item["Tipo"].ToString();

                if (retornoTim != null && retornoTim.Count > 0)
                {
                    cmd.Parameters.Add(new SqlParameter("@Num_Telefone", SqlDbType.VarChar, 20)).Value = retornoTim[0].num_telefone;

                    if (retornoTim[0].imei == null)
                    {
                        cmd.Parameters.Add(new SqlParameter("@Imei", SqlDbType.VarChar, 30)).Value = "";
                    }
                    else
                    {
                        cmd.Parameters.Add(new SqlParameter("@Imei", SqlDbType.VarChar, 30)).Value = retornoTim[0].imei;
                    }

                    cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 500)).Value = retornoTim[0].erro;
                    cmd.Parameters.Add(new SqlParameter("@Cod_Importacao", SqlDbType.BigInt)).Value = retornoTim[0].cod_importacao;

                    if (!retornoTim[0].erro.ToLower().Contains("sem erro, importado com sucesso."))
                    {
                        cmd.Parameters.Add(new SqlParameter("@TentarNovamente", SqlDbType.Bit)).Value = 1;
                    }
                    else
                    {
                        cmd.Parameters.Add(new SqlParameter("@TentarNovamente", SqlDbType.Bit)).Value = 0;
                    }
                }
                else
                {
                    cmd.Parameters.Add(new SqlParameter("@Num_Telefone", SqlDbType.VarChar, 20)).Value = DBNull.Value;
                    cmd.Parameters.Add(new SqlParameter("@Imei", SqlDbType.VarChar, 30)).Value = "";
                    cmd.Parameters.Add(new SqlParameter("@Cod_Importacao", SqlDbType.BigInt)).Value = DBNull.Value;
                    cmd.Parameters.Add(new SqlParameter("@Erro", SqlDbType.VarChar, 500)).Value = "Sem retorno - " + stJsonEnvio;
                    cmd.Parameters.Add(new SqlParameter("@TentarNovamente", SqlDbType.Bit)).Value = 1;
                }
                cmd.ExecuteNonQuery();
            }
        }

        private void EnviaEmailErro(string Banco, string idPedido, string Excecao, string AssuntoEmail, string MensagemEmail)
        {

        }

    }
}
