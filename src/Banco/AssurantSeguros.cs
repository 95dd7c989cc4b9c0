/*
 * Issues and cancels warranty certificates for sales-order items through an external insurer API,
 * then renders the matching PDF term from a report server. Issuing loads each item's warranty
 * settings, has a stored procedure fill in missing certificate numbers, builds one enrollment
 * request per item from a SQL query and posts each one to the API. The public wrapper then picks a
 * report by warranty type and plan. Cancelling reloads the same settings, posts one cancellation
 * per item that has a certificate, and renders a cancellation term. Both flows gather per-item
 * results into text and fail as a whole if any item failed, while the column mappings for reading
 * query results are cached in static fields on first use.
 */
using Functions.Code;
using Microsoft.Reporting.WebForms;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Web;
using wsCaixa.Dto;
using wsCaixa.Integracoes.AssurantSeguros;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Holds only static members. The public entry points open their own connection through the
    /// private helpers, so callers pass just a database key, an order id and an item number.
    /// </summary>
    public class AssurantSeguros
    {
        /// <summary>
        /// Maps a key of the form "{TipoGarantia}@{Plano}" to a report name, with a null plan
        /// counted as 0. For example, type 31 with plan 2 gives "31@2", and type 30 with no plan
        /// gives "30@0". A combination that is not listed gets no rendered term.
        /// </summary>
        private static readonly Dictionary<string, String> Relatorios = new Dictionary<string, string>
        {
            { "30@0", "relBilheteSeguroAssurant_GE" },
            { "31@1", "relBilheteSeguroAssurant_RF" },
            { "31@2", "relBilheteSeguroAssurant_RF_QA" },
            { "31@3", "relBilheteSeguroAssurant_QA_OX" }
        };
        /// <summary>
        /// Column-to-property mappings for the warranty lookup query. They are built from the first
        /// reader that TransformIntoGarantiaInfo sees and are reused on every later call, so that
        /// query's column list must not change at run time.
        /// </summary>
        private static IEnumerable<PropertyInfo> AssurantGarantiaInfoHead;
        private static IEnumerable<PropertyInfo> SetupApiHead;
        private static IEnumerable<PropertyInfo> AssurantPonteiroHead;

        /// <summary>
        /// Column-to-property mappings for the enrollment query, filled lazily by
        /// TransformIntoEnrollment. Like the fields above, they assume every call returns the same
        /// column layout.
        /// </summary>
        private static IEnumerable<PropertyInfo> SellerHead;
        private static IEnumerable<PropertyInfo> CustomerHead;
        private static IEnumerable<PropertyInfo> ProductSkuHead;
        private static IEnumerable<PropertyInfo> InsuranceHead;
        private static IEnumerable<PropertyInfo> LotteryHead;

        /// <summary>
        /// Issues the certificates for a single order item and returns the certificate number with
        /// its PDF term, or an Error text when any step fails.
        /// </summary>
        public static AssurantCertificado EmitirCertificado(String stDatabase, Int64 idPedido, Int32 item)
        {
            // Item 0 would match every item of the order in the queries below, so issuing for the
            // whole order is refused here before any database or API work starts.
            if (item == 0) return new AssurantCertificado
            {
                Error = "Não é permitido a emissão geral"
            };

            // Emitir reports success only when every enrollment request succeeded or was already
            // registered. Because the request list must be non-empty, a successful result always
            // holds at least one entry in Emitidos.
            var retorno = Emitir(stDatabase, idPedido, item);
            if (!retorno.Sucesso)
            {
                return new AssurantCertificado
                {
                    Error = retorno.Mensagem
                };
            }
            // Connection details for the same database are passed to the report as parameters, so
            // the report reads the order from the database the caller named.
            var empresaPadrao = Conexao.FindConnection(stDatabase);
            var ReportService = System.Configuration.ConfigurationManager.AppSettings["RelatoriosReportServer"];

            // Returns as soon as the first issued entry has a report mapped to its type and plan,
            // so later entries are neither checked nor rendered.
            foreach (var emitido in retorno.Value.Emitidos)
            {
                // The key is built the same way as in the Relatorios map. For example,
                // TipoGarantia 30 with Plano null looks up "30@0".
                if (Relatorios.TryGetValue($"{emitido.TipoGarantia}@{emitido.Plano ?? 0}", out var relatorio))
                {
                    // The report path is the mapped report name under a fixed folder. The server
                    // address is read from the app setting above, and new Uri throws if that
                    // setting is missing.
                    var reportViewer = new ServerReport()
                    {
                        ReportPath = $"/Brisania5/{relatorio}",
                        ReportServerUrl = new Uri(ReportService),
                        ReportServerCredentials = new ReportServerCredentials()
                    };
                    reportViewer.SetParameters(new List<ReportParameter>
                        {
                            new ReportParameter("MyServer", empresaPadrao.BancoDados),
                            new ReportParameter("UserName", empresaPadrao.UsuarioBanco),
                            new ReportParameter("PassWord", empresaPadrao.SenhaBanco),
                            new ReportParameter("Banco", empresaPadrao.NomeBanco),
                            new ReportParameter("IdPedido", idPedido.ToString()),
                            new ReportParameter("Item", emitido.Item.ToString()) });

                    // Rendering problems are turned into an Error text that also includes the
                    // inner exception's message. By this point the certificate is already issued
                    // at the insurer.
                    try
                    {
                        byte[] result = reportViewer.Render("PDF", null, out _, out _, out _, out _, out _);

                        return new AssurantCertificado
                        {
                            Certificado = emitido.Certificado,
                            Termo = result
                        };
                    }
                    catch (Exception ex)
                    {
                        return new AssurantCertificado
                        {
                            Error = ex.Message + (ex.InnerException != null ? $"({ex.InnerException.Message})" : "")
                        };
                    }
                }
            }

            // Reached when no issued entry has a mapped report. The first certificate number is
            // returned with an empty term instead of an error.
            return new AssurantCertificado
            {
                Certificado = retorno.Value.Emitidos[0].Certificado,
                Termo = new byte[0]
            };
        }

        /// <summary>
        /// Cancels the certificates of an order item at the insurer with the fixed reason code
        /// "015", then renders the cancellation term as a PDF. Unlike issuing, item 0 is not
        /// refused, so it reaches every item of the order in Cancelar's query.
        /// </summary>
        public static AssurantCancelamento CancelarCertificado(String stDatabase, Int64 idPedido, Int32 item) {
            // The database connection opened by Cancelar is closed before the report is rendered.
            // The report reads the data on its own.
            var retorno = Cancelar(stDatabase, idPedido, item, "015");
            if (!retorno.Sucesso)
            {
                return new AssurantCancelamento
                {
                    Error = retorno.Mensagem
                };
            }
            var empresaPadrao = Conexao.FindConnection(stDatabase);
            var ReportService = System.Configuration.ConfigurationManager.AppSettings["RelatoriosReportServer"];

            // The report name here is fixed, and there is no per-type lookup as there is for
            // issuing. Render exceptions are not caught in this method and reach the caller.
            var reportViewer = new ServerReport()
            {
                ReportPath = $"/Brisania5/TermoCancelamentoAssurant",
                ReportServerUrl = new Uri(ReportService.ToString()),
                ReportServerCredentials = new ReportServerCredentials()
            };
            reportViewer.SetParameters(new List<ReportParameter>
            {
                new ReportParameter("MyServer", empresaPadrao.BancoDados),
                new ReportParameter("UserName", empresaPadrao.UsuarioBanco),
                new ReportParameter("PassWord", empresaPadrao.SenhaBanco),
                new ReportParameter("Banco", empresaPadrao.NomeBanco),
                new ReportParameter("IdPedido", idPedido.ToString()),
                new ReportParameter("Item", item.ToString())
            });

            byte[] result = reportViewer.Render("PDF", null, out _, out _, out _, out _, out _);

            return new AssurantCancelamento
            {
                Termo = result
            };
        }

        /// <summary>
        /// Runs the issue flow on one connection: it checks prerequisites, makes sure certificate
        /// numbers exist, builds the requests and posts each one. Per-item outcomes are collected
        /// into text, and the method fails if any item failed.
        /// </summary>
        private static Retorno<AssurantEmitidos> Emitir(String stDatabase, Int64 idPedido, Int32 item)
        {
            using (var con = fnBanco.OpenConnection(stDatabase))
            {
                // Busca os dados para emissão da garantia
                var garantiasInfo = GetGarantias(con, idPedido, item);
                // A null list from GetGarantias is treated as a lookup failure. An empty list
                // means no item of the order matched a warranty of type 30 or 31 for the order's
                // branch.
                if (garantiasInfo == null)
                {
                    return Retorno<AssurantEmitidos>.Error("Ocorreu um erro ao tentar buscar as garantias no BrisaNia.");
                }
                if (garantiasInfo.Count == 0)
                {
                    return Retorno<AssurantEmitidos>.Error("Nenhuma garantia encontrada para o pedido informado.");
                }
                // RequerNF is 1 when the item's purchase invoice field is null or empty. One such
                // item blocks the whole order before any API call is made.
                if (garantiasInfo.Any(x => x.Item1.RequerNF)) {
                    return Retorno<AssurantEmitidos>.Error("A nota fiscal de venda ainda não foi emitida, realize a emissão da nota fiscal para liberação da Garantia.");
                }
                // A blank Certificado means no certificate number has been generated yet. The
                // stored procedure is run once and the settings are reloaded. If any item is still
                // blank, the flow stops, because the enrollment request uses that number as its
                // certificate.
                if (garantiasInfo.Any(x => String.IsNullOrWhiteSpace(x.Item1.Certificado)))
                {
                    GerarPonteiroGarantia(con, idPedido, item);
                    garantiasInfo = GetGarantias(con, idPedido, item);
                    if (garantiasInfo.Any(x => String.IsNullOrWhiteSpace(x.Item1.Certificado)))
                    {
                        return Retorno<AssurantEmitidos>.Error("Não foi possível gerar o ponteiro de garantia para o pedido informado.");
                    }
                }

                // The enrollment query uses the same joins and item filter as GetGarantias, so its
                // rows line up with garantiasInfo by item number.
                var listData = GetGarantiaRequests(con, idPedido, item);
                if (listData == null)
                {
                    return Retorno<AssurantEmitidos>.Error("Ocorreu um erro ao tentar buscar as requisições de garantia no BrisaNia.");
                }
                if (listData.Count == 0)
                {
                    return Retorno<AssurantEmitidos>.Error("Não foi possível identificar nenhuma garantia após verificação.");
                }

                var erros = String.Empty;
                var sucessos = String.Empty;
                var emitidos = new List<AssurantEmitido>();
                // Each request is handled on its own. A failure adds a line to erros and moves to
                // the next request, so one bad item does not stop the others from being posted.
                foreach (var data in listData)
                {
                    // FirstOrDefault on a list of value tuples returns (null, null) when no item
                    // matches, and the check below depends on that.
                    var garantiaInfo = garantiasInfo.FirstOrDefault(x => x.Item1.Item == data.Item);
                    if (garantiaInfo.Item1 == null && garantiaInfo.Item2 == null)
                    {
                        erros += String.Format("Item {0}: Configuração da garantia não encontrada.\n", data.Item);
                        continue;
                    }
                        

                    // Each item builds its API client from its own settings row, so items can use
                    // different base URLs and keys.
                    var api = new AssurantApiClient(garantiaInfo.Item2);
                    try
                    {
                        // Type 30 goes to the extended-warranty enrollment endpoint. Every other
                        // type, which the query limits to 31, goes to the damage-and-theft
                        // endpoint.
                        var response = garantiaInfo.Item2.TipoGarantia == 30 ? api.EnrollExtendedWarranty(data.Requisicao) : api.EnrollDamageAndTheft(data.Requisicao);
                        if (response.success)
                        {
                            sucessos += "Garantia " + data.Requisicao.Insurance.InsuranceCertificateNumber + " emitida com sucesso!\n";
                        } 
                        else if (response.message2 == "DL_REJECT_MSG_021") //Caso for um erro ao tentar incluir uma garantia já existente
                        {
                            sucessos += "Garantia " + data.Requisicao.Insurance.InsuranceCertificateNumber + " já está emitida na Assurant.\n";
                        }
                        else
                        {
                            erros += String.Format("Item {0}: {1}\n", data.Item, TratamentoMensagemErro(response));
                            continue;
                        }

                        // Both a fresh success and an already-registered certificate are recorded
                        // as issued, so the report can still be rendered for a retried request.
                        emitidos.Add(new AssurantEmitido
                        {
                            TipoGarantia = garantiaInfo.Item2.TipoGarantia,
                            Certificado = data.Requisicao.Insurance.InsuranceCertificateNumber,
                            Item = data.Item,
                            Plano = data.Plano
                        });
                        data.Emitido = true;
                    }
                    catch (Exception ex)
                    {
                        erros += String.Format("Item {0}: {1}\n", data.Item, ex.Message);
                        continue;
                    }
                }
                // Any error fails the whole call. The message lists the successes first, then the
                // errors, so the user can see which items did go through.
                if (!String.IsNullOrWhiteSpace(erros))
                {
                    return Retorno<AssurantEmitidos>.Error((sucessos + "\n" + erros).Trim());
                }

                return Retorno<AssurantEmitidos>.Ok(new AssurantEmitidos
                {
                    Emitidos = emitidos
                });
            }
        }

        /// <summary>
        /// Runs the stored procedure with the order id and a literal null as its second argument.
        /// The item value is bound as a parameter but is not used in the command text. The
        /// procedure's result is not read here; Emitir finds out whether it worked by querying
        /// again.
        /// </summary>
        private static void GerarPonteiroGarantia(SqlConnection con, Int64 idPedido, Int32 item)
        {
            using (var cmd = fnBanco.CreateCommand(con, null, "SP_GeraNumeroBilheteGarantia @p1, null", idPedido, item))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Cancels every certificate-bearing warranty of the order item (item 0 reaches all items)
        /// and returns the collected messages. Items with a blank Certificado are skipped without a
        /// message, so if no item has one the result is Ok with an empty string.
        /// </summary>
        public static Retorno<String> Cancelar(String stDatabase, Int64 idPedido, Int32 numero, String reasonCode)
        {
            using (var con = fnBanco.OpenConnection(stDatabase))
            {
                // The outer catch turns any failure outside the per-item handling, such as the
                // lookup query throwing, into an Error result with a fixed prefix.
                try
                {
                    var listGarantias = GetGarantias(con, idPedido, numero);
                    if (listGarantias == null)
                    {
                        return Retorno<String>.Error("Ocorreu um erro ao tentar buscar as garantias no BrisaNia.");
                    }
                    if (listGarantias.Count == 0)
                    {
                        return Retorno<String>.Error("Nenhuma garantia encontrada para o pedido informado.");
                    }

                    var erros = String.Empty;
                    var sucessos = String.Empty;

                    foreach (var garantia in listGarantias)
                    {
                        var garantiaInfo = garantia.Item1;

                        if (!String.IsNullOrWhiteSpace(garantiaInfo.Certificado))
                        {
                            var api = new AssurantApiClient(garantia.Item2);
                            try
                            {
                                // The cancellation date is the server's local current date in
                                // dd/MM/yyyy format. The seller code comes from the same settings
                                // row as the API client.
                                var requisicao = new CancellationRequestDto
                                {
                                    Seller = new SellerIdDto()
                                    {
                                        SellerCode = garantia.Item2.SellerCode
                                    },
                                    Insurance = new CancellationInsuranceDto()
                                    {
                                        InsuranceCertificateNumber = garantiaInfo.Certificado
                                    },
                                    Cancellation = new CancellationDetailsDto()
                                    {
                                        CancellationDate = DateTime.Now.ToString("dd/MM/yyyy"),
                                        CancellationReasonCode = reasonCode
                                    }
                                };

                                // The endpoint is chosen by warranty type in the same way as in
                                // Emitir.
                                var response = garantia.Item2.TipoGarantia == 30 ? api.CancelExtendedWarranty(requisicao) : api.CancelDamageAndTheft(requisicao);
                                if (response.success)
                                {
                                    sucessos += "Certificado " + garantiaInfo.Certificado + " cancelado com sucesso!\n";
                                }
                                else
                                {
                                    // Rejections are matched on the upper-cased detail code. 007
                                    // counts as a success because the certificate is already
                                    // cancelled, 355 becomes a not-found error, and anything else
                                    // records the code, error and message.
                                    switch (response.detail.ToUpper())
                                    {
                                        case "DL_REJECT_MSG_007":
                                            sucessos += "Certificado " + garantiaInfo.Certificado + " já está cancelado na Assurant.\n";
                                            break;
                                        case "DL_REJECT_MSG_355":
                                            erros += String.Format("Item {0}: Certificado {1} não localizado na Assurant.\n", garantiaInfo.Item, garantiaInfo.Certificado);
                                            break;
                                        default:
                                            erros += String.Format("Item {0}: Erro {1} - {2} {3}\n", garantiaInfo.Item, response.code, response.error, response.message);
                                            break;
                                    }
                                }
                            } 
                            catch (Exception ex)
                            {
                                erros += String.Format("Item {0}: {1}\n", garantiaInfo.Item, ex.Message);
                            }
                        }
                    }
                    // As with issuing, any item error fails the whole result, and the text puts
                    // the successes before the errors.
                    if (!String.IsNullOrWhiteSpace(erros))
                    {
                        return Retorno<String>.Error((sucessos + "\n" + erros).Trim());
                    }

                    return Retorno<String>.Ok(sucessos.Trim());
                } 
                catch (Exception ex)
                {
                    return Retorno<String>.Error("Erro ao cancelar garantia: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds one enrollment request per warranty item of the order. Item 0 selects every item,
        /// and any other value selects just that item. Inner joins drop items that lack a warranty
        /// table row for their price, a type 30 or 31 warranty, branch settings, a customer record,
        /// a stock record or a stock group. A missing brand becomes an empty string.
        /// </summary>
        private static List<AssurantData> GetGarantiaRequests(SqlConnection con, Int64 idPedido, Int32 item)
        {
            // Item and Plano must stay the first two columns, because TransformIntoEnrollment
            // reads them by position. Other columns are matched to DTO properties by their
            // aliases. Dates use style 103 (dd/mm/yyyy). The first and last words of the customer
            // name are split out: "Ana Maria Silva" gives "Ana" and "Silva", and a one-word name
            // like "Ana" gives "Ana" for both. Duration is the factory months plus the warranty
            // term, each defaulting to 12, so 12 + 24 gives 36.
            return fnBanco.ExecuteIn(con, null, @"
                    SELECT 
                        -- Identificação da Garantia
                        pvg.tbPedidoVendaItem_Item [Item],
                        g.tbGarantias_Plano [Plano],
                        -- Dados do Seller (Seller)
                        gc.tbGarantiasConfiguracao_RetailerCode [SellerCode],
                        '' [SellerBranchCode], 
                        -- Dados do Cliente (Customer)
                        case when c.tbClientes_TipoDocumento = 'CPF' then 'F' else 'J' end [CustomerType],
                        c.tbClientes_CPFCNPJ [CustomerTaxID],
                        c.tbClientes_email [CustomerEmailAddress],
                        convert(varchar, c.tbClientes_DTNascimento, 103) [CustomerDateOfBirth],
                        dbo.SoDigitos(c.tbClientes_Fone1) [CustomerPhoneNumber],
                        substring(c.tbClientes_Nome, 1, charindex(' ', c.tbClientes_Nome + ' ') - 1) [CustomerFirstName],
                        reverse(substring(reverse(c.tbClientes_Nome), 1, charindex(' ', reverse(c.tbClientes_Nome) + ' ') - 1)) [CustomerLastName],
                        c.tbClientes_Logradouro [CustomerAddress],
                        c.tbClientes_EndComplemento [CustomerAddressComplement],
                        c.tbClientes_Bairro [CustomerAddressNeighbor],
                        c.tbClientes_Cidade [CustomerAddressCity],
                        c.tbClientes_uf [CustomerAddressState],
                        c.tbClientes_cep [CustomerAddressZipCode],
                        -- Dados do Produto (ProductSKU)
                        convert(varchar, pvg.tbPedidoVendaGarantia_DtProduto, 103) [ProductSKUSalesDate],
                        pvg.tbPedidoVendaGarantia_VlrProduto [ProductSKUSalesPrice],
                        isnull(em.tbEstoqueMarca_Descricao, '') [ProductSKUBrand],
                        ef.tbEstoqueFicha_Descricao [ProductSKUModel],
                        ef.tbEstoqueFicha_Descricao [ProductSKUDescription],
                        pvg.tbPedidoVendaGarantia_Serie [ProductSKUSerialNumber],
                        ef.tbEstoqueFicha_Referencia [ProductSKUID],
                        isnull(gt.tbGarantiasTabela_GarantiaFabrica, 12) [ProductSKUManufacturerWarrantyMonths],
                        case when eg.tbEstoqueGrupo_Tipo = 'AP' then pvg.tbPedidoVendaGarantia_Serie else null end [ProductSKUImeiNumber],
                        -- Dados do Garantia (Insurance)
                        pvi.tbPedidoVendaItem_VlrTotal [InsuranceGrossPremium],
                        convert(varchar, pv.tbPedidoVenda_DTPedido, 103) [InsuranceSalesDate],
                        isnull(gt.tbGarantiasTabela_CodigoSeguradora, ef.tbEstoqueFicha_Referencia) [InsuranceProductCode], -- UTILIZAR A TABELA DE VALORES DA ASSURANT
                        pvg.tbPedidoVendaGarantia_Contrato [InsuranceCertificateNumber],
                        (isnull(gt.tbGarantiasTabela_GarantiaFabrica, 12) + isnull(gt.tbGarantiasTabela_PrazoGarantia, 12)) [InsuranceDurationMonths],
                        -- Dados de Lottery (Lottery)
                        tbPedidoVendaGarantia_NumeroSorte [LotteryNumber],
                        tbPedidoVendaGarantia_SerieSorte [LotterySerial]
                    FROM tbPedidoVendaItem pvi
                        JOIN tbPedidoVendaGarantia pvg 
                            ON pvg.tbPedidoVenda_Id = pvi.tbPedidoVenda_Id 
                           AND pvg.tbPedidoVendaItem_Item = pvi.tbPedidoVendaItem_Item
                        JOIN tbGarantiasTabela gt 
                            ON gt.tbEstoqueFicha_id = pvi.tbEstoqueFicha_id
                           AND pvi.tbPedidoVendaItem_VlrTotal between gt.tbGarantiasTabela_MenorValor AND tbGarantiasTabela_MaiorValor
                        JOIN tbGarantias g 
                            ON g.tbGarantias_id = gt.tbGarantias_id
                           AND g.tbGarantias_TipoForm in (30, 31)
                        JOIN tbPedidoVenda pv ON pv.tbPedidoVenda_id = pvi.tbPedidoVenda_id
                        JOIN tbGarantiasConfiguracao gc 
                            ON gc.tbGarantias_id = g.tbGarantias_id 
                           AND gc.tbfiliais_id = pv.tbFiliais_id
                        JOIN tbClientes c ON c.tbClientes_CPFCNPJ = pv.tbClientes_CPFCNPJ
                        JOIN tbEstoqueFicha ef ON ef.tbEstoqueFicha_id = pvg.tbEstoqueFicha_id
                        LEFT JOIN tbEstoqueMarca em ON em.tbEstoqueMarca_Id = ef.tbEstoqueMarca_Id
                        JOIN tbEstoqueGrupo eg ON eg.tbEstoqueGrupo_id = ef.tbEstoqueGrupo_id
                    WHERE pv.tbPedidoVenda_id = @p1
                      AND (@p2 = 0 or pvi.tbPedidoVendaItem_Item = @p2)", new Object[] { idPedido, item },
                TransformIntoEnrollment
            );
        }

        /// <summary>
        /// Loads, for each warranty item of the order, the state the issue and cancel flows check
        /// (item, invoice requirement, certificate) together with the API settings for that item's
        /// warranty and branch. Item 0 selects every item. The join conditions match the enrollment
        /// query, so both return the same items.
        /// </summary>
        private static List<(AssurantGarantiaInfo, AssurantApiSetup)> GetGarantias(SqlConnection con, Int64 idPedido, Int32 item)
        {
            return fnBanco.ExecuteIn(con, null, @"
                    SELECT
                        -- Info do Pedido
                        pvg.tbPedidoVendaItem_Item [Item],
                        iif(nullif(pvg.tbPedidoVendaGarantia_NFCompra, '') is null, 1, 0) [RequerNF],
                        pvg.tbPedidoVendaGarantia_Contrato [Certificado],

                        -- Configuração Garantia (Setup)
                        tbGarantiasConfiguracao_Url [BaseUrl],
                        tbGarantiasConfiguracao_Senha [ApiKey],
                        tbGarantiasConfiguracao_RetailerCode [SellerCode],
                        tbGarantias_TipoForm [TipoGarantia]
                    FROM tbPedidoVenda pv
                    JOIN tbPedidoVendaItem pvi ON pvi.tbPedidoVenda_Id = pv.tbPedidoVenda_Id
                    -- Dados da Garantia 
                    JOIN tbPedidoVendaGarantia pvg 
                        ON pvg.tbPedidoVenda_Id = pvi.tbPedidoVenda_Id 
                        AND pvg.tbPedidoVendaItem_Item = pvi.tbPedidoVendaItem_Item
                    JOIN tbGarantiasTabela gt 
                        ON gt.tbEstoqueFicha_id = pvi.tbEstoqueFicha_id
                        AND pvi.tbPedidoVendaItem_VlrTotal between gt.tbGarantiasTabela_MenorValor AND tbGarantiasTabela_MaiorValor
                    JOIN tbGarantias g 
                        ON g.tbGarantias_id = gt.tbGarantias_id
                       AND g.tbGarantias_TipoForm in (30, 31)
                    JOIN tbGarantiasConfiguracao gc 
                        ON gc.tbGarantias_id = g.tbGarantias_id 
                        AND gc.tbfiliais_id = pv.tbFiliais_id
                    -- Verificação  do Pedido de Origem do Serial
                    /*OUTER APPLY (
                        SELECT TOP (1) 
                            nfRef.tbNotaFiscal_Status
                        FROM tbEstoqueSeriais es 
                        JOIN tbPedidoVendaSeriais pvsRef ON pvsRef.tbEstoqueSeriais_id = es.tbEstoqueSeriais_id
                        JOIN tbPedidoVenda pvRef ON pvRef.tbPedidoVenda_Id = pvsRef.tbPedidoVenda_id AND pvRef.tbFiliais_id = pv.tbFiliais_id AND convert(date, pvRef.tbPedidoVenda_DTPedido) = convert(date, pv.tbPedidoVenda_DTPedido)
                        LEFT JOIN tbNotaFiscal nfRef ON nfRef.tbNotaFiscal_Id = pvRef.tbNotaFiscal_Id
                        WHERE es.tbEstoqueSeriais_Serial = pvg.tbPedidoVendaGarantia_Serie
                    ) pvRef*/
                    WHERE pv.tbPedidoVenda_Id = @p1
                      AND (@p2 = 0 or pvi.tbPedidoVendaItem_Item = @p2)", new Object[] { idPedido, item },
                TransformIntoGarantiaInfo
            );
        }

        /// <summary>
        /// Maps each row into a pair: the warranty state and the API settings. Both are filled from
        /// the same row through their cached column mappings.
        /// </summary>
        private static List<(AssurantGarantiaInfo, AssurantApiSetup)> TransformIntoGarantiaInfo(SqlDataReader reader)
        {
            // The mappings are built from the current reader's columns only on the first call and
            // are then kept for the life of the process.
            if (AssurantGarantiaInfoHead == null)
            {
                AssurantGarantiaInfoHead = DataConverter.CreateHead<AssurantGarantiaInfo>(reader, true);
            }
            if (SetupApiHead == null)
            {
                SetupApiHead = DataConverter.CreateHead<AssurantApiSetup>(reader, true);
            }

            var garantias = new List<(AssurantGarantiaInfo, AssurantApiSetup)>();
            while (reader.Read())
            {
                garantias.Add((
                    DataConverter.CreateInstance<AssurantGarantiaInfo>(reader, AssurantGarantiaInfoHead),
                    DataConverter.CreateInstance<AssurantApiSetup>(reader, SetupApiHead)
                ));
            }

            return garantias;
        }

        /// <summary>
        /// Maps each enrollment row into an AssurantData holding its item, plan and full request.
        /// Each DTO is filled from the same row through its own cached mapping, and the payment
        /// type is fixed to "SellerCollects". Item and Plano are read by column position 0 and 1,
        /// and a null plan becomes a null Int32?.
        /// </summary>
        private static List<AssurantData> TransformIntoEnrollment(SqlDataReader reader)
        {
            if (SellerHead == null)
            {
                SellerHead = DataConverter.CreateHead<SellerDto>(reader, true);
            }
            if (CustomerHead == null)
            {
                CustomerHead = DataConverter.CreateHead<CustomerDto>(reader, true);
            }
            if (InsuranceHead == null)
            {
                InsuranceHead = DataConverter.CreateHead<InsuranceEnrollmentDto>(reader, true);
            }
            if (LotteryHead == null)
            {
                LotteryHead = DataConverter.CreateHead<LotteryDto>(reader, true);
            }
            if (ProductSkuHead == null)
            {
                ProductSkuHead = DataConverter.CreateHead<ProductSkuDto>(reader, true);
            }


            var enrollments = new List<AssurantData>();
            while (reader.Read())
            {
                enrollments.Add(new AssurantData
                {
                    Item = reader.GetInt32(0),
                    Plano = reader.IsDBNull(1) ? (Int32?)null : reader.GetInt32(1),
                    Requisicao = new EnrollmentRequestDto()
                    {
                        Seller = DataConverter.CreateInstance<SellerDto>(reader, SellerHead),
                        Customer = DataConverter.CreateInstance<CustomerDto>(reader, CustomerHead),
                        Insurance = DataConverter.CreateInstance<InsuranceEnrollmentDto>(reader, InsuranceHead),
                        Lottery = DataConverter.CreateInstance<LotteryDto>(reader, LotteryHead),
                        PaymentInfo = new PaymentInfoDto() {
                            PaymentInfoType = "SellerCollects"
                        },
                        ProductSKU = DataConverter.CreateInstance<ProductSkuDto>(reader, ProductSkuHead)
                    }
                });
            }
            return enrollments;
        }

        /// <summary>
        /// Turns a failed enrollment response into a message for the user. Known status codes get
        /// fixed texts, code 416 is refined by the name of the rejected field, and every other case
        /// returns the API's own message.
        /// </summary>
        private static String TratamentoMensagemErro(EnrollmentResponseDto response)
        {
            switch (response.code) {
                case 416: //Código retornado quando algum campo não está inválido de acordo com o manual de integração, aqui serão tratados com ums mensagem melhor para o usuário daquele campo específico
                    // A 416 whose field name is not in this list leaves the switch through break
                    // and falls back to response.message below.
                    switch (response.nomeCampo)
                    {
                        case "CustomerPhoneNumber":
                            return "Número de telefone do cliente inválido. Realize a correção no cadastro do cliente.";
                        case "CustomerEmailAddress":
                            return "Endereço de e-mail do cliente inválido. Realize a correção no cadastro do cliente.";
                        case "CustomerDateOfBirth":
                            return "Data de nascimento do cliente inválida. Realize a correção no cadastro do cliente.";
                        case "ProductSKUSerialNumber":
                            return "Número de série do produto inválido.";
                        case "ProductSKUID":
                            return "ID do produto inválido.";
                        case "InsuranceSalesDate":
                            return "Data de venda do seguro inválida.";
                        case "InsuranceCertificateNumber":
                            return "Número do certificado de seguro inválido.";
                        case "InsuranceGrossPremium":
                            return "Prêmio bruto do seguro inválido.";
                        case "InsuranceDurationMonths":
                            return "Duração do seguro inválida.";
                        case "LotteryNumber":
                            return "Número da loteria inválido.";
                        case "LotterySerial":
                            return "Série da loteria inválida.";
                        case "PaymentInfoType":
                            return "Tipo de informação de pagamento inválido.";
                        case "SellerCode":
                            return "Código do vendedor inválido.";
                        case "SellerBranchCode":
                            return "Código da filial do vendedor inválido.";
                        case "CustomerType":
                            return "Tipo de cliente inválido.";
                    } break;

                case 400: 
                    return "O serviço da Assurant se encontra indisponível.";
                
                case 403:
                    return "O serviço da Assurant se encontra com problemas de auteticação.";
                
                case 406:
                    return "Ocorreu uma inconsistência nos dados enviados para a Assurant.";
                
                case 500:
                    return "O serviço da Assurant se encontra indisponível. Entrar em contato com a Assurant.";
            }
            return response.message;


        }


    }
}
