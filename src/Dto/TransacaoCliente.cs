namespace wsCaixa.Dto
{
    /// <summary>
    /// Payer of a charge, sent inside TransacaoBuilder when the order has a customer document.
    /// </summary>
    public class TransacaoCliente
    {
        public string Nome { get; set; }
        public string CPFCNPJ { get; set; }
    }
}
