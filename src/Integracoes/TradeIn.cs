/*
 * Looks up, validates, records and settles third-party trade-in and financing vouchers for sales,
 * working between SQL Server tables in the Integracoes schema and several supplier HTTP APIs.
 * Provedores maps an upper-cased supplier key, read from a configuration row's NomeVoucher column,
 * to a factory that wraps a VoucherConfiguracao in a TradeInIntegracao subclass. The static
 * methods load configurations, ask that subclass for vouchers by CPF or by order, and drop
 * vouchers already recorded or used in the database. They then return the vouchers, insert them,
 * or set Baixado once the supplier confirms a burn or restore. Apart from token requests, supplier
 * calls are wrapped in ExecuteRouter, which gets or renews the token through Authorize and
 * PopulateToken, writes it back with SalvarConfiguracao and can log each HTTP exchange against a
 * voucher id.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net;
using System.Linq;
using System.Data;
using wsCaixa.Dto;
using wsCaixa.Dto.RenovSmart;
using Newtonsoft.Json;
using wsCaixa.Banco;
using Funcoes;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace wsCaixa.Integracoes
{
    /// <summary>
    /// Holds only static members plus the nested supplier classes. The one piece of shared state is
    /// the Provedores registry, which is read but never written after start-up, so every caller
    /// builds its own provider instance per configuration.
    /// </summary>
    public class TradeIn
    {
        /// <summary>
        /// Keys must be upper case because most callers upper-case NomeVoucher before TryGetValue,
        /// and the dictionary uses the default case-sensitive comparer. Each factory sets
        /// Configuracao on a fresh instance. Callers that only want the display name pass null,
        /// which works because every subclass sets Fornecedor with an initializer that does not
        /// read Configuracao.
        /// </summary>
        internal static readonly Dictionary<string, Func<VoucherConfiguracao, TradeInIntegracao>> Provedores = new Dictionary<string, Func<VoucherConfiguracao, TradeInIntegracao>>()
        {
            { "RENOVSMART", config => new RenovSmartTradeIn { Configuracao = config } },
            { "DOJI", config => new DojiTradeIn { Configuracao = config } },
            { "OUTLETDOCELULAR", config => new OutletDoCelularTradeIn { Configuracao = config } },
            { "GENERICO", config => new GenericoTradeIn { Configuracao = config } },
            { "DIMO", config => new DimoFinanciamento { Configuracao = config } },
        };

        /// <summary>
        /// Consulta os fornecedores de voucher que a filial possui cadastrado
        /// </summary>
        /// <param name="stDatabase"></param>
        /// <param name="idFilial"></param>
        /// <param name="nfRemessa"></param>
        /// <param name="registroAuto"></param>
        /// <returns></returns>
        public static TradeInResult<List<TradeInFornecedor>> ConsultaFornecedores(string stDatabase, int idFilial, bool? nfRemessa, bool? registroAuto)
        {
            // Each optional flag becomes an SQL predicate or null. For example, nfRemessa = true
            // and registroAuto = null give { "EmitirNFRemessa = 1", null }, so only the first
            // filter reaches the query.
            var condicoes = new[] 
            {
                nfRemessa.HasValue ? $"EmitirNFRemessa = {(nfRemessa.Value ? 1 : 0)}" : null,
                registroAuto.HasValue ? $"RegistroVoucherAutomatico = {(registroAuto.Value ? 1 : 0)}" : null
            };
            // Null entries are dropped before joining. When both flags are null the result is an
            // empty string, and the query below then adds no extra " and " clause.
            string complemento = string.Join(" and ", condicoes.Where(x => !string.IsNullOrWhiteSpace(x)));

            // Lists only ATIVO configurations of the branch. The code treats a null table from
            // fnBanco.execute as a failed query and turns it into a Fail result rather than an
            // empty list.
            var resultado = fnBanco.execute($"select NomeVoucher, Id, EmitirNFRemessa, RegistroVoucherAutomatico from Integracoes.tbConfigVoucherTerceiros where tbfiliais_id = {idFilial} and Status = 'ATIVO'{(string.IsNullOrWhiteSpace(complemento) ? string.Empty : " and " + complemento)}", stDatabase);

            if (resultado == null)
            {
                return TradeInResult<List<TradeInFornecedor>>.Fail("Não foi possível realizar a consulta dos fornecedores");
            }
            return TradeInResult<List<TradeInFornecedor>>.Ok(resultado.Rows.Cast<DataRow>().Select(row =>
            {
                var nome = row["NomeVoucher"].ToString();
                // The Integrado flag on each result is true only when a provider class is
                // registered for the stored name. Unregistered names are still returned, with
                // their raw NomeVoucher as Nome.
                var integracao = Provedores.TryGetValue(nome.ToUpper(), out var provedor);
                if (integracao)
                {
                    // Builds a throwaway provider with no configuration just to read its display
                    // name, which replaces the stored key in the result.
                    nome = provedor(null).Fornecedor;
                }
                return new TradeInFornecedor
                {
                    Id = Convert.ToInt32(row["Id"]),
                    Nome = nome,
                    Integrado = integracao,
                    NFRemessa = Convert.ToBoolean(row["EmitirNFRemessa"]),
                    RegistroAuto = Convert.ToBoolean(row["RegistroVoucherAutomatico"])
                };
            }).ToList());
        }

        /// <summary>
        /// Resolves a single configuration by id and returns one voucher. With numeroOrdem it asks
        /// the supplier for that exact order and returns it as found. With only a CPF it lists the
        /// supplier's vouchers and returns the first one whose IdReference is not already recorded
        /// in tbVoucherTerceiros. Every failure, including exceptions raised by the provider, comes
        /// back as a Fail result.
        /// </summary>
        public static TradeInResult<VoucherTerceiro> ConsultaCompleta(string stDatabase, int idConfig, string cpf, string numeroOrdem)
        {
            using (var conn = OpenConnection(stDatabase))
            {
                // The id-list lookup does not filter by status, so the IsAtivo check below is what
                // rejects inactive configurations.
                var config = ConsultarConfiguracao(conn, new List<long> { idConfig }).FirstOrDefault();
                if (config == null)
                {
                    return TradeInResult<VoucherTerceiro>.Fail("Configuração não encontrada!");
                }
                if (!config.IsAtivo)
                {
                    return TradeInResult<VoucherTerceiro>.Fail($"A configuração do fornecedor {config.Fornecedor} foi desativada!");
                }
                // The configuration's Fornecedor holds the NomeVoucher column, so it is
                // upper-cased to match the registry keys.
                if (!Provedores.TryGetValue(config.Fornecedor.ToUpper(), out var TradeInProvider))
                {
                    return TradeInResult<VoucherTerceiro>.Fail("Fornecedor não encontrado! " + config.Fornecedor);
                }

                try
                {
                    var tradeIn = TradeInProvider(config);
                    // When a specific order is requested the database check for already-used
                    // vouchers is skipped. The supplier's answer is returned as long as it is not
                    // null.
                    if (!string.IsNullOrWhiteSpace(numeroOrdem))
                    {
                        var voucher = tradeIn.ConsultarOrdem(cpf, numeroOrdem);
                        if (voucher == null)
                        {
                            return TradeInResult<VoucherTerceiro>.Fail($"Não foi possível localizar o voucher '{numeroOrdem}'{(!string.IsNullOrWhiteSpace(cpf) ? " para " + cpf : string.Empty)} na {config.Fornecedor}!");
                        }
                        return TradeInResult<VoucherTerceiro>.Ok(voucher);
                    }

                    var vouchers = tradeIn.ConsultarVouchers(cpf);
                    if (vouchers == null || vouchers.Count == 0)
                    {
                        return TradeInResult<VoucherTerceiro>.Fail($"Não foi possível localizar nenhum voucher para o CPF {cpf} na {config.Fornecedor}!");
                    }

                    // paraGerar: true makes the status clause of ConsultaExistentesUsados always
                    // true, so any recorded row whose ExternalId or NumeroOs matches counts as
                    // used, whatever its order or Baixado state.
                    var usados = ConsultaExistentesUsados(conn, vouchers.Select(x => x.IdReference), config.Id, paraGerar: true);
                    
                    // Vouchers are tried in the order the supplier returned them. The first
                    // IdReference missing from the used list wins.
                    foreach(var voucher in vouchers)
                    {
                        if (!usados.Contains(voucher.IdReference))
                        {
                            return TradeInResult<VoucherTerceiro>.Ok(voucher);
                        }
                    }

                    // Reached only after every supplier voucher matched a recorded row. The
                    // message then reports that the CPF's vouchers were already generated.
                    if (usados.Count() > 0)
                    {
                        return TradeInResult<VoucherTerceiro>.Fail($"O CPF {cpf} já possui um ou mais voucher(s) gerados na {config.Fornecedor}!");
                    }

                    return TradeInResult<VoucherTerceiro>.Fail("Não foi possível localizar nenhum voucher válido no CPF " + cpf + "!");

                    
                }
                catch (Exception e)
                {
                    // Catches both provider exceptions and database errors from
                    // ConsultaExistentesUsados, and appends the exception message to the supplier
                    // name.
                    return TradeInResult<VoucherTerceiro>.Fail("Não foi possível realizar a consulta do Voucher na integradora " + config.Fornecedor + "! " + e.Message);
                }
            }
        }

        /// <summary>
        /// Verifica se a credencial informada é ou não válida
        /// </summary>
        /// <param name="fornecedor"></param>
        /// <param name="url"></param>
        /// <param name="usuario"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        public static TradeInResult<VoucherConfiguracao> VerificarCredencial(string fornecedor, string url, string usuario, string senha)
        {
            // Checks a credential set without touching any stored configuration. It succeeds only
            // if the provider can obtain a token with the given url, user and password.
            if (!Provedores.TryGetValue(fornecedor.ToUpper(), out var TradeInProvider))
            {
                return TradeInResult<VoucherConfiguracao>.Fail("Fornecedor não encontrado! " + fornecedor);
            }

            // Id 0, status Ativo and no token or Origem. The empty token forces ExecuteRouter to
            // run Authorize. The null Origem makes SalvarConfiguracao find no target database, so
            // the token obtained here is never written anywhere.
            var config = new VoucherConfiguracao(0, fornecedor, url, usuario, senha, null, null, "Ativo", null, null);
            var TradeIn = TradeInProvider(config);

            try
            {
                // The callback does no HTTP work and just returns true, so only the authorization
                // step can fail. idVoucher is null, so no HTTP log row is written. The method name
                // is passed explicitly for the log tag.
                TradeIn.ExecuteRouter((u, _token) => true, null, "VerificarCredencial");
            }
            catch (Exception e)
            {
                return TradeInResult<VoucherConfiguracao>.Fail(e.Message);
            }

            return TradeInResult<VoucherConfiguracao>.Ok(config);
        }

        /// <summary>
        /// Consultará os vouchers não queimados em todas bases de dados existentes e queimará eles
        /// </summary>
        /// <param name="reprocessar"></param>
        /// <param name="stDatabase"></param>
        public static void ProcessaQueimaVoucher(bool reprocessar = false, string stDatabase = null)
        {
            // Reads the list of tenant databases from the central connection. Each row must carry
            // DataBaseName, Servidor, User and Senha, which QueimaVouchersDataBase reads.
            var connCentralizada = new AcessoBrisania();
            DataTable retorno = connCentralizada.RetornaConnectionStringDTS();
            if (retorno == null || retorno.Rows.Count == 0)
            {
                return;
            }
      
            if (!string.IsNullOrEmpty(stDatabase))
            {
                // Compares DataBaseName with the upper-cased argument, so a stored name only
                // matches if it is already upper case. With no match, Clone gives an empty table
                // with the same columns and the loop below does nothing.
                var items = retorno.AsEnumerable().Where(r => r.Field<string>("DataBaseName") == stDatabase.ToUpper());
                retorno = items.Any() ? items.CopyToDataTable() : retorno.Clone();
            }

            // Up to five databases are processed at once. Each call opens its own connections and
            // catches and logs its own errors, so one failing database does not stop the others.
            Parallel.ForEach(retorno.Rows.Cast<DataRow>(), new ParallelOptions { MaxDegreeOfParallelism = 5 }, item =>
            {
                QueimaVouchersDataBase(reprocessar, item);
            });
        }
        
        /// <summary>
        /// Consultará os vouchers não queimados da base de dados informada e queimará eles
        /// </summary>
        /// <param name="reprocessar"></param>
        /// <param name="connectItem"></param>
        public static void QueimaVouchersDataBase(bool reprocessar, DataRow connectItem)
        {
            // essas duas bases são ignoradas no processamento
            if (new[] { "DTS_WSTIM", "DTS_PORTAL" }.Contains(connectItem["DataBaseName"].ToString()))
            {
                return;
            }

            // This connection only runs the selection query. Each order is then burned through
            // QueimarVouchers, which opens a second connection from the database name.
            using (var connDb = new SqlConnection(Functions.Code.Conexao.GetConnectionFromDataBase(
                    connectItem["Servidor"].ToString(),
                    connectItem["DataBaseName"].ToString(),
                    connectItem["User"].ToString(),
                    connectItem["Senha"].ToString())))
            {
                connDb.Open();
                
                try
                {
                    // The first pass (reprocessar false) picks orders whose vouchers have no log
                    // row at all. Reprocessing picks orders with a log row whose Sucesso is 0.
                    // Those rows come from SalvarHttpContext, which stores Sucesso as "status code
                    // was 200".
                    string where = reprocessar ? "AND vtl.IDVoucher IS NOT NULL AND vtl.Sucesso = 0" : "AND vtl.IDVoucher IS NULL";
                    // Only vouchers not yet Baixado on today's received orders qualify. The
                    // invoice must have status 'E' and be issued on the same day as the order, and
                    // the order must not be a return order.
                    DataTable retorno = fnBanco.execute($@"
                        select pv.tbPedidoVenda_id
                        from Integracoes.tbVoucherTerceiros vt
                        join tbPedidoVenda pv on pv.tbPedidoVenda_id = vt.tbPedidoVenda_id
                        join tbNotaFiscal nf on nf.tbNotaFiscal_id = pv.tbNotaFiscal_id
                        left join Integracoes.tbVoucherTerceirosLog vtl on vtl.IDVOUCHER = vt.IDVoucher
                        where pv.tbPedidoVenda_Recebido = 1 
                            and nf.tbNotaFiscal_Status = 'E'
                            and vt.Baixado = 0 
                            and cast(pv.tbPedidoVenda_DTPedido as date) = cast(GETDATE() AS DATE)
                            and cast(pv.tbPedidoVenda_DTPedido as date) = cast(nf.tbNotaFiscal_DTEmissao AS DATE)
                            and pv.tbPedidoVenda_IDPedidoDevolucao is null
                        {where};", connDb);
                    
                    if (retorno == null)
                    {
                        return;
                    }
                    // Column 0 is the order id. The join to the log table can return one row per
                    // voucher or log entry, so the list is not deduplicated here.
                    var pedidos = retorno.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToList();
                    if (!pedidos.Any())
                    {
                        return;
                    }
                    foreach (int idPedido in pedidos)
                    {
                        // Passes the database name, not this open connection. MudarStatusVouchers
                        // resolves its own connection string through OpenConnection.
                        QueimarVouchers(connectItem["DataBaseName"].ToString(), idPedido);
                    }
                }
                catch (Exception ex)
                {
                    // One failure ends the remaining orders of this database only. The error is
                    // logged with the database name and not rethrown, so Parallel.ForEach
                    // continues with the other databases.
                    Extras.GravarLog("MudarStatusVouchers", "Falha no processamento queima voucher empresa: " + connectItem["DataBaseName"].ToString(), ex);
                }
            }
        }

        /// <summary>
        /// Checks every voucher linked to a sales order. An order with no vouchers passes as
        /// Ok(true), so the caller can go ahead.
        /// </summary>
        public static TradeInResult<bool> ConsultaVoucherValidoPV(string stDatabase, long tbPedidoVenda_Id)
        {
            using (var conn = OpenConnection(stDatabase))
            {
                DataTable retorno = fnBanco.execute($@"select IdVoucher, CPF, NumeroOs, ExternalId, tbConfigVoucherTerceiro_Id [Cfg] from Integracoes.tbVoucherTerceiros with(nolock) where tbPedidoVenda_Id = {tbPedidoVenda_Id}", conn);
                
                if (retorno == null || retorno.Rows.Count == 0)
                {
                    return TradeInResult<bool>.Ok(true);
                }

                return ConsultaVoucherValido(conn, retorno);
            }
        }

        /// <summary>
        /// An empty list returns before any connection is opened. The ids are written straight into
        /// the IN list, so each must be a numeric voucher id.
        /// </summary>
        public static TradeInResult<bool> ConsultaVoucherValidos(string stDataBase, List<long> tradeInIds)
        {
            if (tradeInIds.Count == 0)
            {
                return TradeInResult<bool>.Ok(true);
            }

            using (var conn = OpenConnection(stDataBase))
            {
                DataTable retorno = fnBanco.execute($@"select IdVoucher, CPF, NumeroOs, ExternalId, tbConfigVoucherTerceiro_Id [Cfg] from Integracoes.tbVoucherTerceiros with(nolock) where IDVoucher in ({string.Join(",", tradeInIds)})", conn);
                
                if (retorno == null || retorno.Rows.Count == 0)
                {
                    return TradeInResult<bool>.Ok(true);
                }

                return ConsultaVoucherValido(conn, retorno);
            }
        }
        
        /// <summary>
        /// Shared validation for a set of voucher rows. It groups them by configuration, checks
        /// that each configuration still exists and is active, and asks the supplier whether each
        /// voucher is still usable. It then rejects vouchers whose serial was already used on
        /// another order. The first problem found ends the check with a Fail result.
        /// </summary>
        private static TradeInResult<bool> ConsultaVoucherValido(SqlConnection conn, DataTable retorno)
        {
            // Builds configuration id to voucher list. For example, rows (id 1, Cfg 7), (id 2, Cfg
            // 7) and (id 3, Cfg 9) give {7: [1, 2], 9: [3]}.
            var agrupamento = retorno.Rows.Cast<DataRow>().Aggregate(new Dictionary<long, List<TradeInInfo>>(), (acc, row) =>
                {
                    var vouchers = ConvertTradeIn(row);
                    if (!acc.TryGetValue(vouchers.ConfigId, out var voucherGroup))
                    {
                        acc[vouchers.ConfigId] = voucherGroup = new List<TradeInInfo>();
                    }
                    voucherGroup.Add(vouchers);
                    return acc;
                });

            var configs = ConsultarConfiguracao(conn, agrupamento.Keys.ToList()).ToList();
            // ConsultarConfiguracao returns one row per existing id. If fewer rows come back, at
            // least one voucher points to a configuration that no longer exists.
            if (configs.Count != agrupamento.Count)
            {
                return TradeInResult<bool>.Fail("Verifique os vouchers aplicados, pois não foi identificado a configuração de origem");
            }

            foreach (var config in configs)
            {
                // Status is compared case-insensitively here. This is unlike the SQL filters,
                // which compare against 'Ativo' or 'ATIVO'.
                if (!config.Status.Equals("Ativo", StringComparison.OrdinalIgnoreCase))
                {
                    return TradeInResult<bool>.Fail($"Os voucher(s) relacionado(s) ao Fornecedor {config.Fornecedor}, foram desativados pelo Administrativo!");
                }

                if (Provedores.TryGetValue(config.Fornecedor.ToUpper(), out var TradeInProvider))
                {
                    var TradeIn = TradeInProvider(config);

                    try
                    {
                        foreach (var voucher in agrupamento[config.Id])
                        {
                            // Valido queries the supplier by Cpf and Reference and maps the answer
                            // to Ok, Expired, Invalid or Used. Ok falls through the switch to the
                            // next voucher.
                            var validado = TradeIn.Valido(voucher);
                            if (validado == TradeInIntegracao.TradeInReason.Expired || validado == TradeInIntegracao.TradeInReason.Used)
                            {
                                // Expired or used vouchers are marked Baixado before the Fail is
                                // returned. The burn batch only picks Baixado = 0 rows, so these
                                // are not sent to the supplier again.
                                MudarStatus(conn, new List<long> { voucher.Id }, true);
                            }

                            switch (validado)
                            {
                                case TradeInIntegracao.TradeInReason.Expired: return TradeInResult<bool>.Fail($"O Voucher {voucher.NumeroOs} está expirado");
                                case TradeInIntegracao.TradeInReason.Invalid: return TradeInResult<bool>.Fail($"O Voucher {voucher.NumeroOs} não é válido");
                                case TradeInIntegracao.TradeInReason.Used: return TradeInResult<bool>.Fail($"O Voucher {voucher.NumeroOs} já foi utilizado");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Extras.GravarLog("ConsultaVouchersCPF", config.Fornecedor, e);
                        // Only a TradeInServiceException with Generic false carries its message to
                        // the user. Credential failures, which Authorize flags Generic true, and
                        // all other exceptions get the message without detail.
                        if (e is TradeInServiceException tie && tie.Generic == false)
                        {
                            return TradeInResult<bool>.Fail("Não foi possível realizar a consulta dos Vouchers na integradora " + config.Fornecedor + "! " + e.Message);
                        }
                        else
                        {
                            return TradeInResult<bool>.Fail("Não foi possível realizar a consulta dos Vouchers na integradora " + config.Fornecedor + "! ");
                        }
                    }
                }

                // Runs for every configuration, including suppliers with no registered provider,
                // so the duplicate-serial rule applies even when no remote check was possible.
                var identificados = ConsultaSerialDuplicata(conn, agrupamento[config.Id].Select(x => x.Id));
                var itensIdentificados = agrupamento[config.Id].Where(x => identificados.Contains(x.Id)).ToList();
                if (itensIdentificados.Count > 0)
                {
                    return TradeInResult<bool>.Fail($"O Voucher {itensIdentificados.First().NumeroOs} possui um mesmo serial utilizado em outro pedido de venda!");
                }
            }
            return TradeInResult<bool>.Ok(true);
        }

        /// <summary>
        /// Abre a conexão com a base de dados informada 
        /// </summary>
        /// <param name="stDatabase"></param>
        /// <returns></returns>
        private static SqlConnection OpenConnection(string stDatabase)
        {
            // A newly built SqlConnection is always Closed, so this always opens it. The caller
            // owns the connection and disposes it with using.
            var sqlConnection = new SqlConnection(Functions.Code.Conexao.ConnectionString(stDatabase));
            if (sqlConnection.State != ConnectionState.Open)
            {
                sqlConnection.Open();
            }
            return sqlConnection;
        }
        
        /// <summary>
        /// Builds the list of third-party vouchers a CPF can use on a sale. Each eligible
        /// configuration is checked against the sale items through its conditions. Matching
        /// suppliers are queried, their vouchers are merged per configuration, and vouchers that
        /// are used, expired or already recorded in the database are removed. The result is then
        /// either stored and re-read from the database (automatic registration) or returned
        /// directly, after dropping financing offers the order total cannot cover.
        /// </summary>
        public static TradeInResult<List<VoucherTerceiro>> ConsultaVouchersCPF(string stDatabase, int tbFiliais_Id, int? idConfig, string cpf, bool gerar, bool registroAuto, decimal valorTotalPedido, List<ItensVenda> itensVenda)
        {
            using (var conn = OpenConnection(stDatabase))
            {
                // gerar fills the nfRemessa slot. When gerar is true no EmitirNFRemessa filter
                // applies; when it is false only configurations with EmitirNFRemessa = 0 are
                // returned. registroAuto must equal RegistroVoucherAutomatico.
                List<VoucherConfiguracao> configuracoes = ConsultarConfiguracao(conn, tbFiliais_Id, idConfig, gerar, registroAuto);

                // Acumula o histórico que já retornou dos vouchers
                Dictionary<long, List<VoucherTerceiro>> vouchers = new Dictionary<long, List<VoucherTerceiro>>();
                // Default failure text. It is replaced at the end of a configuration's pass when
                // that pass removed at least one voucher because it was already recorded.
                string mensagem = "Não foi possível localizar nenhum lançamento de voucher para o CPF " + cpf + "!";

                bool possuiVoucherCfg = false;
                // This filter list is reset for each configuration. A later condition keeps
                // narrowing what earlier ones left, and falls back to the full item list only when
                // that result is empty.
                List<ItensVenda> itensVendaFiltrados = new List<ItensVenda>();
                foreach (VoucherConfiguracao voucherConfig in configuracoes)
                {
                    if (Provedores.TryGetValue(voucherConfig.Fornecedor.ToUpper(), out var TradeInProvider))
                    {
                        // Only Fabricante and GrupoEstoque rows filter anything. If a
                        // configuration has conditions but none of those two kinds, the filtered
                        // list stays empty and the configuration is skipped. Example: items A
                        // (manufacturer X, group Y) and B (manufacturer Z) with Fabricante = X
                        // then GrupoEstoque = Y leave [A], so the supplier is queried.
                        var condicoes = ConsultarCondicoes(conn, voucherConfig.Id);
                        if (condicoes.Count > 0)
                        {
                            itensVendaFiltrados = new List<ItensVenda>();
                            foreach (var condicao in condicoes)
                            {
                                if (condicao.Condicao == "Fabricante")
                                {
                                    if (itensVendaFiltrados.Count > 0)
                                    {
                                        itensVendaFiltrados = itensVendaFiltrados.Where(x => x.Fabricante == condicao.Criterio).ToList();
                                    }
                                    else
                                    {
                                        itensVendaFiltrados = itensVenda.Where(x=> x.Fabricante == condicao.Criterio).ToList();
                                    }

                                    // Stops at the first condition that matches no item. The
                                    // configuration then counts as not applicable to this sale.
                                    if (itensVendaFiltrados.Count == 0)
                                    {
                                        break;
                                    }
                                }

                                if (condicao.Condicao == "GrupoEstoque")
                                {
                                    if (itensVendaFiltrados.Count > 0)
                                    {
                                        itensVendaFiltrados = itensVendaFiltrados.Where(x => x.GrupoEstoque == condicao.Criterio).ToList();
                                    }
                                    else
                                    {
                                        itensVendaFiltrados = itensVenda.Where(x => x.GrupoEstoque == condicao.Criterio).ToList();
                                    }

                                    if (itensVendaFiltrados.Count == 0)
                                    {
                                        break;
                                    }
                                }
                            }

                            // A configuration applies only when at least one sale item survived
                            // all its conditions.
                            possuiVoucherCfg = itensVendaFiltrados.Count > 0;
                        }
                        else
                        {
                            // A configuration with no condition rows applies to every sale.
                            possuiVoucherCfg = true;
                        }

                        if (possuiVoucherCfg)
                        {
                            var TradeIn = TradeInProvider(voucherConfig);
                            try
                            {
                                if (!vouchers.TryGetValue(voucherConfig.Id, out var vouchersGroup))
                                {
                                    vouchers[voucherConfig.Id] = vouchersGroup = new List<VoucherTerceiro>();
                                }

                                // ConsultarVouchers has already stamped ConfigId and the supplier
                                // names, and cleaned the CPF, phone, CEP and CNPJ, on each
                                // voucher.
                                var items = TradeIn.ConsultarVouchers(cpf);
                                foreach (var voucherItem in items)
                                {
                                    // Matches by IdReference, ignoring case. A used or expired
                                    // supplier entry removes any earlier copy, and a valid one is
                                    // added only once, so repeated entries from the supplier
                                    // collapse into one.
                                    var voucher = vouchersGroup.FirstOrDefault(x => x.IdReference.Equals(voucherItem.IdReference, StringComparison.OrdinalIgnoreCase));
                                    if (voucherItem.Usado || (voucherItem.ValidadeCredito.HasValue && voucherItem.ValidadeCredito < DateTime.Now))
                                    {
                                        vouchersGroup.Remove(voucher);
                                    }
                                    else if (voucher == null)
                                    {
                                        vouchersGroup.Add(voucherItem);
                                    }
                                }

                                // Returns ISNULL(ExternalId, NumeroOs) of matching database rows.
                                // When gerar is false a row counts only if it has no order, is not
                                // Baixado, or shares its serial with another order's voucher
                                // within 30 days. When gerar is true every matching row counts.
                                var usados = ConsultaExistentesUsados(conn, items.Select(x => x.IdReference), voucherConfig.Id, gerar).ToList();

                                // Captura quantos vouchers existem antes de remover 
                                int quantAntesRemocao = vouchersGroup.Count;

                                // remove os vouchers que estão localizados na base como usados
                                vouchersGroup.RemoveAll(x => usados.Any(y => y.Equals(x.IdReference, StringComparison.OrdinalIgnoreCase)));

                                // identifica se realmente foi removido algum voucher pela verificação por comparação
                                bool RemoveuPorComparacao = quantAntesRemocao > vouchersGroup.Count;

                                // remove os vouchers que não foram encontrados no CPF ou que a data de trade-in expirou
                                vouchersGroup.RemoveAll(x => !items.Any(y => y.IdReference.Equals(x.IdReference, StringComparison.OrdinalIgnoreCase)) || x.Usado || x.ValidadeCredito < DateTime.Now);

                                // Stores the pruned list back under the configuration id.
                                vouchers[voucherConfig.Id] = vouchersGroup;

                                if (RemoveuPorComparacao)
                                    mensagem = "Todos os vouchers para esse CPF já foram gerados!";
                            }
                            catch (TradeInServiceException)
                            {
                                return TradeInResult<List<VoucherTerceiro>>.Fail("Não foi possível realizar a consulta dos Vouchers na integradora " + voucherConfig.Fornecedor + "! ");
                            }
                            catch (Exception e)
                            {
                                Extras.GravarLog("ConsultaVouchersCPF", voucherConfig.Fornecedor, e);
                                return TradeInResult<List<VoucherTerceiro>>.Fail("Não foi possível realizar a consulta dos Vouchers na integradora " + voucherConfig.Fornecedor + "! ");
                            }
                        }
                    }
                }
                // For automatic registration the supplier vouchers are inserted first. The answer
                // is then read back from the database with liberado true, so the financing filter
                // below is not applied on this path.
                if (registroAuto && !gerar)
                {
                    Gravar(conn, vouchers);
                    var listaDeVoucher = ConsultaVoucherBanco(conn, tbFiliais_Id, cpf, true).ToList();
                    return TradeInResult<List<VoucherTerceiro>>.Ok(listaDeVoucher);
                }

                var lista = vouchers.SelectMany(x => x.Value).ToList();

                // Tratando retorno do trade in para ser apresentado para o cliente na tela de credito voucher terceiro
                // remove os vouchers de financiamento onde o valor total do pedido menos a entrada for menor que o valor do financiamento. Caso o seja, ok o financiamento
                lista = lista.Where(v =>
                v.Finalidade != "Financiamento" || valorTotalPedido >= (v.ValorCredito + v.ValorEntrada)
                ).ToList();

                // An empty list is an error only when vouchers are being generated. A plain lookup
                // returns an empty Ok list.
                if (gerar && lista.Count == 0)
                {
                    return TradeInResult<List<VoucherTerceiro>>.Fail(mensagem);
                }
                return TradeInResult<List<VoucherTerceiro>>.Ok(lista);
            }
        }

        public static void RestaurarVouchers(string stDatabase, long idPedido)
        {
            // Undo of a burn: asks each supplier to restore the order's vouchers, then resets
            // Baixado to 0 for those it confirmed.
            MudarStatusVouchers(stDatabase, idPedido, false);
        }

        public static void QueimarVouchers(string stDatabase, long idPedido)
        {
            // Called for each order selected by the daily burn batch. It can also be called for a
            // single order.
            MudarStatusVouchers(stDatabase, idPedido, true);
        }

        private static void MudarStatusVouchers(string stDatabase, long tbPedidoVenda_Id, bool queimado)
        {
            // Opens a dedicated connection from the database name, which lets the batch and other
            // callers run without sharing a connection.
            using (var conn = OpenConnection(stDatabase))
            {
                MudarStatusVouchers(conn, tbPedidoVenda_Id, queimado);
            }
        }

        private static void MudarStatusVouchers(SqlConnection conn, long tbPedidoVenda_Id, bool queimado)
        {
            // Loads every voucher row of the order regardless of Baixado, so a restore also
            // reaches vouchers that were already burned.
            DataTable voucherPedidos = fnBanco.execute("select IdVoucher, CPF, NumeroOs, ExternalId, tbConfigVoucherTerceiro_Id [Cfg] from Integracoes.tbVoucherTerceiros with(nolock) where tbPedidoVenda_id = " + tbPedidoVenda_Id, conn);

            if (voucherPedidos == null || voucherPedidos.Rows.Count == 0)
            {
                return;
            }

            var agrupamento = voucherPedidos.Rows.Cast<DataRow>().Aggregate(new Dictionary<long, List<TradeInInfo>>(), (acc, row) =>
            {
                var vouchers = ConvertTradeIn(row);
                if (!acc.TryGetValue(vouchers.ConfigId, out var voucherGroup))
                {
                    acc[vouchers.ConfigId] = voucherGroup = new List<TradeInInfo>();
                }
                voucherGroup.Add(vouchers);
                return acc;
            });

            // Configurations are loaded by id without a status filter, so vouchers of inactive
            // configurations are still burned or restored.
            var configs = ConsultarConfiguracao(conn, agrupamento.Keys.ToList());

            var idsComSucesso = new List<long>();
            foreach (var config in configs)
            {
                // Configurations whose supplier has no registered provider are skipped, and their
                // vouchers keep their current Baixado value.
                if (Provedores.TryGetValue(config.Fornecedor.ToUpper(), out var TradeInProvider))
                {
                    var TradeIn = TradeInProvider(config);

                    try
                    {
                        foreach (var item in agrupamento[config.Id])
                        {
                            // A false result leaves the voucher out of the update, so a burn that
                            // is not confirmed stays Baixado = 0 and can be picked up again later.
                            if (queimado ? TradeIn.Queimar(item, conn) : TradeIn.Restaurar(item))
                            {
                                idsComSucesso.Add(item.Id);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // One supplier's exception stops its remaining vouchers only. The ids
                        // already confirmed, from this and other suppliers, are still written
                        // below.
                        Extras.GravarLog("QueimarVouchers", config.Fornecedor, e);
                    }
                }
            }

            // Only vouchers the supplier confirmed change status. An empty list leaves the table
            // untouched.
            MudarStatus(conn, idsComSucesso, queimado);
        }

        #region Banco de Dados

        /// <summary>
        /// Reads a nullable column by name. A NULL string becomes "" and any other NULL becomes
        /// default(E), such as 0 or false. GetFieldValue does not convert types, so E must match
        /// the column's CLR type exactly.
        /// </summary>
        private static E LerCampo<E>(string coluna, SqlDataReader reader)
        {
            int ordenado = reader.GetOrdinal(coluna);
            if (reader.IsDBNull(ordenado) && typeof(E) == typeof(string)) return (E)(object)string.Empty;
            else if (!reader.IsDBNull(ordenado))
            {
                return reader.GetFieldValue<E>(ordenado);
            }
            return default;
        }

        /// <summary>
        /// Reads every row through the converter and drops null results. The reader is disposed
        /// here, while the connection stays open for the caller.
        /// </summary>
        private static List<T> LerConteudo<T>(SqlCommand cmd, Func<SqlDataReader, T> converter)
        {
            using (var reader = cmd.ExecuteReader())
            {
                var items = new List<T>(4);
                while (reader.Read())
                {
                    T item = converter(reader);
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
                return items;
            }
        }

        /// <summary>
        /// Returns the voucher ids among orders whose CPF and serial match another voucher that is
        /// already linked to a sales order. That other voucher's DataSinistro must fall on the same
        /// day or up to 30 days after this one's.
        /// </summary>
        static IEnumerable<long> ConsultaSerialDuplicata(SqlConnection connection, IEnumerable<long> orders)
        {
            // An empty input returns at once, because the query would otherwise contain an empty
            // IN list.
            if (orders.Count() == 0)
            {
                return Array.Empty<long>();
            }

            // One named parameter per id. Three ids give "@p0,@p1,@p2", and the loop below binds
            // them in the same order.
            var parametros = string.Join(",", Enumerable.Range(0, orders.Count()).Select(x => "@p" + x));
            using (var cmd = new SqlCommand($@"SELECT
                    IDVoucher
                    From Integracoes.tbVoucherTerceiros vt with(nolock) 
                    Where IDVoucher in ({parametros}) 
                      and exists (Select 1 From Integracoes.tbVoucherTerceiros vt2 with(nolock) where vt2.CPF = vt.CPF and vt2.Serial = vt.Serial and vt2.tbPedidoVenda_Id is not null and vt2.DataSinistro between vt.DataSinistro and dateadd(dd, 30, vt.DataSinistro) and vt2.IdVoucher <> vt.IdVoucher);", connection))
            {
                int i = 0;
                foreach (var order in orders)
                {
                    cmd.Parameters.AddWithValue("@p" + i++, order);
                }

                return LerConteudo(cmd, x => x.IsDBNull(0) ? 0 : x.GetInt64(0));
            }
        }

        /// <summary>
        /// Finds which supplier references already exist in tbVoucherTerceiros and returns them as
        /// ISNULL(ExternalId, NumeroOs), so callers can compare them with IdReference.
        /// </summary>
        static IEnumerable<string> ConsultaExistentesUsados(SqlConnection connection, IEnumerable<string> orders, long idConfig, bool paraGerar)
        {
            if (orders.Count() == 0)
            {
                return Array.Empty<string>();
            }

            // The same parameter list is used twice in the SQL, for ExternalId and for NumeroOs.
            // Each @pN is bound once and read by both IN lists.
            var parametros = string.Join(",", Enumerable.Range(0, orders.Count()).Select(x => "@p" + x));
            using (var cmd = new SqlCommand($@"SELECT
                    ISNULL(ExternalId, NumeroOs)
                    From Integracoes.tbVoucherTerceiros vt with(nolock) 
                    Join Integracoes.tbConfigVoucherTerceiros cvt with(nolock) on cvt.Id = vt.tbConfigVoucherTerceiro_Id
                    Left join tbNotaFiscal nf with(nolock) on nf.tbNotaFiscal_Id = vt.tbNotaFiscal_Id
                    Where (vt.ExternalId in ({parametros}) or vt.NumeroOs in ({parametros})) 
                          and (cvt.Id = {idConfig} or exists (select 1 from Integracoes.tbConfigVoucherTerceiros similar with(nolock)
                                                                where similar.NomeVoucher = cvt.NomeVoucher 
                                                                and similar.UrlProducao = cvt.UrlProducao
                                                                and similar.Usuario = cvt.Usuario
                                                                and similar.Senha = cvt.Senha))
                          and (
                                {(paraGerar ? 1 : 0)} = 1 
                                or tbPedidoVenda_Id is null 
                                or Baixado <> 1
                                or exists (Select 1 From Integracoes.tbVoucherTerceiros vt2 with(nolock) where vt2.CPF = vt.CPF and vt2.Serial = vt.Serial and vt2.tbPedidoVenda_Id is not null and vt2.DataSinistro between vt.DataSinistro and dateadd(dd, 30, vt.DataSinistro) and vt2.IdVoucher <> vt.IdVoucher)
                          );", connection))
            {
                int i = 0;
                foreach (var order in orders)
                {
                    cmd.Parameters.AddWithValue("@p" + i++, order);
                }

                return LerConteudo(cmd, x => x.IsDBNull(0) ? string.Empty : x.GetString(0));
            }
        }

        /// <summary>
        /// Iterator over the branch's free vouchers for a CPF. The command and reader live until
        /// enumeration ends, so the caller must enumerate while the connection is open; the one
        /// caller materializes the list with ToList.
        /// </summary>
        private static IEnumerable<VoucherTerceiro> ConsultaVoucherBanco(SqlConnection sqlConnection, int tbFiliais_Id, string cpf, bool liberado)
        {
            using (var cmd = new SqlCommand(@"SELECT
                    cvt.NomeVoucher,
                    IDVoucher,

                    ExternalId,
                    NumeroOs,
                    
                    CodProduto,
                    Modelo,
                    Marca,
                    Serial,

                    CPF,
                    Nome,
                    Telefone,
                    Celular,

                    CEP,
                    Endereco,
                    Bairro,
                    Numero,
                    Complemento,
                    Cidade,
                    UF,

                    ValorNF,
                    ValorTroca,
                    DataCredito,


                    DataSinistro,
                    Baixado,
                    ValorEntrada,
                    tbConfigVoucherTerceiro_id

                    From Integracoes.tbVoucherTerceiros vt with(nolock) 
                    Join Integracoes.tbConfigVoucherTerceiros cvt with(nolock) on cvt.Id = vt.tbConfigVoucherTerceiro_Id
                    Left join tbNotaFiscal nf with(nolock) on nf.tbNotaFiscal_Id = vt.tbNotaFiscal_Id
                    Where vt.cpf = @cpf 
                      and Baixado = 0 
                      and tbPedidoVenda_Id is null
                      and (@liberado = 0 or nf.tbNotaFiscal_id is null or nf.tbNotaFiscal_Status = 'E')
                      and not exists (Select 1 From Integracoes.tbVoucherTerceiros vt2 with(nolock) where vt2.CPF = @cpf and vt2.Serial = vt.Serial and vt2.tbPedidoVenda_Id is not null and vt2.DataSinistro between vt.DataSinistro and dateadd(dd, 30, vt.DataSinistro) and vt2.IdVoucher <> vt.IdVoucher)
                      and ((cvt.tbFiliais_id = @filial and cvt.Status = 'ATIVO') or exists (select 1 from Integracoes.tbConfigVoucherTerceiros similar with(nolock)
                                                                where similar.NomeVoucher = cvt.NomeVoucher 
                                                                and similar.UrlProducao = cvt.UrlProducao
                                                                and similar.Usuario = cvt.Usuario
                                                                and similar.Senha = cvt.Senha 
                                                                and similar.tbFiliais_id = @filial 
                                                                and similar.Status = 'ATIVO'));
                    ", sqlConnection))
            {
                cmd.Parameters.AddWithValue("@filial", tbFiliais_Id);
                cmd.Parameters.AddWithValue("@cpf", cpf);
                cmd.Parameters.AddWithValue("@liberado", liberado);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var cod = LerCampo<string>("NomeVoucher", reader);
                        var fornecedor = cod;
                        // Uses the stored name without upper-casing. Only names already stored in
                        // the key's exact case map to a provider; others keep the raw name as
                        // Fornecedor.
                        if (Provedores.TryGetValue(cod, out var provider))
                        {
                            fornecedor = provider(null).Fornecedor;
                        }
                        // ValorTroca becomes ValorCredito and ValorNF becomes PrecoCompra, with
                        // NULL read as 0. A NULL DataCredito becomes the current time, and Baixado
                        // maps to Usado. The query reads no expiry column, so ValidadeCredito is
                        // left unset.
                        var voucher = new VoucherTerceiro
                        {
                            Id = LerCampo<long>("IDVoucher", reader),
                            ConfigId = LerCampo<int>("tbConfigVoucherTerceiro_id", reader),

                            CNPJLoja = null,
                            NumeroOrdem = LerCampo<string>("NumeroOs", reader),
                            ExternalId = LerCampo<string>("ExternalId", reader),

                            Telefone = LerCampo<string>("Telefone", reader),
                            CPFCnpj = LerCampo<string>("CPF", reader),
                            Nome = LerCampo<string>("Nome", reader),

                            CEP = LerCampo<string>("CEP", reader),
                            Bairro = LerCampo<string>("Bairro", reader),
                            Logradouro = LerCampo<string>("Endereco", reader),
                            Complemento = LerCampo<string>("Complemento", reader),
                            NumeroEndereco = LerCampo<string>("Numero", reader),
                            Cidade = LerCampo<string>("Cidade", reader),
                            UF = LerCampo<string>("UF", reader),

                            ValorCredito = reader.IsDBNull(reader.GetOrdinal("ValorTroca")) ? 0 : reader.GetFieldValue<decimal>(reader.GetOrdinal("ValorTroca")),
                            PrecoCompra = reader.IsDBNull(reader.GetOrdinal("ValorNF")) ? 0 : reader.GetFieldValue<decimal>(reader.GetOrdinal("ValorNF")),
                            DataCredito = reader.IsDBNull(reader.GetOrdinal("DataCredito")) ? DateTime.Now : reader.GetFieldValue<DateTime>(reader.GetOrdinal("DataCredito")),

                            Serial = LerCampo<string>("Serial", reader),
                            Modelo = LerCampo<string>("Modelo", reader),
                            Marca = LerCampo<string>("Marca", reader),
                            Referencia = LerCampo<string>("CodProduto", reader),

                            Usado = LerCampo<bool>("Baixado", reader),

                            CodigoFornecedor = cod,
                            Fornecedor = fornecedor,

                            ValorEntrada = LerCampo<decimal>("ValorEntrada", reader)
                        };
                        // Each row is yielded as soon as it is read, so the caller sees vouchers
                        // lazily.
                        yield return voucher;
                    }
                }
            }
        }


        /// <summary>
        /// Inserts supplier vouchers that are not yet recorded. The MERGE has only a "not matched"
        /// branch, so rows already matching by CPF, by NumeroOs or ExternalId, and by the same or a
        /// similar configuration are left unchanged.
        /// </summary>
        private static void Gravar(SqlConnection connection, Dictionary<long, List<VoucherTerceiro>> vouchers)
        {
            const string cmdValoresEsperados = @"Merge into Integracoes.tbVoucherTerceiros as tgt
                            Using (select 
                                @IdConfig [ConfigId],
                                @CNPJLoja [CNPJLoja], 
                                @NumeroOrdem [NumeroOs], 
                                @ExternalId [ExternalId], 
                                @CPFCnpj [CPF], 
                                @Nome [Nome], 
                                @Telefone [Telefone], 
                                @CEP [CEP], 
                                @NumeroEndereco [Numero], 
                                @Logradouro [Endereco], 
                                @Complemento [Complemento], 
                                @Bairro [Bairro], 
                                @Cidade [Cidade], 
                                @UF [UF], 
                                @Serial [Serial], 
                                @PrecoCompra [PrecoCompra], 
                                @DataCredito [DataSinistro], 
                                @ValidadeCredito [Validade], 
                                @ValorCredito [ValorTroca], 
                                @Modelo [Modelo], 
                                @Marca [Marca],
                                @Referencia [Referencia],
                                @ValorEntrada [ValorEntrada]
                            ) as src
                            On tgt.Cpf = src.CPF
                               and (tgt.NumeroOs = src.NumeroOs or tgt.ExternalId = src.ExternalId) 
                               and (tgt.tbConfigVoucherTerceiro_id = src.ConfigId
                                 or tgt.tbConfigVoucherTerceiro_id in (select similar.Id from Integracoes.tbConfigVoucherTerceiros cvt with(nolock)
                                                                       left join Integracoes.tbConfigVoucherTerceiros similar with(nolock) 
                                                                                    on similar.NomeVoucher = cvt.NomeVoucher 
                                                                                    and similar.UrlProducao = cvt.UrlProducao
                                                                                    and similar.Usuario = cvt.Usuario
                                                                                    and similar.Senha = cvt.Senha
                                                                        where cvt.Id = src.ConfigId))
                            When not matched then
                                Insert (DataSinistro, NumeroOs, Marca, Modelo, ValorNF, ValorTroca, CPF, Nome, Endereco, Numero, Complemento, CEP, Cidade, UF, Telefone, Celular, Baixado, tbConfigVoucherTerceiro_Id, tbVoucherTerceiros_ResgateCredito, ExternalId, Serial, CodProduto, ValorEntrada)
                                Values (src.DataSinistro, src.NumeroOs, src.Marca, src.Modelo, src.ValorTroca, src.ValorTroca, src.CPF, src.Nome, src.Endereco, src.Numero, src.Complemento, src.CEP, src.Cidade, src.UF, src.Telefone, src.Telefone, 0, src.ConfigId, 'Voucher', src.ExternalId, src.Serial, src.Referencia, src.ValorEntrada);";

            using (var cmd = new SqlCommand(cmdValoresEsperados))
            {
                cmd.Connection = connection;
                // The configuration id comes from the dictionary key rather than from the voucher,
                // so it is bound separately from the reflected properties.
                var IdConfig = cmd.Parameters.AddWithValue("@IdConfig", DBNull.Value);

                // One parameter per public instance property of VoucherTerceiro, named
                // @PropertyName. Every @name used in the MERGE must keep matching a property name;
                // otherwise execution fails with an undeclared variable.
                var propVouchers = typeof(VoucherTerceiro).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetField);
                var funcoes = new List<Action<VoucherTerceiro>>();
                foreach (var item in propVouchers)
                {
                    var parameter = cmd.Parameters.AddWithValue($"@{item.Name}", DBNull.Value);
                    // Each closure captures its own parameter and property, because C# creates a
                    // new foreach variable per iteration. Calling all closures copies one voucher
                    // into the parameters, with null sent as DBNull.
                    funcoes.Add(e =>
                    {
                        parameter.Value = item.GetValue(e) ?? DBNull.Value;
                    });
                }

                foreach (var voucherByConfig in vouchers)
                {
                    // The try covers one configuration's group. A failing row stops the rest of
                    // that group, while other configurations are still written, and the error is
                    // only logged.
                    try
                    {
                        foreach (var voucher in voucherByConfig.Value)
                        {
                            IdConfig.Value = voucherByConfig.Key;
                            funcoes.ForEach(f => f(voucher));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception exc)
                    {
                        Extras.GravarLog("GravarVouchers", $"[{connection.Database}]", exc);
                    }
                }
            }
        }

        /// <summary>
        /// Sets Baixado to 1 for a burn or 0 for a restore. The ids are written into the IN list,
        /// so an empty list must return first, as it does here.
        /// </summary>
        protected static void MudarStatus(SqlConnection connection, List<long> vouchers, bool queimado)
        {
            if (vouchers.Count == 0)
            {
                return;
            }
            using (var cmd = new SqlCommand($"Update Integracoes.tbVoucherTerceiros set Baixado = @v where IdVoucher in ({string.Join(", ", vouchers)})"))
            {
                cmd.Connection = connection;
                cmd.Parameters.AddWithValue("@v", queimado ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps a voucher row selected with the Cfg alias. NULL ExternalId or NumeroOs become ""
        /// through DBNull.ToString, while a NULL IdVoucher or Cfg makes Convert throw.
        /// </summary>
        private static TradeInInfo ConvertTradeIn(DataRow row) =>
            new TradeInInfo
            {
                Id = Convert.ToInt64(row["IdVoucher"]),
                ConfigId = Convert.ToInt64(row["Cfg"]),
                Cpf = row["CPF"].ToString(),
                ExternalId = row["ExternalId"].ToString(),
                NumeroOs = row["NumeroOs"].ToString()
            };

        /// <summary>
        /// Expects the configuration query's column layout: an int Id in column 0, then the aliased
        /// names. NULL text columns become "", which is why token checks elsewhere use
        /// IsNullOrWhiteSpace.
        /// </summary>
        private static VoucherConfiguracao ConverterVoucherConfig(SqlDataReader reader)
        {
            var id = reader.GetFieldValue<int>(0);
            string nome = reader["Fornecedor"].ToString();
            string url = reader["Url"].ToString();
            string usuario = reader["Usuario"].ToString();
            string senha = reader["Senha"].ToString();
            string token = reader["Token"].ToString();
            string tokenRefresh = reader["TokenRefresh"].ToString();
            string status = reader["Status"].ToString();
            DateTime? validade;
            if (reader["Validade"] != DBNull.Value)
            {
                validade = (DateTime?)reader["Validade"];
            }
            else
            {
                validade = null;
            }
            // Origem is db_name() of the database the row was read from. SalvarConfiguracao and
            // SalvarHttpContext use it to write back to that same database.
            return new VoucherConfiguracao(id, nome, url, usuario, senha, token, tokenRefresh, status, validade, reader["Origem"].ToString());
        }

        private static tbConfigVoucherTerceiroCondicoes ConverterCondicao(SqlDataReader reader)
        {
            // Column 0 must be the int condition id. A NULL Condicao or Criterio becomes "", which
            // matches neither condition type, so such a row filters nothing.
            return new tbConfigVoucherTerceiroCondicoes(
                                reader.GetFieldValue<int>(0), // ConfigVoucherTerceiroCondicao_Id
                                Convert.ToInt64(reader["tbConfigVoucherTerceiro_id"]), // tbConfigVoucherTerceiro_id
                                reader["Condicao"]?.ToString(), // Condicao
                                reader["Criterio"]?.ToString() // Criterio
                            );
        }

        private static DetalheItensVenda ConverterItemVenda(SqlDataReader reader)
        {
            // One entry per serial of a sale item. Downstream, the financing burn sends its Imei,
            // NumeroNF, SerieNF and EAN.
            return new DetalheItensVenda(
                        reader["GrupoEstoque"]?.ToString().ToString(),
                        reader["Fabricante"]?.ToString().ToString(),
                        reader["EAN"]?.ToString().ToString(),
                        reader["Imei"]?.ToString().ToString(),
                        reader["NumeroNF"]?.ToString().ToString(),
                        reader["SerieNF"]?.ToString().ToString()
                        );
        }

        /// <summary>
        /// Loads configurations by id without filtering on status. The ids are written into the IN
        /// list, so callers must pass at least one; each caller here passes ids taken from
        /// non-empty results.
        /// </summary>
        protected static List<VoucherConfiguracao> ConsultarConfiguracao(SqlConnection connection, List<long> configuracoes)
        {
            using (var cmd = new SqlCommand($@"
                    select 
                        cvt.Id, 
                        cvt.NomeVoucher [Fornecedor], 
                        cvt.UrlProducao [Url], 
                        cvt.Usuario, 
                        cvt.Senha, 
                        cvt.ChaveAutenticaoProducao [Token], 
                        cvt.ChaveRefreshProducao [TokenRefresh], 
                        cvt.tbConfigVoucherTerceiros_ValidadeToken [Validade], 
                        cvt.Status, 
                        db_name() [Origem]
                    from Integracoes.tbConfigVoucherTerceiros cvt with(nolock)
                    where cvt.Id in ({string.Join(",", configuracoes)})", connection))
            {
                return LerConteudo(cmd, ConverterVoucherConfig);
            }
        }

        /// <summary>
        /// Returns the configuration's item conditions in no particular order. Callers apply them
        /// one after another.
        /// </summary>
        protected static List<tbConfigVoucherTerceiroCondicoes> ConsultarCondicoes(SqlConnection connection, long configId)
        {
            using (var cmd = new SqlCommand($@"
                    select 
                        ConfigVoucherTerceiroCondicao_Id,
                        tbConfigVoucherTerceiro_id [tbConfigVoucherTerceiro_id],
                        Condicao [Condicao],
                        Criterio [Criterio]
                    from Integracoes.tbConfigVoucherTerceiroCondicoes with(nolock)
                    where tbConfigVoucherTerceiro_id = @configId", connection))
            {
                cmd.Parameters.AddWithValue("@configId", configId);
                return LerConteudo(cmd, ConverterCondicao);
            }
        }

        /// <summary>
        /// The inner joins keep only items that have a serial, a stock group and a manufacturer,
        /// and whose order has an invoice. Other items never reach the financing burn.
        /// </summary>
        protected static List<DetalheItensVenda> ConsultarItensVenda(SqlConnection connection, long pedidoVendaId)
        {
            const string consulta = @"select 
                                                        ef.tbEstoqueFicha_EAN [EAN],
                                                        es.tbEstoqueSeriais_Serial [Imei],
                                                        efa.tbEstoqueFabricante_Descricao [Fabricante],
                                                        eg.tbEstoqueGrupo_Tipo [GrupoEstoque],
                                                        nf.tbNotaFiscal_NotaFiscal [NumeroNF],
                                                        nf.tbNotaFiscal_Serie [SerieNF]
                                                    from tbPedidoVenda pv
                                                    join tbPedidoVendaItem pvi 
                                                        on pvi.tbPedidoVenda_id = pv.tbPedidoVenda_id
                                                    join tbEstoqueFicha ef 
                                                        on ef.tbEstoqueFicha_id = pvi.tbEstoqueFicha_id
                                                    join tbEstoqueGrupo eg 
                                                        on eg.tbEstoqueGrupo_id = ef.tbEstoqueGrupo_id
                                                    join tbEstoqueFabricante efa 
                                                        on efa.tbEstoqueFabricante_id = ef.tbEstoqueFabricante_id
                                                    join tbPedidoVendaSeriais pvs 
                                                        on pvs.tbPedidoVendaItem_Id = pvi.tbPedidoVendaItem_Id
                                                    join tbEstoqueSeriais es 
                                                        on es.tbEstoqueSeriais_id = pvs.tbEstoqueSeriais_id
                                                    join tbNotaFiscal nf 
                                                        on nf.tbNotaFiscal_id = pv.tbNotaFiscal_id
                                                    where pv.tbPedidoVenda_id = @pedidoVendaId";
            using (var cmd = new SqlCommand(consulta, connection))
            {
                cmd.Parameters.AddWithValue("@pedidoVendaId", pedidoVendaId);
                return LerConteudo(cmd, ConverterItemVenda);
            }
        }

        /// <summary>
        /// Busca as configurações não queimadas para consumo do trade-in
        /// </summary>
        /// <param name="tbFiliais_Id">IdFilial</param>
        /// <param name="idConfig">Id da configuração de trade-in</param>
        /// <param name="nfRemessa">Se a NFRemessa é emitida pelo fornecedor de trade-in</param>
        /// <param name="registroAuto">Registra a consulta no histórico ao invés de registrar no voucher o mesmo</param>
        /// <returns></returns>
        protected static List<VoucherConfiguracao> ConsultarConfiguracao(SqlConnection connection, int tbFiliais_Id, int? idConfig, bool nfRemessa, bool registroAuto)
        {
            // ROW_NUMBER keeps only the highest Id per NomeVoucher, Usuario and Senha. For
            // example, configurations 10 and 12 with the same credentials at a branch return only
            // 12, so a supplier account is queried once.
            using (var cmd = new SqlCommand(@"
                    With src as (
                        select 
                            cvt.Id, 
                            cvt.NomeVoucher [Fornecedor], 
                            cvt.UrlProducao [Url], 
                            cvt.Usuario, 
                            cvt.Senha, 
                            cvt.ChaveAutenticaoProducao [Token], 
                            cvt.ChaveRefreshProducao [TokenRefresh], 
                            cvt.tbConfigVoucherTerceiros_ValidadeToken [Validade], 
                            cvt.Status, 
                            ROW_NUMBER() over (partition by cvt.NomeVoucher, cvt.Usuario, cvt.Senha order by cvt.Id desc) as N, db_name() [Origem]
                        from Integracoes.tbConfigVoucherTerceiros cvt with(nolock)
                        where 
                            cvt.tbFiliais_id = @FilialId 
                            and (cvt.tbConfigVoucherTerceiros_Finalidade = 'TradeIn' or cvt.tbConfigVoucherTerceiros_Finalidade = 'Financiamento') 
                            and cvt.Status = 'Ativo' 
                            and @IdConfig in (0, cvt.Id)
                            and (@NfRemessa = 1 or cvt.EmitirNFRemessa = @NfRemessa) 
                            and cvt.RegistroVoucherAutomatico = @Consultado)
	                    select * from src where N = 1;", connection))
            {
                // An idConfig of null becomes 0, and @IdConfig in (0, cvt.Id) then accepts every
                // configuration of the branch.
                cmd.Parameters.AddWithValue("@IdConfig", idConfig ?? 0);
                cmd.Parameters.AddWithValue("@FilialId", tbFiliais_Id);
                // When @NfRemessa is 1 the EmitirNFRemessa filter is disabled. When it is 0, only
                // configurations with EmitirNFRemessa = 0 pass.
                cmd.Parameters.AddWithValue("@NfRemessa", nfRemessa);
                cmd.Parameters.AddWithValue("@Consultado", registroAuto);
                
                return LerConteudo(cmd, ConverterVoucherConfig);
            }
        }

        protected static void SalvarConfiguracao(VoucherConfiguracao configuracao)
        {
            SalvarConfiguracao(new[] { configuracao });
        }

        /// <summary>
        /// Writes renewed tokens back to the database named by the first configuration that has an
        /// Origem. With no Origem, as for the transient configuration built in VerificarCredencial,
        /// nothing is written.
        /// </summary>
        protected static void SalvarConfiguracao(IEnumerable<VoucherConfiguracao> configuracoes)
        {
            var cfg = configuracoes.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Origem));
            if (cfg == null)
            {
                return;
            }

            using (var con = OpenConnection(cfg.Origem))
            {
                foreach (var configuracao in configuracoes)
                {
                    // Only configurations reporting IsModificado are written, and untouched ones
                    // cost no round trip.
                    if (configuracao.IsModificado)
                    {
                        // Also updates every configuration with the same name, URL, user and
                        // password, so all branches sharing a supplier account pick up the same
                        // token.
                        using (var cmd = new SqlCommand($@"Update Integracoes.tbConfigVoucherTerceiros 
                                                    set ChaveAutenticaoProducao = @token, ChaveRefreshProducao = @tokenRefresh, tbConfigVoucherTerceiros_ValidadeToken = @validade
                                                    where Id = @id 
                                                          Or (NomeVoucher = @fornecedor and URLProducao = @url and Usuario = @usuario and Senha = @senha);", con))
                        {
                            cmd.Parameters.AddWithValue("@id", configuracao.Id);
                            // Blank tokens and a missing Validade are stored as NULL rather than
                            // as empty values.
                            cmd.Parameters.AddWithValue("@token", !string.IsNullOrWhiteSpace(configuracao.Token) ? (object)configuracao.Token : DBNull.Value);
                            cmd.Parameters.AddWithValue("@tokenRefresh", !string.IsNullOrWhiteSpace(configuracao.TokenRefresh) ? (object)configuracao.TokenRefresh : DBNull.Value);
                            cmd.Parameters.AddWithValue("@validade", configuracao.Validade.HasValue ? (object)configuracao.Validade.Value : DBNull.Value);
                            cmd.Parameters.AddWithValue("@fornecedor", configuracao.Fornecedor);
                            cmd.Parameters.AddWithValue("@url", configuracao.Url);
                            cmd.Parameters.AddWithValue("@usuario", configuracao.Usuario);
                            cmd.Parameters.AddWithValue("@senha", configuracao.Senha);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one tbVoucherTerceirosLog row per HTTP exchange captured during a supplier call.
        /// Sucesso is true only for status 200, and QueimaVouchersDataBase reads it when
        /// reprocessing.
        /// </summary>
        protected static void SalvarHttpContext(VoucherConfiguracao configuracao, long idVoucher, HttpScopeContext context)
        {
            if (configuracao == null || string.IsNullOrWhiteSpace(configuracao.Origem))
            {
                return;
            }
            using (var conn = OpenConnection(configuracao.Origem))
            {
                using (var cmd = new SqlCommand(@"Insert into Integracoes.tbVoucherTerceirosLog (IdVoucher, DataRegistro, MetodoRequisicao, JsonEnvio, JsonRetorno, sucesso)
                                              values (@Id, getdate(), 'Http', @envio, @retorno, @sucesso)", conn))
                {
                    cmd.Parameters.AddWithValue("@Id", idVoucher);
                    var envio = cmd.Parameters.AddWithValue("@envio", string.Empty);
                    var retorno = cmd.Parameters.AddWithValue("@retorno", string.Empty);
                    var sucesso = cmd.Parameters.AddWithValue("@sucesso", SqlDbType.Bit);
                    // SqlException is rethrown, so a database problem ends the logging. A failure
                    // to build one capture's JSON is logged and the next capture is still written.
                    foreach (var capture in context.Captures)
                    {
                        try
                        {
                            envio.Value = capture.GerarJsonRequisicao();
                            retorno.Value = capture.GerarJsonResposta();
                            sucesso.Value = capture.StatusCode == 200;
                            cmd.ExecuteNonQuery();
                        }
                        catch (SqlException) { throw; }
                        catch (Exception ex)
                        {
                            Extras.GravarLog("TradeIn/SalvarHttpContext", "Erro ao salvar o contexto HTTP do Voucher " + idVoucher, ex);
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// O Objeto TradeInIntegracao fornece a base para o padrão de desenvolvimento no uso da API de TradeIn
        /// </summary>
        public abstract class TradeInIntegracao
        {
            /// <summary>
            /// Retorno possíveis da rotina de validação do voucher
            /// </summary>
            public enum TradeInReason
            {
                Ok,
                /// <summary>
                /// Expired and Used make ConsultaVoucherValido mark the voucher Baixado before
                /// failing. Invalid fails without changing the row.
                /// </summary>
                Expired,
                Invalid,
                Used
            }

            /// <summary>
            /// Retorna o código do fornecedor
            /// </summary>
            public virtual string CodigoFornecedor => Fornecedor.ToUpper().Replace(' ', '\0');

            /// <summary>
            /// Retorna o fornecedor do serviço de voucher
            /// </summary>
            public abstract string Fornecedor { get; set; }

            /// <summary>
            /// Referencia à configuração do valor de Trade In
            /// </summary>
            public VoucherConfiguracao Configuracao { get; set; }

            /// <summary>
            /// Queima o voucher informado 
            /// </summary>
            /// <param name="tradeInfo"></param>
            /// <param name="conn"></param>
            /// <returns></returns>
            public abstract bool Queimar(TradeInInfo tradeInfo, SqlConnection conn);

            /// <summary>
            /// Restaura o voucher informado
            /// </summary>
            /// <param name="tradeInfo"></param>
            /// <returns></returns>
            public abstract bool Restaurar(TradeInInfo tradeInfo);

            /// <summary>
            /// Verifica se o Voucher é válido
            /// </summary>
            /// <param name="tradeIn"></param>
            /// <returns></returns>
            public TradeInReason Valido(TradeInInfo tradeIn)
            {
                // Uses the raw supplier lookup without AtribuirValores. A null answer means the
                // supplier no longer knows the voucher and is reported as Invalid.
                var voucher = InternalConsultarOrdem(tradeIn.Cpf, tradeIn.Reference);
                if (voucher == null)
                {
                    return TradeInReason.Invalid;
                }
                // An expiry date in the past wins over the used flag. A voucher with no expiry
                // date is never Expired.
                if (voucher.ValidadeCredito.HasValue && voucher.ValidadeCredito.Value < DateTime.Now)
                {
                    return TradeInReason.Expired;
                }
                return voucher.Usado ? TradeInReason.Used : TradeInReason.Ok;
            }
            /// <summary>
            /// Public entry points: both pass the supplier's result through AtribuirValores, so
            /// every voucher leaving a provider carries this configuration's id and supplier names.
            /// </summary>
            public List<VoucherTerceiro> ConsultarVouchers(string cpf) => InternalConsultarVouchers(cpf).Select(AtribuirValores).ToList();
            public VoucherTerceiro ConsultarOrdem(string cpf, string externalId) => AtribuirValores(InternalConsultarOrdem(cpf, externalId));

            /// <summary>
            /// Implementations return the supplier's vouchers for a CPF; the callers here iterate
            /// the result without a null check.
            /// </summary>
            public abstract List<VoucherTerceiro> InternalConsultarVouchers(string cpf);

            /// <summary>
            /// Implementations may return null when the order is not found. Valido and
            /// ConsultaCompleta both treat null as not found.
            /// </summary>
            public abstract VoucherTerceiro InternalConsultarOrdem(string cpf, string externalId);

            /// <summary>
            /// Two phases. First, if a refresh token exists and Validade has passed, it tries a
            /// refresh. Then it always requests a full token. After each successful PopulateToken
            /// the configuration is saved, so the new token reaches the database.
            /// </summary>
            protected void Authorize()
            {
                const int maxTries = 3;

                int tries = 0;

                if (!string.IsNullOrWhiteSpace(Configuracao.TokenRefresh) &&
                    Configuracao.Validade != null
                        && Configuracao.Validade < DateTime.Now)
                {
                    while (true)
                    {
                        try
                        {
                            PopulateToken(true);
                            SalvarConfiguracao(Configuracao);
                        }
                        catch (WebException webex)
                        {
                            // A WebException other than 401 is retried while tries is 0, 1 or 2,
                            // giving up to four refresh attempts. A 401 or the last failure just
                            // leaves the loop, and the full login below runs anyway. Other
                            // exception types leave Authorize.
                            if (webex.Status != WebExceptionStatus.ProtocolError || ((HttpWebResponse)webex.Response).StatusCode != HttpStatusCode.Unauthorized)
                            {
                                if (tries++ < maxTries)
                                {
                                    continue;
                                }
                            }
                        }
                        break;
                    }
                }

                tries = 0;

                while (true)
                {
                    try
                    {
                        PopulateToken(false);
                        SalvarConfiguracao(Configuracao);
                    } 
                    catch (Exception w)
                    {
                        // Provider-raised TradeInServiceException, such as a rejected login
                        // message, is passed on without retry.
                        if (w is TradeInServiceException tied)
                        {
                            throw w;
                        }
                        if (w is WebException webex)
                        {
                            // Non-401 WebExceptions are retried while tries is 0 to 3, giving up
                            // to five login attempts, before the response is examined below.
                            if (webex.Status != WebExceptionStatus.ProtocolError || ((HttpWebResponse)webex.Response).StatusCode != HttpStatusCode.Unauthorized)
                            {
                                if (tries++ <= maxTries)
                                {
                                    continue;
                                }
                            }
                            // A 401 becomes a TradeInServiceException flagged Generic, which
                            // ConsultaVoucherValido turns into a message without detail. Any other
                            // HTTP status is logged and reported with its numeric code.
                            if (webex.Response is HttpWebResponse hwr)
                            {
                                if (hwr.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    throw new TradeInServiceException("As credenciais informadas para o fornecedor " + Fornecedor + " não são validas!") { Generic = true };
                                }
                                else
                                {
                                    Extras.GravarLog("TradeIn/Authorize", $"Não foi possível se conectar à " + Fornecedor + ": [" + hwr.StatusCode + ":" + hwr.StatusDescription + "]", w);

                                    throw new TradeInServiceException("Não foi possível se conectar à " + Fornecedor + ": [" + (int)hwr.StatusCode + ":" + hwr.StatusDescription + "]");
                                }
                            }
                            
                        }
                        // Reached for non-HTTP failures such as a WebException with no response,
                        // or any other exception type.
                        Extras.GravarLog("TradeIn/Authorize", "Não foi possível realizar autenticação devido um erro generico!", w);
                        throw new TradeInServiceException("Não foi possível identificar o erro genérico ao tentar autenticar na Integração com à " + Fornecedor);
                    }

                    break;
                }
            }

            /// <summary>
            /// Implementations must set Configuracao.Token, TokenRefresh and Validade. onlyRefresh
            /// asks for a renewal through the refresh token, though a provider may ignore it.
            /// </summary>
            public abstract void PopulateToken(bool onlyRefresh);

            /// <summary>
            /// Runs one supplier call with a valid token. It authorizes first when the token is
            /// missing, expired or was rejected, invokes the callback with the URL and token, and
            /// on a 401 logs in again and retries. Any other WebException is logged and turned into
            /// a TradeInServiceException, and non-web exceptions pass through unchanged.
            /// </summary>
            internal E ExecuteRouter<E>(Func<string, string, E> consumerToken, long? idVoucher, [CallerMemberName] string methodName = "")
            {
                const int maxTries = 3;
                bool loginExecuted = false;
                bool invalidToken = false;
                int tries = 1;
                while (true)
                {
                    if (invalidToken || string.IsNullOrWhiteSpace(Configuracao.Token) || 
                        Configuracao.Validade != null && DateTime.Now > Configuracao.Validade)
                    {
                        Authorize();
                        loginExecuted = true;
                    }
                    using (var context = new HttpScopeContext())
                    {
                        try
                        {
                            return consumerToken.Invoke(Configuracao.Url, Configuracao.Token);
                        }
                        catch (WebException webex)
                        {
                            // tries starts at 1, so after repeated 401s the callback runs at most
                            // four times once a login has happened. Before any login, a 401 is
                            // always retried, because the retry forces Authorize.
                            if (tries++ <= maxTries || !loginExecuted)
                            {
                                if (webex.Response != null && ((HttpWebResponse)webex.Response).StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    invalidToken = true;
                                    continue;
                                }
                            }
                            Extras.GravarLog("TradeIn/" + methodName, $"Não foi possível executar a rota", webex);
                            throw new TradeInServiceException("Não foi possível identificar o erro genérico ao tentar interagir com a Integração com à " + Fornecedor);
                        }
                        finally
                        {
                            // Runs on every attempt, retries included. When a voucher id is given,
                            // each attempt's HTTP captures are written to the log table.
                            context.Finish();
                            if (idVoucher.HasValue)
                            {
                                SalvarHttpContext(Configuracao, idVoucher.Value, context);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Normalizes a supplier voucher. It sets the configuration id and supplier names,
            /// removes '.' and '-' from the CPF, and keeps only digits in the CNPJ, phone and CEP.
            /// For example, "12.345-678" becomes "12345678". The CPF must be present, since it is
            /// edited unconditionally.
            /// </summary>
            private VoucherTerceiro AtribuirValores(VoucherTerceiro voucher)
            {
                if (voucher == null)
                {
                    return null;
                }

                voucher.ConfigId = Configuracao.Id;
                voucher.CodigoFornecedor = CodigoFornecedor;
                voucher.Fornecedor = Fornecedor;
                voucher.CPFCnpj = voucher.CPFCnpj.Replace(".", "").Replace("-", "");

                if (!string.IsNullOrWhiteSpace(voucher.CNPJLoja))
                {
                    voucher.CNPJLoja = new string(voucher.CNPJLoja.Where(char.IsDigit).ToArray());
                }
                if (!string.IsNullOrWhiteSpace(voucher.Telefone))
                {
                    voucher.Telefone = new string(voucher.Telefone.Where(char.IsDigit).ToArray());
                }
                if (!string.IsNullOrWhiteSpace(voucher.CEP))
                {
                    voucher.CEP = new string(voucher.CEP.Where(char.IsDigit).ToArray());
                }
                // Suppliers that send no purchase price get the credit value instead, and a
                // missing credit date becomes the current time.
                if (voucher.PrecoCompra == 0M)
                {
                    voucher.PrecoCompra = voucher.ValorCredito;
                }
                if (voucher.DataCredito == DateTime.MinValue)
                {
                    voucher.DataCredito = DateTime.Now;
                }
                voucher.ValorEntrada = voucher.ValorEntrada;

                return voucher;
            }
        }
        /// <summary>
        /// O RenovSmartTradeIn fornece a API de comunicação com o RenovSmart
        /// </summary>
        public class RenovSmartTradeIn : TradeInIntegracao
        {
            /// <summary>
            /// Identificador do fornecedor
            /// </summary>
            public override string Fornecedor { get; set; } = "RenovSmart";

            /// <summary>
            /// Consumidor da API em nível mais baixo
            /// </summary>
            public class RenovSmartAPI
            {
                /// <summary>
                /// Recupera o token da renovsmart
                /// </summary>
                /// <param name="url"></param>
                /// <param name="email"></param>
                /// <param name="password"></param>
                /// <returns></returns>
                public static RenovSmartTokenResult GetToken(string url, string email, string password) =>
                    Http.ReadResult<RenovSmartTokenResult>(
                        Http.MakeWithBody(url, "tokens", new { email, password }, "POST", null, 
                            new System.Collections.Generic.Dictionary<string, string> { { "tenant", "root" } }
                            )
                        , true);

                /// <summary>
                /// Every authenticated call sends the bearer token together with the fixed tenant
                /// header that the token request also uses.
                /// </summary>
                private static System.Collections.Generic.Dictionary<string, string> GetHeaders(string token) => new System.Collections.Generic.Dictionary<string, string> { 
                    { "Authorization", "Bearer " + token },
                    { "tenant", "root" } 
                };

                /// <summary>
                /// Retorna o voucher informado 
                /// </summary>
                /// <param name="url">Url da API</param>
                /// <param name="token">Token de autenticação</param>
                /// <param name="code">Código do voucher a ser recuperado</param>
                /// <returns></returns>
                public static RenovSmartVoucher GetVoucher(string url, string token, string code) =>
                    Http.ReadResult<RenovSmartVoucher>(
                        Http.MakeRequest(url, "v1/vouchers/voucherdata/" + code, "GET", null, GetHeaders(token))
                        , true);

                /// <summary>
                /// Retorna os vouchers localizados no CPF informado
                /// </summary>
                /// <param name="url">Url da API</param>
                /// <param name="token">Token de autenticação</param>
                /// <param name="cpf">CPF no qual queremos localizar o voucher</param>
                /// <returns></returns>
                public static List<RenovSmartVoucher> GetVouchersByCPF(string url, string token, string cpf) =>
                    Http.ReadResult<List<RenovSmartVoucher>>(
                        Http.MakeRequest(url, "v1/vouchers/vouchersdata/" + cpf.Replace(".", "").Replace("-", ""), "GET", null, GetHeaders(token)), true);

                /// <summary>
                /// Queima o voucher informado 
                /// </summary>
                /// <param name="url">Url da API</param>
                /// <param name="token">Token de autenticação</param>
                /// <param name="code">Código do voucher a ser queimado</param>
                /// <returns></returns>
                public static bool BurnVoucher(string url, string token, string code)
                {
                    // GetResponse throws WebException for error statuses, which lets ExecuteRouter
                    // handle a 401. This method therefore returns true only on 200.
                    using (var response = (HttpWebResponse)Http.MakeWithBody(url, "v1/vouchers/burnvoucher/" + code, new { }, "POST", null, GetHeaders(token)).GetResponse())
                    {
                        return response.StatusCode == HttpStatusCode.OK;
                    }
                }
                
                /// <summary>
                /// Restaura o voucher informado 
                /// </summary>
                /// <param name="url">Url da API</param>
                /// <param name="token">Token de autenticação</param>
                /// <param name="code">Código do voucher a ser restaurado</param>
                /// <returns></returns>
                public static bool RestoreVoucher(string url, string token, string code)
                {
                    using (var response = (HttpWebResponse)Http.MakeWithBody(url, "v1/vouchers/restorevoucher/" + code, new { }, "POST", null, GetHeaders(token)).GetResponse())
                    {
                        return response.StatusCode == HttpStatusCode.OK;
                    }
                }
            }

            /// <summary>
            /// Always performs a full login and ignores onlyRefresh. Validade is set from the
            /// refresh token's expiry time.
            /// </summary>
            public override void PopulateToken(bool onlyRefresh)
            {
                var result = RenovSmartAPI.GetToken(Configuracao.Url, Configuracao.Usuario, Configuracao.Senha);
                Configuracao.Token = result.Token;
                Configuracao.TokenRefresh = result.RefreshToken;
                Configuracao.Validade = result.RefreshTokenExpiryTime;
            }
            /// <summary>
            /// The supplier's code fills both NumeroOrdem and ExternalId. Its expiration date
            /// drives the Expired check in Valido and the expiry filter in ConsultaVouchersCPF.
            /// </summary>
            private VoucherTerceiro ConvertVoucher(RenovSmartVoucher voucher) => new VoucherTerceiro
            {
                CNPJLoja = voucher.CompanyCnpj,
                NumeroOrdem = voucher.Code,
                ExternalId = voucher.Code,
                Usado = voucher.Used,
                CPFCnpj = voucher.CustomerCpf,
                Nome = voucher.CustomerName,
                ValidadeCredito = voucher.ExpirationDate,
                ValorCredito = voucher.Value,
                PrecoCompra = voucher.BaseValue,
                Modelo = voucher.DeviceName,
                Serial = voucher.Imei
            };

            public override List<VoucherTerceiro> InternalConsultarVouchers(string cpf) =>
                ExecuteRouter((url, _token) => RenovSmartAPI.GetVouchersByCPF(url, _token, cpf), null).ConvertAll(ConvertVoucher);
            public override VoucherTerceiro InternalConsultarOrdem(string cpf, string ordem) =>
                ConvertVoucher(ExecuteRouter((url, _token) => RenovSmartAPI.GetVoucher(url, _token, ordem), null));

            /// <summary>
            /// Burns and restores by NumeroOs and passes the voucher id, so the HTTP exchanges are
            /// logged against the voucher.
            /// </summary>
            public override bool Queimar(TradeInInfo tradeInfo, SqlConnection conn) => ExecuteRouter((url, _token) => RenovSmartAPI.BurnVoucher(url, _token, tradeInfo.NumeroOs), tradeInfo.Id);
            public override bool Restaurar(TradeInInfo tradeInfo) => ExecuteRouter((url, _token) => RenovSmartAPI.RestoreVoucher(url, _token, tradeInfo.NumeroOs), tradeInfo.Id);
        }

        /// <summary>
        /// O DojiTradeIn fornece a API de comunicação com o Doji
        /// </summary>
        public class DojiTradeIn : TradeInIntegracao
        {
            /// <summary>
            /// Identificador do fornecedor
            /// </summary>
            public override string Fornecedor { get; set; } = "Doji";

            /// <summary>
            /// Consumidor da API em nível mais baixo
            /// </summary>
            public class DojiApi
            {
                /// <summary>
                /// Serializes and reads snake_case names. It skips nulls and default values on
                /// output and ignores unknown members on input.
                /// </summary>
                public static JsonSerializerSettings JsonSettings = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                    ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
                    {
                        NamingStrategy = new Newtonsoft.Json.Serialization.SnakeCaseNamingStrategy()
                    }
                };

                /// <summary>
                /// Form post with grant_type refresh_token, used when Authorize asks for a refresh
                /// only.
                /// </summary>
                public static DojiTokenOAuth RefreshToken(DojiToken token) =>
                    Http.ReadResult<DojiTokenOAuth>(Http.MakeWithForm(token.Url, "v1/public/auth/token",
                            new { grant_type = "refresh_token", refresh_token = token.RefreshToken }, "POST", null, null), true, JsonSettings);

                /// <summary>
                /// Form post with grant_type client_credentials, using the configured user and
                /// password as client id and secret.
                /// </summary>
                public static DojiTokenOAuth CreateToken(DojiToken token) =>
                    Http.ReadResult<DojiTokenOAuth>(Http.MakeWithForm(token.Url, "v1/public/auth/token",
                            new { grant_type = "client_credentials", client_id = token.ClientId, client_secret = token.ClientSecret }, "POST", null, null), true, JsonSettings);

                /// <summary>
                /// Marks the voucher as applied at the supplier. The caller reads only the Success
                /// flag.
                /// </summary>
                public static DojiResult<DojiVoucher> ApplyVoucher(string url, string token, string id) => 
                    Http.ReadResult<DojiResult<DojiVoucher>>(
                        Http.MakeRequest(url, "v1/developer/trade-ins/vouchers/" + id + "/apply", "POST", null, new Dictionary<string, string> { { "Authorization", "Bearer " + token } })
                        , false, JsonSettings);

                /// <summary>
                /// Cancels the voucher at the supplier with a fixed reason text. Restaurar uses
                /// this to undo a burn.
                /// </summary>
                public static DojiResult<DojiVoucher> CancelVoucher(string url, string token, string id) =>
                    Http.ReadResult<DojiResult<DojiVoucher>>(
                        Http.MakeWithBody(url, "v1/developer/trade-ins/vouchers/" + id + "/cancel", new { reason = "Cancelado via BrisaNia" }, "POST", null, new Dictionary<string, string> { { "Authorization", "Bearer " + token } })
                        , false, JsonSettings);

                public static DojiResult<List<DojiVoucher>> GetVouchers(string url, string token, string cpf, string status)
                {
                    // Rejects any status other than PENDING or APPLIED before a request is made.
                    if (string.IsNullOrWhiteSpace(status) || status != "PENDING" && status != "APPLIED")
                    {
                        throw new ArgumentException("Invalid status, only PENDING or APPLIED are allowed");
                    }
                    return Http.ReadResult<DojiResult<List<DojiVoucher>>>(
                        Http.MakeRequest(url, "v1/developer/trade-ins/vouchers", "GET", new Dictionary<string, object>
                        {
                            { "documentType", "CPF" },
                            { "documentValue", cpf },
                            { "status", status }
                        },
                        new Dictionary<string, string> { { "Authorization", "Bearer " + token } })
                        , true);
                }
            }

            /// <summary>
            /// Lists the CPF's PENDING vouchers and picks the one whose Id matches, ignoring case.
            /// An applied voucher is therefore not found, and Valido reports it as Invalid rather
            /// than Used.
            /// </summary>
            public override VoucherTerceiro InternalConsultarOrdem(string cpf, string externalId)
            {
                return (from x in ExecuteRouter((url, token) => DojiApi.GetVouchers(url, token, cpf, "PENDING").Response, null)
                        where x.Id.Equals(externalId, StringComparison.OrdinalIgnoreCase)
                        select x).Select(Convert).FirstOrDefault();
            }

            /// <summary>
            /// Only PENDING vouchers are requested, so every voucher returned here has Usado false.
            /// </summary>
            public override List<VoucherTerceiro> InternalConsultarVouchers(string cpf) => ExecuteRouter((url, token) => DojiApi.GetVouchers(url, token, cpf, "PENDING").Response, null).ConvertAll(Convert);
            /// <summary>
            /// Usado is true only for status APPLIED. The customer, address, document and product
            /// objects must all be present, since each is dereferenced.
            /// </summary>
            private VoucherTerceiro Convert(DojiVoucher voucher) => new VoucherTerceiro
            {
                NumeroOrdem = voucher.Id,
                ExternalId = voucher.Id,
                Usado = voucher.Status == "APPLIED",
                CPFCnpj = voucher.Customer.Document.Value,
                Telefone = voucher.Customer.Phone,
                Nome = voucher.Customer.Name,
                UF = voucher.Customer.Address.State,
                Cidade = voucher.Customer.Address.City,
                CEP = voucher.Customer.Address.PostalCode,
                Logradouro = voucher.Customer.Address.Street,
                Bairro = voucher.Customer.Address.Neighborhood,
                Complemento = voucher.Customer.Address.Complement,
                NumeroEndereco = voucher.Customer.Address.Number,
                ValorCredito = voucher.Price,
                DataCredito = voucher.Created,
                Modelo = voucher.Product.Name,
                Serial = voucher.Product.Imei,
                Referencia = voucher.Product.Id
            };

            public override void PopulateToken(bool onlyRefresh)
            {
                try
                {
                    // onlyRefresh selects the refresh grant; otherwise new client credentials are
                    // requested.
                    var result = onlyRefresh ?
                        DojiApi.RefreshToken(new DojiToken { Url = Configuracao.Url, ClientId = Configuracao.Usuario, ClientSecret = Configuracao.Senha, RefreshToken = Configuracao.TokenRefresh }) :
                        DojiApi.CreateToken(new DojiToken { Url = Configuracao.Url, ClientId = Configuracao.Usuario, ClientSecret = Configuracao.Senha });
                    Configuracao.Token = result.AccessToken;
                    Configuracao.TokenRefresh = result.RefreshToken;
                    // ExpiresIn is in seconds, so 3600 gives a Validade one hour from now. A 0
                    // leaves Validade null, and ExecuteRouter then treats the token as never
                    // expiring.
                    Configuracao.Validade = result.ExpiresIn == 0 ? (DateTime?)null : DateTime.Now.AddSeconds(result.ExpiresIn);
                }
                catch (WebException webex)
                {
                    // A 400 is rethrown unchanged. Authorize sees a non-401 protocol error and
                    // retries it before reporting the status code.
                    if ((webex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw webex;
                    }

                    try
                    {
                        // If the message parses as the supplier's error JSON, its text is thrown
                        // as TradeInServiceException. The JsonException catch does not catch that,
                        // so it leaves the method, and Authorize rethrows it without retry. A
                        // message that does not parse falls through to rethrow the original
                        // exception.
                        throw new TradeInServiceException(JsonConvert.DeserializeObject<DojiError>(webex.Message, DojiApi.JsonSettings).Message);
                    }
                    catch (JsonException) { }
                    throw webex;
                }
            }

            /// <summary>
            /// Burns and restores by ExternalId, logging HTTP exchanges against the voucher id.
            /// </summary>
            public override bool Queimar(TradeInInfo tradeInfo, SqlConnection conn) => ExecuteRouter((url, token) => DojiApi.ApplyVoucher(url, token, tradeInfo.ExternalId).Success, tradeInfo.Id);
            public override bool Restaurar(TradeInInfo tradeInfo) => ExecuteRouter((url, token) => DojiApi.CancelVoucher(url, token, tradeInfo.ExternalId).Success, tradeInfo.Id);
        }

        /// <summary>
        /// O OutletDoCelularTradeIn fornece a API de comunicação com o Outlet do Celular
        /// </summary>
        public class OutletDoCelularTradeIn : TradeInIntegracao
        {
            /// <summary>
            /// Identificador do fornecedor
            /// </summary>
            public override string Fornecedor { get; set; } = "Outlet Do Celular";

            /// <summary>
            /// Código do fornecedor
            /// </summary>
            public override string CodigoFornecedor { get; } = "OUTLETDOCELULAR";

            /// <summary>
            /// Consumidor da API em nível mais baixo
            /// </summary>
            public class OutletDoCelularApi
            {
                /// <summary>
                /// Same snake_case and ignore rules as the other provider's settings, used here to
                /// read the token answer.
                /// </summary>
                public static JsonSerializerSettings JsonSettings = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                    ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
                    {
                        NamingStrategy = new Newtonsoft.Json.Serialization.SnakeCaseNamingStrategy()
                    }
                };

                /// <summary>
                /// Client-credentials token request with the configured user and password in the
                /// request body.
                /// </summary>
                public static OutletDoCelularToken GetToken(string url, string usuario, string senha) =>
                    Http.ReadResult<OutletDoCelularToken>(
                        Http.MakeWithBody(url, "web-service/token/access", new Dictionary<string, object> { { "client_id", usuario }, { "client_secret", senha }, { "grant_type", "client_credentials" } }, "POST")
                        , true, JsonSettings);

                /// <summary>
                /// One endpoint serves both lookups: a null ordem asks for the CPF's order, while a
                /// given ordem asks for that order.
                /// </summary>
                public static OutletDoCelularRoot ConsultarVoucher(string url, string token, string cpf, string ordem) =>
                    Http.ReadResult<OutletDoCelularRoot>(
                        Http.MakeWithBody(url, "web-service/venda-parceiro/consulta", new Dictionary<string, object> { { "cpf", cpf }, { "ordem", ordem } }, "POST", null, new Dictionary<string, string> { { "Authorization", "Bearer " + token } })
                        , true);
            }

            /// <summary>
            /// Convert returns null when the supplier reports no success, which callers read as
            /// "not found".
            /// </summary>
            public override VoucherTerceiro InternalConsultarOrdem(string cpf, string externalId)
            {
                return Convert(ExecuteRouter((url, token) => OutletDoCelularApi.ConsultarVoucher(url, token, cpf, externalId), null));
            }

            /// <summary>
            /// NrOrdem fills both NumeroOrdem and ExternalId. The sale date must be in dd/MM/yyyy
            /// form or ParseExact throws. Neither expiry nor Usado is set, so Valido returns Ok for
            /// any voucher the supplier finds.
            /// </summary>
            private VoucherTerceiro Convert(OutletDoCelularRoot voucher)
            {
                if (!voucher.Success)
                {
                    return null;
                }
                return new VoucherTerceiro
                {
                    CNPJLoja = voucher.Data.ADado.Parceiro.Cnpj,
                    NumeroOrdem = voucher.Data.ADado.NrOrdem.ToString(),
                    ExternalId = voucher.Data.ADado.NrOrdem.ToString(),
                    CPFCnpj = voucher.Data.ADado.Cliente.Documento,
                    Telefone = voucher.Data.ADado.Cliente.Telefone,
                    Nome = voucher.Data.ADado.Cliente.Nome,
                    CEP = voucher.Data.ADado.Cliente.Endereco.Cep,
                    UF = voucher.Data.ADado.Cliente.Endereco.Uf,
                    Cidade = voucher.Data.ADado.Cliente.Endereco.Cidade,
                    Bairro = voucher.Data.ADado.Cliente.Endereco.Bairro,
                    Logradouro = voucher.Data.ADado.Cliente.Endereco.Endereco,
                    Complemento = voucher.Data.ADado.Cliente.Endereco.Complemento,
                    NumeroEndereco = voucher.Data.ADado.Cliente.Endereco.Numero,
                    ValorCredito = voucher.Data.ADado.Venda.Valor,
                    DataCredito = DateTime.ParseExact(voucher.Data.ADado.Venda.Data, "dd/MM/yyyy", null),
                    Serial = voucher.Data.ADado.Aparelho.Imei,
                    Modelo = voucher.Data.ADado.Aparelho.Modelo,
                    Referencia = voucher.Data.ADado.Aparelho.CodigoIntegracao,
                };
            }

            public override List<VoucherTerceiro> InternalConsultarVouchers(string cpf)
            {
                // A null order number asks for the CPF's voucher without naming an order.
                var result = ExecuteRouter((url, token) => OutletDoCelularApi.ConsultarVoucher(url, token, cpf, null), null);
                if (result == null || result.Data == null || !result.Success)
                {
                    return new List<VoucherTerceiro>();
                }
                // The supplier returns a single order per CPF lookup. Convert yields null when
                // Success is false, which is answered above with an empty list.
                return new List<VoucherTerceiro>() { Convert(result) };
            }

            /// <summary>
            /// Always a full client-credentials login, with onlyRefresh ignored. TokenRefresh is
            /// cleared, so Authorize's refresh phase never runs for this supplier.
            /// </summary>
            public override void PopulateToken(bool onlyRefresh)
            {
                var token = OutletDoCelularApi.GetToken(Configuracao.Url, Configuracao.Usuario, Configuracao.Senha);
                if (token.Success == false)
                {
                    // Thrown as TradeInServiceException so that Authorize passes the supplier's
                    // message on without retrying.
                    throw new TradeInServiceException(token.Mensagem);
                }
                Configuracao.Token = token.AccessToken;
                Configuracao.TokenRefresh = null;
                Configuracao.Validade = DateTime.Now.AddSeconds(token.ExpiresIn);
            }

            /// <summary>
            /// No supplier call is made. Returning true lets MudarStatusVouchers change Baixado
            /// purely in the local table.
            /// </summary>
            public override bool Queimar(TradeInInfo tradeInfo, SqlConnection conn) => true;
            public override bool Restaurar(TradeInInfo tradeInfo) => true;
        }

        /// <summary>
        /// Provider that fabricates vouchers without any HTTP call. Because its methods never use
        /// ExecuteRouter and PopulateToken does nothing, VerificarCredencial always succeeds for
        /// it.
        /// </summary>
        public class GenericoTradeIn : TradeInIntegracao
        {
            private static readonly Random random = new Random();

            /// <summary>
            /// Identificador do fornecedor
            /// </summary>
            public override string Fornecedor { get; set; } = "Genérico";

            /// <summary>
            /// A blank order number becomes a random seven-digit number. The external id keeps an
            /// id already starting with "GNC:" and otherwise gets "GNC:" plus another random
            /// number. For example, "1234567" keeps NumeroOrdem "1234567" with a fresh "GNC:" id.
            /// </summary>
            public override VoucherTerceiro InternalConsultarOrdem(string cpf, string externalId)
            {
                if (string.IsNullOrWhiteSpace(externalId))
                {
                    externalId = random.Next(1000000, 9999999).ToString();
                }

                return NovoGenerico(
                    cpf,
                    externalId,
                    externalId.StartsWith("GNC:") ? externalId : "GNC:" + random.Next(1000000, 9999999));
            }

            /// <summary>
            /// Credit and purchase price are drawn independently, each in the range 0 to just under
            /// 1500. The other fields are fixed placeholder values.
            /// </summary>
            private static VoucherTerceiro NovoGenerico(string cpf, string ordem, string idExterno)
            {
                return new VoucherTerceiro
                {
                    NumeroOrdem = ordem,
                    ExternalId = idExterno,
                    ValorCredito = Convert.ToDecimal((random.NextDouble() * 1000) + (random.NextDouble() * 500)),
                    PrecoCompra = Convert.ToDecimal((random.NextDouble() * 1000) + (random.NextDouble() * 500)),
                    CPFCnpj = cpf,
                    Nome = "CLIENTE GENÉRICO",
                    Telefone = "84999999999",
                    CEP = "59950000",
                    Bairro = "Centro",
                    Cidade = "Pau dos Ferros",
                    Complemento = "Centro",
                    Logradouro = "Rua Matriz",
                    NumeroEndereco = "S/N",
                    UF = "RN",
                    Referencia = "ASP00000001",
                    Marca = "SAMSUNG GALAXY S20 FE",
                    Serial = "ABC157888"
                };
            }
            /// <summary>
            /// Returns two fresh random vouchers and one with a fixed "GNC:" id marked Usado.
            /// ConsultaVouchersCPF drops the used one, so two remain per lookup.
            /// </summary>
            public override List<VoucherTerceiro> InternalConsultarVouchers(string cpf)
            {
                var generico = InternalConsultarOrdem(cpf, "GNC:5557");
                generico.Usado = true;
                return new List<VoucherTerceiro>() { InternalConsultarOrdem(cpf, null), InternalConsultarOrdem(cpf, null), generico };
            }

            public override void PopulateToken(bool onlyRefresh)
            {

            }

            public override bool Queimar(TradeInInfo tradeInfo, SqlConnection conn) => true;
            public override bool Restaurar(TradeInInfo tradeInfo) => true;
        }

        public class DimoFinanciamento : TradeInIntegracao
        {
            /// <summary>
            /// Always requests client credentials with an empty refresh token. A missing access
            /// token is reported as TradeInServiceException, and Validade is set to now plus
            /// expires_in seconds.
            /// </summary>
            public override void PopulateToken(bool onlyRefresh)
            {
                var tokenRequest = new DimoTokenRequest
                {
                    client_id = Configuracao.Usuario,
                    client_secret = Configuracao.Senha,
                    grant_type = "client_credentials",
                    refresh_token = ""
                };
                var tokenResponse = DimoAPI.GetToken(Configuracao.Url, tokenRequest);
                if (tokenResponse == null || string.IsNullOrEmpty(tokenResponse.access_token))
                {
                    throw new TradeInServiceException("Falha ao obter token DIMO.");
                }
                Configuracao.Token = tokenResponse.access_token;
                Configuracao.TokenRefresh = tokenResponse.refresh_token;
                Configuracao.Validade = DateTime.Now.AddSeconds(tokenResponse.expires_in);
            }

            /// <summary>
            /// Ignores externalId and returns the first voucher found for the CPF, or null when the
            /// list is empty.
            /// </summary>
            public override VoucherTerceiro InternalConsultarOrdem(string cpf, string externalId)
            {
                var vouchers = ExecuteRouter((url, token) => DimoAPI.GetVouchersByCPF(url, token, cpf)
                    .ConvertAll(v => ConvertVoucher(v, cpf)), null);
                return vouchers.FirstOrDefault();
            }

            public override List<VoucherTerceiro> InternalConsultarVouchers(string cpf)
            {
                var result = ExecuteRouter((url, token) => DimoAPI.GetVouchersByCPF(url, token, cpf)
                    .ConvertAll(v => ConvertVoucher(v, cpf)), null);
                return result;
            }

            /// <summary>
            /// Burns a financing voucher against a concrete sold device. It reads the voucher's
            /// order id, loads that order's serialized items, and narrows them by each
            /// configuration condition in turn, with no fallback to the full list. The first
            /// remaining item's IMEI, invoice number, series and EAN are then sent with status
            /// Applied.
            /// </summary>
            public override bool Queimar(TradeInInfo tradeInfo, SqlConnection conn)
            {
                // Busca o tbPedidoVenda_Id usando o IdVoucher
                DataTable voucherTerceiros = fnBanco.execute(
                    $"select IdVoucher, CPF, NumeroOs, ExternalId, tbPedidoVenda_Id, tbConfigVoucherTerceiro_Id [Cfg] from Integracoes.tbVoucherTerceiros with(nolock) where IdVoucher = {tradeInfo.Id}",
                    conn);

                if (voucherTerceiros.Rows.Count.Equals(0))
                    return false;

                // The voucher must already be linked to an order, which the burn batch ensures by
                // joining on tbPedidoVenda; a NULL order id would make Convert throw.
                long tbPedidoVenda_Id = Convert.ToInt64(voucherTerceiros.Rows[0]["tbPedidoVenda_Id"]);

                // Consulta os detalhes dos itens da venda associados ao pedido
                List<DetalheItensVenda> detalhesItensVenda = ConsultarItensVenda(conn, tbPedidoVenda_Id);
                
                // Consulta as condições da configuração
                List<tbConfigVoucherTerceiroCondicoes> condicoes = ConsultarCondicoes(conn, this.Configuracao.Id);

                // Aplica os filtros recebidos
                foreach (tbConfigVoucherTerceiroCondicoes condicao in condicoes)
                {
                    // Conditions other than Fabricante or GrupoEstoque leave the item list
                    // unchanged.
                    if (condicao.Condicao == "Fabricante")
                    {
                        detalhesItensVenda = detalhesItensVenda.Where(x => x.Fabricante == condicao.Criterio).ToList();
                    } else if (condicao.Condicao == "GrupoEstoque")
                    {
                        detalhesItensVenda = detalhesItensVenda.Where(x => x.GrupoEstoque == condicao.Criterio).ToList();
                    }
                }
                
                var detalhesItensFiltrados = detalhesItensVenda.FirstOrDefault();
                // With no item left after the conditions, no request is sent. The false result
                // keeps the voucher Baixado = 0.
                if (detalhesItensFiltrados == null)
                {
                    return false;
                }

                // Realiza a chamada para "queimar" o voucher na API Dimo, usando os detalhes do item filtrado
                var queimarRequest = new DimoVoucherQueimarRequest
                {
                    imei = detalhesItensFiltrados.Imei, // IMEI do item filtrado
                    status = "Applied", // Status do voucher para indicar que foi aplicado
                    invoiceNumber = detalhesItensFiltrados.NumeroNF, // Número da fatura do item filtrado
                    invoiceSerialNumber = detalhesItensFiltrados.SerieNF, // Série da fatura do item filtrado
                    ean = detalhesItensFiltrados.EAN, // EAN do item filtrado
                };
                
                // Chamada para queimar o voucher
                return ExecuteRouter((url, token) => DimoAPI.QueimarVoucher(url, token, queimarRequest, tradeInfo.ExternalId), null);

            }
                
            public override bool Restaurar(TradeInInfo tradeInfo)
            {
                // Restoring makes no supplier call. Returning true makes MudarStatusVouchers reset
                // Baixado locally.
                return true;
            }

            /// <summary>
            /// The CPF comes from the caller, because only the caller's CPF is available here.
            /// Every status other than exactly "Pending" counts as used. Finalidade "Financiamento"
            /// switches on the order-total check in ConsultaVouchersCPF, where financingValue plus
            /// downPaymentValue must fit within the order total.
            /// </summary>
            private VoucherTerceiro ConvertVoucher(DimoVoucher voucher, string cpf) => new VoucherTerceiro
            {
                NumeroOrdem = voucher.voucherId,
                ExternalId = voucher.voucherId,
                Usado = voucher.status != Convert.ToString("Pending"),
                CPFCnpj = cpf,
                Nome = "Não Retornado",
                ValorCredito = voucher.financingValue,
                ValorEntrada = voucher.downPaymentValue,
                Finalidade = "Financiamento"
            };

            public override string Fornecedor { get; set; } = "Dimo";

            public class DimoAPI
            {
                /// <summary>
                /// Posts the token request serialized as a JSON string, together with an explicit
                /// JSON content type.
                /// </summary>
                public static DimoTokenResponse GetToken(string url, DimoTokenRequest tokenRequest) =>
                    Http.ReadResult<DimoTokenResponse>(
                        Http.MakeWithBody(url,
                            "authentication/oauth/token",
                            JsonConvert.SerializeObject(tokenRequest),
                            "POST",
                            new Dictionary<string, object> { { "Content-Type", "application/json" } }), true);
                
                /// <summary>
                /// The endpoint is read as a single voucher object, which is wrapped in a
                /// one-element list so it fits the list-based provider contract.
                /// </summary>
                public static List<DimoVoucher> GetVouchersByCPF(string url, string token, string cpf)
                {
                    DimoVoucher response = Http.ReadResult<DimoVoucher>(
                        Http.MakeRequest(url, $"voucher?cpf={cpf}", "GET", null, new Dictionary<string, string>
                        {
                            { "Authorization", "Bearer " + token }
                        }), true);
                    return new List<DimoVoucher>() { response };
                }

                /// <summary>
                /// Posts the burn body as JSON to the voucher's path. Every exception is turned
                /// into false, so ExecuteRouter's 401 re-login path is never reached from here; a
                /// rejected token appears as a false result and the voucher stays unburned.
                /// </summary>
                public static bool QueimarVoucher(string url, string token, DimoVoucherQueimarRequest queimarRequest, string voucherId)
                {
                    var requestBody = JsonConvert.SerializeObject(queimarRequest);
                    try
                    {
                        Http.ReadResult<string>(
                            Http.MakeWithBody(url,
                                $"voucher/{voucherId}",
                                requestBody,
                                "POST",
                                new Dictionary<string, object>
                                {
                                    { "Authorization", "Bearer " + token },
                                    { "Content-Type", "application/json" }
                                }), true);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
                
            }
        }
    }
}
