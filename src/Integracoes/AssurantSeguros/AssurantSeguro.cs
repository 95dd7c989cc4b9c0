/*
 * Plain data shapes for an insurance-warranty integration, with request and response types for
 * enrollment, cancellation and search, plus holder types that pair a sale item with its
 * certificate, plan and settings. Nested types make up the enrollment and cancellation requests.
 * AssurantData links one item to its built request and whether it was issued.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace wsCaixa.Integracoes.AssurantSeguros
{
    /// <summary>
    /// Base shape shared by issued results: an item number, the RequerNF flag and the certificate
    /// string.
    /// </summary>
    public class AssurantGarantiaInfo
    {
        public int Item { get; set; }
        public bool RequerNF { get; set; }
        public string Certificado { get; set; }
    }

    public class AssurantEmitidos
    {
        /// <summary>
        /// Wraps the issued entries in one list; nothing here keeps it from being null.
        /// </summary>
        public List<AssurantEmitido> Emitidos { get; set; }
    }

    /// <summary>
    /// Inherits Item, RequerNF and Certificado, and adds the plan and warranty type.
    /// </summary>
    public class AssurantEmitido : AssurantGarantiaInfo
    {
        /// <summary>
        /// Nullable, so a missing plan stays distinct from a plan numbered 0.
        /// </summary>
        public int? Plano { get; set; }
        public int TipoGarantia { get; set; }
    }

    /// <summary>
    /// Outcome of a cancellation, holding an error text next to the term document as raw bytes.
    /// </summary>
    public class AssurantCancelamento
    {
        public string Error { get; set; }
        public byte[] Termo { get; set; }
    }

    public class AssurantCertificado
    {
        public string Error { get; set; }
        public string Certificado { get; set; }
        public byte[] Termo { get; set; }
    }

    /// <summary>
    /// Holds a request built for one item together with the Emitido flag.
    /// </summary>
    public class AssurantData
    {
        public int Item { get; set; }
        public int? Plano { get; set; }
        public EnrollmentRequestDto Requisicao { get; set; }
        public bool Emitido { get; set; }
    }

    /// <summary>
    /// Settings for reaching the service: the address, seller code, key and the warranty type
    /// number.
    /// </summary>
    public class AssurantApiSetup
    {
        public string BaseUrl { get; set; }
        public string SellerCode { get; set; }
        public string ApiKey { get; set; }
        public int TipoGarantia { get; set; }
    }

    // Nested DTOs

    public class SellerDto
    {
        public string SellerCode { get; set; }
        public string SellerBranchCode { get; set; }
    }

    public class CustomerDto
    {
        public string CustomerType { get; set; }
        public string CustomerTaxID { get; set; }
        public string CustomerEmailAddress { get; set; }
        public string CustomerDateOfBirth { get; set; }
        public string CustomerPhoneNumber { get; set; }
        public string CustomerFirstName { get; set; }
        public string CustomerLastName { get; set; }
        public string CustomerAddress { get; set; }
        public string CustomerAddressComplement { get; set; }
        public string CustomerAddressNeighbor { get; set; }
        public string CustomerAddressCity { get; set; }
        public string CustomerAddressState { get; set; }
        public string CustomerAddressZipCode { get; set; }
    }

    public class ProductSkuDto
    {
        /// <summary>
        /// Sale date is kept as text, so these types fix no date format.
        /// </summary>
        public string ProductSKUSalesDate { get; set; }
        /// <summary>
        /// Decimal keeps currency amounts exact, without binary floating-point rounding.
        /// </summary>
        public decimal ProductSKUSalesPrice { get; set; }
        public string ProductSKUBrand { get; set; }
        public string ProductSKUModel { get; set; }
        public string ProductSKUDescription { get; set; }
        public string ProductSKUSerialNumber { get; set; }
        public string ProductSKUID { get; set; }
        public int ProductSKUManufacturerWarrantyMonths { get; set; }
        public string ProductSKUImeiNumber { get; set; }
    }

    public class PaymentInfoDto
    {
        public string PaymentInfoType { get; set; }
    }

    public class LotteryDto
    {
        public string LotterySerial { get; set; }
        public string LotteryNumber { get; set; }
    }

    public class InsuranceEnrollmentDto
    {
        public decimal InsuranceGrossPremium { get; set; }
        public string InsuranceSalesDate { get; set; }
        public string InsuranceProductCode { get; set; }
        public string InsuranceCertificateNumber { get; set; }
        public int InsuranceDurationMonths { get; set; }
    }

    // Request/Response DTOs

    public class EnrollmentRequestDto
    {
        public SellerDto Seller { get; set; }
        public InsuranceEnrollmentDto Insurance { get; set; }
        public ProductSkuDto ProductSKU { get; set; }
        public CustomerDto Customer { get; set; }
        public PaymentInfoDto PaymentInfo { get; set; }
        public LotteryDto Lottery { get; set; }
    }

    /// <summary>
    /// Unlike the other types, its properties use lowercase names, and payload is an object, so its
    /// shape is left to the reader.
    /// </summary>
    public class EnrollmentResponseDto
    {
        public int code { get; set; }
        public string message { get; set; }
        public string message2 { get; set; }
        public bool success { get; set; }
        public string nomeCampo { get; set; }
        public object payload { get; set; }
    }

    public class CancellationInsuranceDto
    {
        public string InsuranceCertificateNumber { get; set; }
    }

    public class CancellationDetailsDto
    {
        public string CancellationDate { get; set; }
        public string CancellationReasonCode { get; set; }
    }

    public class CancellationRequestDto
    {
        /// <summary>
        /// Cancellation sends only the seller code through SellerIdDto, not the branch code that
        /// SellerDto carries.
        /// </summary>
        public SellerIdDto Seller { get; set; }
        public CancellationInsuranceDto Insurance { get; set; }
        public CancellationDetailsDto Cancellation { get; set; }
    }

    public class SellerIdDto
    {
        public string SellerCode { get; set; }
    }

    public class CancellationResponseDto
    {
        public int code { get; set; }
        public bool success { get; set; }
        public string error { get; set; }
        public string message { get; set; }
        public string detail { get; set; }
        /// <summary>
        /// The refund amount is kept as text, not as a number.
        /// </summary>
        public string refundAmount { get; set; }
    }

    public class SearchResponseDto
    {
        public int status { get; set; }
        public bool success { get; set; }
        /// <summary>
        /// Body is typed as object, so any search result shape fits.
        /// </summary>
        public object body { get; set; }
    }
}
