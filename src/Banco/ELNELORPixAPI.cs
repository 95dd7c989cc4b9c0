/*
 * Creates, looks up, cancels and refunds PIX charges for sales orders through an HTTP payments API
 * at URL_API, using per-store credentials read from tbSetupELNELORPix. Public methods validate
 * their arguments, load the store's active setup and throw when it is missing, then delegate to
 * the private Http methods. Those methods send the setup's headers through Funcoes.Http and read
 * the reply as a Dto.Transacao. GerarQRCode also checks the order in SQL before requesting a
 * charge. Errors reach callers as exceptions carrying a message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json;

namespace wsCaixa.Banco
{
    public class ELNELORPixAPI
    {
        /// <summary>
        /// Base address shared by every request in this class; each call appends a path such as
        /// "pagamentos".
        /// </summary>
        public static string URL_API = "http://203.0.113.28:8091";
        private static string ChaveIntegradora => System.Configuration.ConfigurationManager.AppSettings["ELNELORPix-Integradora"];

        public class ELNELORPixRequest
        {
            public string Pedido { get; set; }
            public decimal Valor { get; set; }
        }

        /// <summary>
        /// One store's active PIX setup; Chave and Gateway are sent as request headers by
        /// ToHeaders.
        /// </summary>
        public class SetupELNELORPix
        {
            public string Ambiente;
            public string Gateway;
            public string Chave;
            public SetupELNELORPix(DataRow row)
            {
                Ambiente = row.Field<string>("Ambiente");
                Gateway = row.Field<string>("Gateway");
                Chave = row.Field<string>("Chave");
            }
            /// <summary>
            /// Overload that runs inside the caller's connection and transaction. Only one active
            /// row is read, with no ordering, and null is returned when the store has none.
            /// </summary>
            public static SetupELNELORPix Consultar(SqlConnection Conn, SqlTransaction Tran, int FilialId)
            {
                var result = Banco.fnBanco.executeComTransacao($@"Select top 1 Gateway, Ambiente, Chave from tbSetupELNELORPix where tbFiliais_id = {FilialId} and Status = 'Ativo'",
                    Conn, Tran, false);

                if (result == null || result.Rows.Count == 0)
                    return null;

                return new SetupELNELORPix(result.Rows[0]);
            }

            /// <summary>
            /// Same lookup on a database chosen by stBanco; callers turn the null result into an
            /// exception.
            /// </summary>
            public static SetupELNELORPix Consultar(string stBanco, int FilialId)
            {
                var result = Banco.fnBanco.execute($@"Select top 1 Gateway, Ambiente, Chave from tbSetupELNELORPix where tbFiliais_id = {FilialId} and Status = 'Ativo'",
                    stBanco);

                if (result == null || result.Rows.Count == 0)
                    return null;

                return new SetupELNELORPix(result.Rows[0]);
            }

            /// <summary>
            /// Ambiente is loaded but not sent; only the key and the gateway identify the store to
            /// the API.
            /// </summary>
            public Dictionary<string, string> ToHeaders()
            {
                return new Dictionary<string, string>
                {
                    { "x-secret-key", Chave },
                    { "x-provider", Gateway }
                };
            }


        }

        /// <summary>
        /// Validates the amount, order and store in that order, then checks the order itself.
        /// Example: an order totalling 100 accepts a 60 charge but rejects 150, so partial charges
        /// are allowed while overcharging is not.
        /// </summary>
        public static Dto.Transacao GerarQRCode(string stBanco, int idFilial, long idPedido, decimal dValor)
        {
            if (dValor <= 0) 
                throw new Exception("Valor inválido");

            if (idPedido <= 0)
                throw new Exception("Pedido inválido");

            if (idFilial <= 0)
                throw new Exception("Filial inválida");

            var setup = SetupELNELORPix.Consultar(stBanco, idFilial) ?? throw new Exception("Sua loja não possui configuração de PIX ativa");

            // Inner join on the client's CPF/CNPJ, so an order whose client row is absent is
            // reported as "Pedido não encontrado".
            var dtPedido = fnBanco.execute($@"Select top 1 pv.tbPedidoVenda_Pedido, pv.tbPedidoVenda_ValorPedido, pv.tbPedidoVenda_Recebido, pv.tbClientes_Cpfcnpj, c.tbClientes_Nome
                                          From tbPedidoVenda pv
                                          Join tbClientes c on c.tbClientes_Cpfcnpj = pv.tbClientes_Cpfcnpj
                                          Where tbPedidoVenda_id = {idPedido}", stBanco);

            if (dtPedido == null || dtPedido.Rows.Count == 0) 
                throw new Exception("Pedido não encontrado");

            var rowPedido = dtPedido.Rows[0];

            if (rowPedido.Field<Boolean>("tbPedidoVenda_Recebido")) 
                throw new Exception("Pedido já recebido");

            if (rowPedido.Field<decimal>("tbPedidoVenda_ValorPedido") < dValor) 
                throw new Exception("Valor do pedido é inferior ao informado");

            var cpf = rowPedido.Field<string>("tbClientes_Cpfcnpj");
            var cliente = rowPedido.Field<string>("tbClientes_Nome");
            var numeroPedido = rowPedido.Field<string>("tbPedidoVenda_Pedido");

            // The placeholder client "CONSUMIDOR" has no real document, so the name and CPF are
            // blanked and GerarQrCode then omits the client block.
            if (cpf.Equals("CONSUMIDOR", StringComparison.OrdinalIgnoreCase))
            {
                cpf = cliente = string.Empty;
            }

            // The order number serves both as the charge's external reference and inside the
            // description, e.g. "Pedido 123".
            var view = GerarQrCode(setup, dValor, "Pedido " + numeroPedido, numeroPedido, cpf, cliente);
            
            return view ?? throw new Exception("Erro não identificado ao gerar QRCode");
        }

        public static Dto.Transacao Consultar(string stBanco, int idFilial, string orderId)
        {
            if (idFilial <= 0)
                throw new Exception("Filial inválida");

            if (string.IsNullOrWhiteSpace(stBanco))
                throw new Exception("Banco inválido");

            var setup = SetupELNELORPix.Consultar(stBanco, idFilial) ?? throw new Exception("Sua loja não possui configuração de PIX ativa");

            return Consultar(setup, orderId);
        }

        public static Dto.Transacao Consultar(SetupELNELORPix setup, string orderId)
        {
            if (string.IsNullOrWhiteSpace(orderId))
                throw new Exception("Order Id inválido");

            return _Consultar(setup, orderId);
        }

        /// <summary>
        /// Looks the charge up first: a charge with status exactly "PAGO" is refunded for its full
        /// Amount, and any other status is cancelled. The returned object is the reply of that
        /// second call.
        /// </summary>
        public static Dto.Transacao Cancelar(SetupELNELORPix setup, string orderId)
        {
            if (string.IsNullOrWhiteSpace(orderId))
                throw new Exception("Order Id inválido");

            var toCancel = _Consultar(setup, orderId) ?? throw new Exception("Transação não encontrada");

            toCancel.OrderId = orderId;

            if (toCancel.Status == "PAGO")
            {
                toCancel = _Estornar(setup, orderId, toCancel.Amount);
            }
            else
            {
                toCancel = _Cancelar(setup, orderId);
            }

            return toCancel;
        }

        public static Dto.Transacao Cancelar(string stBanco,  int idFilial, string orderId)
        {
            if (idFilial <= 0)
                throw new Exception("Filial inválida");

            if (string.IsNullOrWhiteSpace(stBanco))
                throw new Exception("Banco inválido");

            var setup = SetupELNELORPix.Consultar(stBanco, idFilial) ?? throw new Exception("Sua loja não possui configuração de PIX ativa");

            return Cancelar(setup, orderId);
        }

        #region Http final methods
        /// <summary>
        /// Refund is sent as PATCH on "pagamentos" with the value and order id in the body.
        /// </summary>
        private static Dto.Transacao _Estornar(SetupELNELORPix setup, string orderId, decimal valor)
        {
            return Funcoes.Http.ReadResult<Dto.Transacao>(
                Funcoes.Http.MakeWithBody(URL_API, $"pagamentos", new Dto.EstornoBody() { valor = valor, order_id = orderId }, "PATCH", null, setup.ToHeaders()),
                true
            );
        }
        /// <summary>
        /// Cancellation is sent as DELETE on "pagamentos" with the order id in the body rather than
        /// in the path.
        /// </summary>
        private static Dto.Transacao _Cancelar(SetupELNELORPix setup, string orderId)
        {
            return Funcoes.Http.ReadResult<Dto.Transacao>(
                Funcoes.Http.MakeWithBody(URL_API, $"pagamentos", new Dto.OrderBody() { order_id = orderId }, "DELETE", null, setup.ToHeaders()),
                true
            );
        }
        /// <summary>
        /// Lookup puts orderId directly into the path, e.g. "pagamentos/abc".
        /// </summary>
        private static Dto.Transacao _Consultar(SetupELNELORPix setup, string orderId)
        {
            return Funcoes.Http.ReadResult<Dto.Transacao>(
                Funcoes.Http.MakeRequest(URL_API, $"pagamentos/{orderId}", "GET", null, setup.ToHeaders()),
                true
            );
        }
        /// <summary>
        /// Builds an instant-payment request; the client block is attached only when a CPF/CNPJ is
        /// present.
        /// </summary>
        private static Dto.Transacao GerarQrCode(SetupELNELORPix setup, decimal valor, string descricao, string pedido, string clienteCpf, string clienteNome)
        {
            Dto.TransacaoBuilder builder = new Dto.TransacaoBuilder() 
            { 
                Tipo = Dto.TipoPagamento.INSTANTANEO, 
                ExternalReference = pedido,
                Descricao = descricao,
                Valor = valor,
            };

            if (!string.IsNullOrWhiteSpace(clienteCpf))
            {
                builder.Cliente = new Dto.TransacaoCliente()
                {
                    Nome = clienteNome,
                    CPFCNPJ = clienteCpf
                };
            }

            return Funcoes.Http.ReadResult<Dto.Transacao>(
                Funcoes.Http.MakeWithBody(URL_API, "pagamentos", builder, "POST", null, setup.ToHeaders()),
                true
            );
        }
        #endregion
    }
}
