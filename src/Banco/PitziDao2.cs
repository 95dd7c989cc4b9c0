/*
 * Links sales records in SQL Server to the warranty API in PitziApi. Activation first runs
 * RetornaCredenciais to load the store's API credentials and any stored policy id for one sale
 * item. It then runs AtivarOrder, which builds the order with PegarDados, creates it remotely and
 * writes the returned id back to tbPedidoVendaGarantia. RetornaTermo reuses that path when no
 * policy is stored yet, then checks the order's device verification and downloads its service
 * terms. ConsultaPitziSeguro, AtivarPitziSeguro and VisualizarTermo turn exceptions into
 * PitziResult values, while the methods they call throw PitziException or Exception.
 */
using Functions.Code;
using System;
using System.Linq;
using System.Net;
using System.Data.SqlClient;
using System.Data;

namespace wsCaixa.Banco
{
    public class PitziDao2
    {
        /// <summary>
        /// Returns a monthly price for a warranty plan. When registro is set and an active order
        /// already exists for the IMEI under the same plan, the price comes from that order;
        /// otherwise a fresh product search decides it.
        /// </summary>
        public static PitziResult<PitziProduct> ConsultaPitziSeguro(string UrlPitzi, string UserPitzi, string PassPitzi, string stIMEI, string stReferencia, string stEAN, string stDescricao, string stPlan, decimal devicePrice, bool registro)
        {
            try
            {
                var pitzi = new PitziGarantia
                {
                    UrlPitzi = UrlPitzi,
                    UserPitzi = UserPitzi,
                    PassPitzi = PassPitzi
                };

                if (registro)
                {
                    var searchOrder = PitziApi.SearchImei(pitzi, stIMEI);
                    var order = searchOrder.value?.order;
                    if (searchOrder.IsOk() && order != null && order.active)
                    {                       
                       // stPlan is compared as text with the order's plan_id, so "12" matches plan
                       // 12. A null stPlan throws here and ends in the generic catch.
                       if (stPlan.Equals(order.plan_id.ToString()))
                        {
                            // Prefers the first EAN recorded on the existing order, and falls back
                            // to the caller's EAN when that entry is blank or missing.
                            var ean = string.IsNullOrWhiteSpace(order.product_eans.FirstOrDefault()) ? stEAN : order.product_eans.FirstOrDefault();

                            PitziResult<PitziProduct> result = PitziApi.SearchPrice(pitzi, stReferencia, stIMEI, ean, order.product_model, stPlan, devicePrice);

                            // A found product whose price is zero falls through to the normal
                            // search below.
                            if (result.IsOk() && result.value.product.price > 0)
                            {
                                var product = result.value.product;
                                PitziProductInfo productInfo = new PitziProductInfo()
                                {
                                    id = product.id,
                                    name = product.name,
                                    price = Math.Round((double)(order.plan_price / 12.0f), 2),
                                    product_fee = product.product_fee
                                };

                                // Only id, name, price and product_fee are kept, and status and
                                // message stay null.
                                return new PitziResult<PitziProduct>(new PitziProduct(productInfo));
                            }
                        }
                    }
                 }          

                 // Reached when registro is false, no active order matched, the plan differed or
                 // the repricing found no priced product.
                 var resultSearch = PitziApi.SearchPrice(pitzi, stReferencia, stIMEI, stEAN, stDescricao, stPlan, devicePrice);

                 // On failure, With<PitziProduct>() keeps status, message, errors and Response but
                 // drops the value.
                 PitziResult<PitziProduct> response = resultSearch.IsOk() ? resultSearch.With<PitziProduct>(resultSearch.value) : resultSearch.With<PitziProduct>();

                 if (!response.IsOk())
                 {
                     // ReadResult returns 404 with Response set, so the message is replaced with a
                     // hint to check that the product's EAN is linked on the API side.
                     if (response.Response?.StatusCode == HttpStatusCode.NotFound)
                     {
                         response.message = "Não foi possível localizar o valor na Pitzi. Verifique se o EAN cadastrado na ficha de produto se encontra vinculado na Pitzi!";
                     }
                 }
                 return response;
            }
            catch (Exception ex)
            {
                // A PitziException that carries a result keeps that result's status and message.
                // Any other exception becomes a generic operational error with its own text.
                if (ex is PitziException pitzi && pitzi.Result != null)
                {
                    return pitzi.Result.With<PitziProduct>();
                }
                return new PitziResult<PitziProduct>
                {
                    status = "Ocorreu um erro operacional",
                    message = ex.Message
                };
            }
        }

        /// <summary>
        /// Creates remote orders for the warranty items of an issued invoice (status 'E') whose
        /// guarantee form is type 4 and not received through the website. It uses the caller's
        /// connection and transaction.
        /// </summary>
        public static void AcionaGarantiaEmitida(SqlConnection Conn, SqlTransaction Tran, long idNotaFiscal)
        {
            try
            {
                // Only items that have both a serial and a guarantee product id are selected.
                DataRowCollection dataGarantiaAtiva = fnBanco.executeComTransacao($@"SELECT 
                                                pv.tbPedidoVenda_id [idPedido], 
                                                pvg.tbPedidoVendaGarantia_Serie [Serial],
                                                pvg.tbPedidoVendaItem_Item [Item]
                                            FROM tbPedidoVenda pv
                                                JOIN tbNotaFiscal nf ON nf.tbNotaFiscal_id = pv.tbNotaFiscal_id 
                                                                        AND nf.tbNotaFiscal_Status = 'E'
                                                JOIN tbPedidoVendaItem pvi on pvi.tbPedidoVenda_id = pv.tbPedidoVenda_id
                                                JOIN tbPedidoVendaGarantia pvg ON pvg.tbPedidoVenda_Id = pvi.tbPedidoVenda_Id 
                                                                                  and pvg.tbPedidoVendaItem_Item = pvi.tbPedidoVendaItem_Item
                                                JOIN tbGarantiasTabela gt ON gt.tbEstoqueFicha_id = pvi.tbEstoqueFicha_id
                                                JOIN tbGarantias g ON g.tbGarantias_id = gt.tbGarantias_id
                                                                      AND g.tbGarantias_TipoForm = 4
                                                                      AND g.tbGarantias_RecebimentoWebSite = 0
                                            WHERE pv.tbNotaFiscal_id = {idNotaFiscal}
                                                AND isnull(pvg.tbPedidoVendaGarantia_Serie, '') <> ''
                                                AND isnull(pvg.tbPedidoVendaGarantia_ProductIdGarantia, '') <> ''", Conn, Tran, false).Rows;
                foreach (DataRow garantia in dataGarantiaAtiva)
                {
                    var Serial = garantia["Serial"].ToString();
                    var idPedido = Convert.ToInt64(garantia["idPedido"]);
                    var item = Convert.ToInt32(garantia["Item"]);
                    // The credential lookup and the update in AtivarOrder use Conn with the
                    // caller's Tran.
                    var pitzi = RetornaCredenciais(Conn, idPedido, Serial, item, Tran);
                    // Because forced is true, AtivarOrder always uses the plain create endpoint
                    // and does not stop when a policy id is already stored.
                    AtivarOrder(Conn, pitzi, true, Tran);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The success result holds only the created partial order; failures are returned rather
        /// than thrown, following the same pattern as ConsultaPitziSeguro.
        /// </summary>
        public static PitziResult<PitziOrderPatial> AtivarPitziSeguro(string stNomeBanco, long idPedido, string stSerial, int numItem, bool forced)
        {
            try
            {
                return new PitziResult<PitziOrderPatial>(AtivarPitzi(stNomeBanco, idPedido, stSerial, numItem, forced));
            }
            catch (Exception ex)
            {
                if (ex is PitziException pitzi && pitzi.Result != null)
                {
                    return pitzi.Result.With<PitziOrderPatial>();
                }
                return new PitziResult<PitziOrderPatial>
                {
                    status = "Ocorreu um erro operacional",
                    message = ex.Message
                };
            }
        }
        /// <summary>
        /// Opens its own connection with no transaction, so the policy update inside AtivarOrder
        /// takes effect on its own.
        /// </summary>
        public static PitziOrderPatial AtivarPitzi(string stNomeBanco, long idPedido, string stSerial, int numItem, bool forced)
        {
            using (var connection = new SqlConnection(Conexao.ConnectionString(stNomeBanco)))
            {
                try
                {
                    connection.Open();
                    var credenciais = RetornaCredenciais(connection, idPedido, stSerial, numItem);
                    return AtivarOrder(connection, credenciais, forced);
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Wraps RetornaTermo. A device that is not confirmed surfaces here as a generic
        /// operational error whose message names the verification state, because RetornaTermo
        /// throws a plain Exception for that case.
        /// </summary>
        public static PitziResult<byte[]> VisualizarTermo(string stBanco, long idPedido, string stSerial, int numItem)
        {
            try
            {
                return new PitziResult<byte[]>(RetornaTermo(stBanco, idPedido, stSerial, numItem));
            }
            catch (Exception ex)
            {
                if (ex is PitziException pitzi && pitzi.Result != null)
                {
                    return pitzi.Result.With<byte[]>();
                }
                return new PitziResult<byte[]>
                {
                    status = "Ocorreu um erro operacional",
                    message = ex.Message
                };
            }
        }

        /// <summary>
        /// Returns the service-terms bytes for one sale item, creating the remote order first when
        /// none is stored.
        /// </summary>
        public static byte[] RetornaTermo(string stNomeBanco, long idPedido, string stSerial, int numItem)
        {
            using (var connection = new SqlConnection(Conexao.ConnectionString(stNomeBanco)))
            {
                try
                {
                    connection.Open();
                    var pitzi = RetornaCredenciais(connection, idPedido, stSerial, numItem);

                    // IdApolice 0 means no stored policy. AtivarOrder with forced false creates
                    // one and saves its id before the order and terms are requested.
                    if (pitzi.IdApolice == 0)
                    {
                        var order = AtivarOrder(connection, pitzi, false);
                        pitzi.IdApolice = order.id;
                    }

                    var orderResult = PitziApi.GetOrder(pitzi, pitzi.IdApolice);

                    if (orderResult == null)
                        throw new PitziException($"A ordem informada não foi localizada no sistema");

                    // Successful results from ReadResult carry neither status nor message, so
                    // either one being set means the call failed.
                    if (!string.IsNullOrWhiteSpace(orderResult.status) || !string.IsNullOrWhiteSpace(orderResult.message))
                    {
                        throw new PitziException($"{orderResult.status} - {orderResult.message ?? "Erro desconhecido"}", (object)orderResult as PitziResult<object>);
                    }

                    // Terms are fetched only after device verification reaches confirmed. The
                    // states pending, in_analysis and rejected get specific texts, and any other
                    // value gets a generic one.
                    if (orderResult.value.order.device_verification_status != "confirmed")
                    {
                        string statusText;

                        switch (orderResult.value.order.device_verification_status)
                        {
                            case "pending":
                                statusText = "Pendente de pagamento na Pitzi";
                                break;
                            case "in_analysis":
                                statusText = "Analise de confirmação na Pitzi";
                                break;
                            case "rejected":
                                statusText = "Aparelho com garantia rejeitada pela Pitzi";
                                break;
                            default:
                                statusText = "Status desconhecido, favor contatar o suporte";
                                break;
                        }

                        // This is a plain Exception rather than a PitziException, so
                        // VisualizarTermo reports it with the generic operational status.
                        throw new Exception($"O processo de garantia consta em estado diferente de aprovado! ({"$" + statusText})");
                    }

                    // Uses the id from the order body that was just fetched.
                    var termResult = PitziApi.GetServiceTerms(pitzi, orderResult.value.order.id);

                    if (termResult == null)
                        throw new PitziException($"A ordem informada não foi localizada no sistema");

                    // Applies the same failure test as the order lookup above.
                    if (!string.IsNullOrWhiteSpace(termResult.status) || !string.IsNullOrWhiteSpace(termResult.message))
                    {
                        throw new PitziException($"{termResult.status} - {termResult.message ?? "Erro desconhecido"}", (object)termResult as PitziResult<object>);
                    }
                    return termResult.value;
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the remote order for one warranty item and stores its id. It needs IdPedido and
        /// Serial to be set, and with forced false it refuses when a policy id already exists. When
        /// a transaction is given, it is applied to both PegarDados and the update.
        /// </summary>
        static PitziOrderPatial AtivarOrder(SqlConnection connection, PitziGarantia pitzi, bool forced, SqlTransaction transaction = null)
        {
            if (pitzi.IdPedido == 0)
            {
                throw new PitziException("Não foi fornecido o ID do Pedido de Venda!");
            }
            if (string.IsNullOrWhiteSpace(pitzi.Serial))
            {
                throw new PitziException("Não foi fornecido o Serial para ativação da Garantia!");
            }
            if (!forced && pitzi.IdApolice != 0)
            {
                throw new PitziException("O pedido de ordem na Pitzi já foi encaminhado!");
            }

            var order = PegarDados(connection, pitzi.IdPedido, pitzi.Serial, pitzi.Item, transaction);
            // Uses CreateOrder when activation is forced or the store has no website receipt;
            // otherwise it calls CreateRepresentantOrder.
            var response = !pitzi.RecebimentoWebSite || forced ? PitziApi.CreateOrder(pitzi, order) : PitziApi.CreateRepresentantOrder(pitzi, order);

            var value = response.value?.order;

            if (!response.IsOk())
            {
                // A 409 gets a message saying only integration-based receipt is allowed for this
                // partner type. Other failures fall through to the null-value check below.
                if (response?.Response?.StatusCode == HttpStatusCode.Conflict)
                {
                    throw new PitziException("Esse processo não é permitido para o tipo de parceiro na Pitzi. Somente o Recebimento via Integração da Pitzi é permitido.");
                }
            }

            // A missing order counts as failure even if the HTTP call succeeded, and the API's
            // status and message are passed on in the exception.
            if (value == null)
            {
                throw new PitziException($"{response.status} - {response.message ?? "Erro desconhecido"}", (object)response as PitziResult<object>);
            }

            // An id of 0 leaves the database untouched, but the order is still returned.
            if (value.id != 0)
            {
                // Matches the row by sale, serial and item, the same key that RetornaCredenciais
                // and PegarDados use.
                using (var command = new SqlCommand($"UPDATE tbPedidoVendaGarantia SET tbPedidoVendaGarantia_Apolice = @Apolice WHERE tbPedidoVenda_id = @IdPedido AND tbPedidoVendaGarantia_Serie = @Serial and tbPedidoVendaItem_Item = @Item", connection))
                {
                    command.Parameters.AddWithValue("@Apolice", value.id);
                    command.Parameters.AddWithValue("@IdPedido", pitzi.IdPedido);
                    command.Parameters.AddWithValue("@Serial", pitzi.Serial);
                    command.Parameters.AddWithValue("@Item", pitzi.Item);
                    // The command has to carry the transaction when the connection has one open,
                    // as it does when AcionaGarantiaEmitida is the caller.
                    command.Transaction = transaction;
                    command.ExecuteNonQuery();
                }
            }
            return value;
        }

        /// <summary>
        /// Loads the API credentials configured for the sale's branch and guarantee form type 4,
        /// along with the item value and the stored policy id. Throws PitziException when no
        /// configuration matches or the stored id is not an integer.
        /// </summary>
        static PitziGarantia RetornaCredenciais(SqlConnection connection, long idPedido, string stSerial, int numItem, SqlTransaction transaction = null)
        {
            PitziGarantia pitzi;

            // top 1, ordered by newest order date, keeps a single row when the joins match more
            // than one.
            using (var command = new SqlCommand(
                @"select top 1 
                            pv.tbPedidoVenda_Id [IdPedido],
                            isnull(tbGarantias_RecebimentoWebSite, 0) [RecebimentoWebSite],
                            tbGarantiasConfiguracao_url [UrlPitzi],
                            tbGarantiasConfiguracao_Usuario [UserPitzi],
                            tbGarantiasConfiguracao_Senha [PassPitzi],
                            pvi.tbPedidoVendaItem_VlrTotal [Valor],
                            pdg.tbPedidoVendaGarantia_Apolice [SIdApolice]
                        from tbpedidovenda pv
                            inner join tbpedidovendaitem pvi on pvi.tbPedidoVenda_id = pv.tbPedidoVenda_id
                            inner join tbPedidoVendaGarantia pdg on pdg.tbPedidoVenda_id = pvi.tbPedidoVenda_id 
                        			and pvi.tbPedidoVendaItem_Item = pdg.tbPedidoVendaItem_Item
                        			and pdg.tbPedidoVendaGarantia_Serie = @tbEstoqueSeriais_Serial
                        			and pdg.tbPedidoVendaItem_Item = @Item
                            inner join tbGarantiasTabela gt on gt.tbEstoqueFicha_id = pvi.tbEstoqueFicha_id
                            inner join tbGarantias t on t.tbGarantias_id = gt.tbGarantias_id 
                        				and t.tbGarantias_TipoForm = 4
                            inner join tbGarantiasConfiguracao gc on gc.tbGarantias_id = t.tbGarantias_id 
                        						 and gc.tbfiliais_id = pv.tbfiliais_id
                        where pv.tbPedidoVenda_id = @tbPedidoVenda_id
                        order by pv.tbPedidoVenda_DTPedido desc"
                , connection))
            {
                command.Parameters.AddWithValue("tbPedidoVenda_id", idPedido);
                command.Parameters.AddWithValue("tbEstoqueSeriais_Serial", stSerial);
                command.Parameters.AddWithValue("Item", numItem);
                command.Transaction = transaction;
                pitzi = fnBanco.ConvertInto<PitziGarantia>(command.ExecuteReader()).FirstOrDefault();
            }

            int ID_APOLICE = 0;
            if (pitzi == null)
            { throw new PitziException($"A loja do pedido de venda não possui garantia configurada sobre o pedido."); }

            // A null or empty SIdApolice leaves IdApolice at 0, "4521" gives 4521, and a
            // non-numeric value throws.
            if (!string.IsNullOrEmpty(pitzi.SIdApolice) && !int.TryParse(pitzi.SIdApolice, out ID_APOLICE))
            {
                throw new PitziException($"Não foi possível obter o ID desse pedido de venda Pitzi!");
            }

            // Removes every "/v2" from the base URL, so a base ending in /v2 loses that suffix;
            // SearchPriceV2 adds /v2 in its own path.
            pitzi.UrlPitzi = pitzi.UrlPitzi.Replace("/v2", "");
            pitzi.IdApolice = ID_APOLICE;
            // Serial and Item come from the arguments, since the query does not return them.
            pitzi.Serial = stSerial;
            pitzi.Item = numItem;

            return pitzi;
        }

        /// <summary>
        /// Builds the order body for one warranty item from the sale, customer, product, payment
        /// plan and seller; the column aliases match PitziOrderCreate property names. If no row
        /// matches, FirstOrDefault yields null.
        /// </summary>
        public static PitziOrderCreate PegarDados(SqlConnection connection, long idPedido, string stSerial, int numItem, SqlTransaction transaction = null)
        {
            // plan defaults to 1 when the product has no guarantee table row, and payment_method
            // is financed above one installment, otherwise upfront. external_id concatenates sale
            // id, branch id and item, so sale 123, branch 4 and item 2 give 12342. used_device
            // takes the SerialForaDaBase flag when it is set; otherwise it is 0 if the serial
            // appears on a received sale from the same day, and 1 if not.
            using (SqlCommand command = new SqlCommand(
                                            @"select 
                                                cl.tbClientes_Nome [name],
                                                dbo.sodigitos(cl.tbClientes_Fone1) [phonenumber],
                                                isnull(cl.tbClientes_email,'nd@nd.com') [email],
                                                dbo.UDF_TrocaAcentos(ef.tbEstoqueFicha_Descricao) [model],
                                                pvg.tbPedidoVendaGarantia_Serie [imei],
                                                isnull((select g.tbGarantias_Plano from tbGarantiasTabela gt
                                                join tbgarantias g on gt.tbGarantias_id = g.tbGarantias_id
                                                where gt.tbEstoqueFicha_id = pvi.tbEstoqueFicha_id),1) [plan],
                                                pvi.tbPedidoVendaItem_VlrTotal [planprice],
                                                isnull(cast(cf.tbCupomFiscal_NumeroCupom as varchar(10)),0) [coo],
                                                isnull(convert(varchar(10),pv.tbPedidoVenda_DTPedido,126),'') [date],
                                                case when fp.tbFinanceirasPlanos_QtdeParcelas > 1 then 'financed' else 'upfront' end [payment_method],
                                                fp.tbFinanceirasPlanos_QtdeParcelas [installments],
                                                concat(pv.tbPedidoVenda_id, pv.tbFiliais_id, pvg.tbPedidoVendaItem_Item)  [external_id],
                                                isnull(us.tbUsuarios_CPF,'') [seller_identifier],
                                                replace(replace(pv.tbClientes_CPFCNPJ, '-', ''), '.', '') [customer_document_number],
                                                isnull(pvg.tbpedidovendagarantia_ProductIdGarantia,0) [product_id],
                                                isnull(convert(varchar(10),cl.tbClientes_DTNascimento,126),'') [customer_birthdate],
                                                isnull(pvg.tbPedidoVendaGarantia_NFCompra,'') [invoice_number],
                                                isnull(convert(varchar(10),pvg.tbPedidoVendaGarantia_DtProduto,126),'') [invoice_date],
                                                isnull(pvg.tbPedidoVendaGarantia_VlrProduto,0) [device_value_paid],
                                                isnull(cl.tbClientes_Logradouro,'') [customer_address_street],
                                                isnull(cl.tbClientes_uf,'') [customer_address_state],
                                                isnull(cl.tbClientes_Cidade,'') [customer_address_city],
                                                isnull(cl.tbClientes_EndComplemento,'') [customer_address_complement],
                                                isnull(cl.tbClientes_EndNumero,'') [customer_address_number],
                                                isnull(replace(cl.tbClientes_cep,'-',''),'') [customer_address_zipcode],
                                                isnull(cl.tbClientes_Bairro,'') [customer_address_neighborhood],
                                                -- USED_DEVICE
                                                case when tbPedidoVendaGarantia_SerialForaDaBase is not null then tbPedidoVendaGarantia_SerialForaDaBase
                                                else isnull((select top 1 0
                                                        from tbPedidoVendaSeriais pvs2 
                                                        join tbPedidoVenda pv2 on pv2.tbPedidoVenda_id = pvs2.tbPedidoVenda_id
                                                        where pvs2.tbEstoqueSeriais_id = sr.tbEstoqueSeriais_id
                                                          and convert(date, pv2.tbPedidoVenda_DTPedido) = convert(date, pv.tbPedidoVenda_DTPedido)
                                                          and pv2.tbPedidoVenda_Recebido = 1
                                                    ), 1) end [used_device]
                                                from tbPedidoVenda pv
                                                    inner join tbPedidoVendaGarantia pvg on pvg.tbPedidoVenda_id = pv.tbPedidoVenda_id 
                                                                                            and pvg.tbPedidoVendaGarantia_Serie = @tbEstoqueSeriais_Serial
                                                    inner join tbPedidoVendaItem pvi on pvi.tbPedidoVenda_id = pv.tbPedidoVenda_id 
                                                                                        and pvi.tbPedidoVendaItem_Item = pvg.tbPedidoVendaItem_Item
                                                                                        and pvg.tbPedidoVendaItem_Item = @Item
                                                    left join tbEstoqueSeriais sr on sr.tbEstoqueSeriais_Serial = pvg.tbPedidoVendaGarantia_Serie
                                                    left join tbEstoqueFicha ef on ef.tbEstoqueFicha_id = isnull(sr.tbEstoqueFicha_id, pvg.tbEstoqueFicha_id)
                                                    inner join tbClientes cl on cl.tbClientes_CPFCNPJ = pv.tbClientes_CPFCNPJ
                                                    left join tbCupomFiscal cf on cf.tbPedidoVenda_id = pv.tbPedidoVenda_id
                                                    inner join tbFinanceirasPlanos fp on fp.tbFinanceirasPlanos_id = pv.tbFinanceirasPlanos_id
                                                    inner join tbUsuarios us on us.tbUsuarios_id = pv.tbUsuarios_id
                                                where pv.tbPedidoVenda_id = @tbPedidoVenda_id"
                , connection))
            {
                command.Parameters.AddWithValue("tbPedidoVenda_id", idPedido);
                command.Parameters.AddWithValue("tbEstoqueSeriais_Serial", stSerial);
                command.Parameters.AddWithValue("Item", numItem);
                command.Transaction = transaction;
                return fnBanco.ConvertInto<PitziOrderCreate>(command.ExecuteReader()).FirstOrDefault();
            }
        }
    }
}
