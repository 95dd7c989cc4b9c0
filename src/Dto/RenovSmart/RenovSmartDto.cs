/*
 * Models the token store, token reply and voucher record of a trade-in voucher API.
 * RenovSmartToken keeps one database's credentials beside its current tokens. XML output writes
 * Banco, Id, Token, RefreshToken and Expiracao, but omits Url, Usuario, Senha and Alterado.
 * RenovSmartTokenResult carries a fresh token pair with the refresh token's expiry and a list of
 * claims.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace wsCaixa.Dto.RenovSmart
{
    public class RenovSmartToken
    {
        public string Banco { get; set; }
        public int Id { get; set; }
        [XmlIgnore]
        public string Url { get; set; }
        [XmlIgnore]
        public string Usuario { get; set; }
        [XmlIgnore]
        public string Senha { get; set; }
        public string Token { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Unlike DojiToken's ExpiresAt, Expiracao is written to XML, so a token read back keeps
        /// its expiry.
        /// </summary>
        public DateTime Expiracao { get; set; }
        [XmlIgnore]
        public bool Alterado { get; set; }
    }


    public class RenovSmartTokenResult 
    {
        public string Token {  get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// This reply gives only the refresh token's expiry; it has no separate expiry field for
        /// Token.
        /// </summary>
        public DateTime RefreshTokenExpiryTime { get; set; }

        public List<string> Claims { get; set; }
    }

    /// <summary>
    /// All amounts are decimal: Value beside BaseValue and the sell-in and sell-out campaign
    /// values, with ValueCurrencyCode naming the currency. Used and ExpirationDate record the
    /// voucher's state and the customer, employee and device fields record who and what it was
    /// issued for.
    /// </summary>
    public class RenovSmartVoucher
    {
        public string Code { get; set; }
        public decimal Value { get; set; }
        public decimal BaseValue { get; set; }
        public decimal SellInCampaignValue { get; set; }
        public decimal SellOutCampaignValue { get; set; }
        public string ValueCurrencyCode { get; set; }
        public Boolean Used { get; set; }
        public DateTime ExpirationDate { get; set; }
        public string CustomerName { get; set; }
        public string CustomerCpf { get; set; }
        public string EmployeeName { get; set; }
        public string DeviceName { get; set; }
        public string SellInCampaignExternalId { get; set; }
        public string SellInCampaignName { get; set; }
        public string SellOutCampaignExternalId { get; set; }
        public string SellOutCampaignName { get; set; }
        public string SellOutCategoryName { get; set; }
        public string SellOutManufacturerName { get; set; }
        public string SellOutModelName { get; set; }
        public string SellOutInvoiceNumber { get; set; }
        public string EmployeeCpf { get; set; }
        public string EmployeeCode { get; set; }
        public string Imei { get; set; }
        public string CompanyCnpj { get; set; }
        public string Category { get; set; }
        public string ManufacturerName { get; set; }
        public string Condition { get; set; }
    }
}
