/*
 * Plain data types with no behavior: status string constants, request bodies naming an order (plus
 * an amount for a reversal), the inputs a transaction is built from, the resulting transaction
 * record, and voucher shapes. Lowercase property names stay as written, so name-based
 * serialization uses those exact spellings.
 */
using Newtonsoft.Json;
using System;

namespace wsCaixa.Dto
{
    /// <summary>
    /// Transacao.Status is a plain string, so nothing at the type level limits it to these values.
    /// </summary>
    class Status
    {
        public const string PENDENTE = "PENDENTE";
        public const string PAGO = "PAGO";
        public const string CANCELADO = "CANCELADO";
        public const string ESTORNADO = "ESTORNADO";
        public const string AGUARDANDO_ESTORNO = "AGUARDANDO_RETORNO";
    }

    public class EstornoBody
    {
        public String order_id { get; set; }
        /// <summary>
        /// Decimal keeps amounts exact in base ten, e.g. 10.10 stays 10.10.
        /// </summary>
        public Decimal valor { get; set; }
    }

    public class OrderBody
    {
        public String order_id { get; set; }
    }

    /// <summary>
    /// No defaults are set, so unassigned members read 0, false or null.
    /// </summary>
    public class TransacaoBuilder
    {
        public TipoPagamento Tipo { get; set; }
        public Decimal Valor { get; set; }
        public String Descricao { get; set; }
        public String ExternalReference { get; set; }
        public String ChavePix { get; set; }
        public TransacaoCliente Cliente { get; set; }
        public Boolean ValorAlteravel { get; set; }
        public long TempoExpiracao { get; set; }
        public bool GerarLink { get; set; }
        public bool Hibrido { get; set; }
    }

    public class Transacao
    {
        public string Fornecedor { get; set; }
        public string OrderId { get; set; }
        public string ExternalOrderId { get; set; }
        public string Status { get; set; }
        public decimal Amount { get; set; }
        public string QRCode { get; set; }
        public string QRCodeUrl { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public class DimoVoucher
    {
        public string voucherId { get; set; }
        public string storeUserId { get; set; }
        public decimal financingValue { get; set; }
        public decimal downPaymentValue { get; set; }
        public string imei { get; set; }
        public string status { get; set; }
    }

    public class DimoVoucherQueimarRequest
    {
        public string imei { get; set; }
        public string status { get; set; }
        public string invoiceNumber { get; set; }
        public string invoiceSerialNumber { get; set; }
        public string ean { get; set; }

    }
}
