/*
 * Mirrors a nested JSON reply for a device trade-in order. A root with a success flag wraps Data,
 * which wraps ADado, which holds the order number, status, the Parceiro, Vendedor and Cliente
 * records, the device and the sale. The device's condition answers are kept as strings.
 */
using Newtonsoft.Json;

namespace wsCaixa.Dto
{
    public class OutletDoCelularRoot
    {
        public OutletDoCelularDataWrapper Data { get; set; }

        public bool Success { get; set; }
    }

    public class OutletDoCelularDataWrapper
    {
        /// <summary>
        /// ADado is the wrapper's only member, so an order is reached as Root.Data.ADado.
        /// </summary>
        public OutletDoCelularADado ADado { get; set; }
    }

    public class OutletDoCelularADado
    {
        public int NrOrdem { get; set; }

        public string Status { get; set; }

        public OutletDoCelularParceiro Parceiro { get; set; }

        public OutletDoCelularVendedor Vendedor { get; set; }

        public OutletDoCelularCliente Cliente { get; set; }

        public OutletDoCelularAparelho Aparelho { get; set; }

        public OutletDoCelularVenda Venda { get; set; }
    }

    public class OutletDoCelularAparelho
    {
        public string Modelo { get; set; }

        public string Cor { get; set; }

        public string CodigoIntegracao { get; set; }

        public string Imei { get; set; }

        public string AparelhoLigando { get; set; }

        public string AparelhoPossuiRedeOperadora { get; set; }

        public string AparelhoPossuiDefeito { get; set; }

        public string AparelhoTelaPossuiDefeito { get; set; }
    }

    public class OutletDoCelularVenda
    {
        public string Tipo { get; set; }

        public decimal Valor { get; set; }

        /// <summary>
        /// Data stays a string, so its date format is whatever the reply sends; only Valor is
        /// parsed, as a decimal.
        /// </summary>
        public string Data { get; set; }
    }
}
