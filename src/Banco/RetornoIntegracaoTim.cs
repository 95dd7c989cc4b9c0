namespace wsCaixa.Banco
{
    /// <summary>
    /// Model de retorno a integração Viva Tim
    /// </summary>
    public class RetornoIntegracaoTim
    {
        /// <summary>
        /// ID - chave primaria da vendaSiebel, o método do WS receberá como último campo 
        /// </summary>
        public int? cod_importacao { get; set; }

        public string imei { get; set; }
        /// <summary>
        /// Stored as a number, so any leading zero or formatting in the phone number is not kept.
        /// </summary>
        public long num_telefone { get; set; }
        /// <summary>
        /// Text of the error for this sale.
        /// </summary>
        public string erro { get; set; }
    }
}
