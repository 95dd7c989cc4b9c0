namespace wsCaixa.Dto
{
    /// <summary>
    /// Outlet do Celular token reply, read with snake case names. Success is false when the
    /// provider refuses the credentials, and Mensagem then says why.
    /// </summary>
    public class OutletDoCelularToken
    {
        public bool Success { get; set; }

        public string Mensagem { get; set; }

        public string AccessToken { get; set; }

        public int ExpiresIn { get; set; }
    }

    public class OutletDoCelularParceiro
    {
        public string Cnpj { get; set; }
    }

    public class OutletDoCelularVendedor
    {
    }

    public class OutletDoCelularCliente
    {
        public string Nome { get; set; }

        public string Documento { get; set; }

        public string Telefone { get; set; }

        public OutletDoCelularEndereco Endereco { get; set; }
    }

    public class OutletDoCelularEndereco
    {
        public string Endereco { get; set; }

        public string Numero { get; set; }

        public string Complemento { get; set; }

        public string Bairro { get; set; }

        public string Cidade { get; set; }

        public string Uf { get; set; }

        public string Cep { get; set; }
    }
}
