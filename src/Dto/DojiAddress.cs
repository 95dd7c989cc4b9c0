namespace wsCaixa.Dto
{
    /// <summary>
    /// Customer address as the Doji voucher reply sends it.
    /// </summary>
    public class DojiAddress
    {
        public string Street { get; set; }
        public string Number { get; set; }
        public string Complement { get; set; }
        public string Neighborhood { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
    }
}
