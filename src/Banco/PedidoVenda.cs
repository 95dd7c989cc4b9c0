/*
 * Plain data holders with no logic: PedidoVenda for an order header with its item list,
 * PedidoVendaItensECF for one order line, and Cliente for a customer record. Each property only
 * reads and writes its backing field. Cliente is what Clientes_ADO fills and saves, and its
 * all-empty defaults are how a lookup that found nothing shows up.
 */
using System;
using System.Collections.Generic;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Order header. Only NumeroPedido, MensagemFiscal, MensagemErro and PreVenda start as empty
    /// strings. The other string properties and TipoGarantias start null, the numbers at zero and
    /// DataPedido at DateTime.MinValue, so readers must not assume any other string is non-null.
    /// </summary>
    public class PedidoVenda
    {
        private string st_NumeroPedido = string.Empty;
        private string st_MensagemFiscal = string.Empty;
        private string st_MensagemErro = string.Empty;
        private string st_prevenda = string.Empty;

        private int i_IdPedido;
        private DateTime dt_DataPedido;
        private int i_IdFilialPedido;
        private string st_Financeira;
        private int i_IdFinanceira;
        private int i_QtdParcelas;
        /// <summary>
        /// Money values are held as double, so totals built by adding them can differ from the
        /// exact decimal sum in the last digits; for example, 0.1 + 0.2 gives 0.30000000000000004.
        /// </summary>
        private double db_ValorPedido;
        private double db_ValorPago;
        private string st_NomeVendedor;
        private string st_CPFCliente;
        private string st_NomeCliente;
        private int i_TipoDocFiscal;
        /// <summary>
        /// Null until a caller assigns a list; nothing here creates it, so code that iterates
        /// LstItensPedido must set it first or check for null.
        /// </summary>
        private List<PedidoVendaItensECF> p_lstItensPedido;
        private string stEndereco;
        private double db_baseICMS;

        public string TipoGarantias { get; set; }

        public string NumeroPedido
        {
            get { return st_NumeroPedido; }
            set { st_NumeroPedido = value; }
        }

        public int IdPedido
        {
            get { return i_IdPedido; }
            set { i_IdPedido = value; }
        }
        public DateTime DataPedido
        {
            get { return dt_DataPedido; }
            set { dt_DataPedido = value; }
        }
        public int IdFilialPedido
        {
            get { return i_IdFilialPedido; }
            set { i_IdFilialPedido = value; }
        }
        public string Financeira
        {
            get { return st_Financeira; }
            set { st_Financeira = value; }
        }
        public int IdFinanceira
        {
            get { return i_IdFinanceira; }
            set { i_IdFinanceira = value; }
        }
        public int QtdParcelas
        {
            get { return i_QtdParcelas; }
            set { i_QtdParcelas = value; }
        }
        public double ValorPedido
        {
            get { return db_ValorPedido; }
            set { db_ValorPedido = value; }
        }
        public double ValorPago
        {
            get { return db_ValorPago; }
            set { db_ValorPago = value; }
        }

        public string NomeVendedor
        {
            get { return st_NomeVendedor; }
            set { st_NomeVendedor = value; }
        }

        public string CPFCliente
        {
            get { return st_CPFCliente; }
            set { st_CPFCliente = value; }
        }

        public string NomeCliente
        {
            get { return st_NomeCliente; }
            set { st_NomeCliente = value; }
        }

        public int TipoDocFiscal
        {
            get { return i_TipoDocFiscal; }
            set { i_TipoDocFiscal = value; }
        }
        public List<PedidoVendaItensECF> LstItensPedido
        {
            get { return p_lstItensPedido; }
            set { p_lstItensPedido = value; }
        }
        public string Endereco
        {
            get { return stEndereco; }
            set { stEndereco = value; }
        }
        public string MensagemFiscal
        {
            get { return st_MensagemFiscal; }
            set { st_MensagemFiscal = value; }
        }
        public string MensagemErro
        {
            get { return st_MensagemErro; }
            set { st_MensagemErro = value; }
        }
        public string PreVenda
        {
            get { return st_prevenda; }
            set { st_prevenda = value; }
        }
        public double BaseICMS
        {
            get { return db_baseICMS; }
            set { db_baseICMS = value; }
        }
    }

    /// <summary>
    /// One order line. Only MensagemFiscal starts as an empty string; the other strings start null
    /// and the numeric fields at zero. Qtde is an int, so a fractional quantity cannot be held.
    /// </summary>
    public class PedidoVendaItensECF
    {
        private string st_MensagemFiscal = string.Empty;

        private int i_IdPedido;
        private int i_NumItem;
        private string st_IdProduto;
        private string st_Codigo;
        private string st_Descricao;
        private string st_Unidade;
        private int i_Qtde;
        private double db_ValorUnitario;
        private double db_ValorDesconto;
        private string st_ICMS;
        private string st_TipoGrupo;
        public int IdPedido
        {
            get { return i_IdPedido; }
            set { i_IdPedido = value; }
        }
        public int NumItem
        {
            get { return i_NumItem; }
            set { i_NumItem = value; }
        }
        public string IdProduto
        {
            get { return st_IdProduto; }
            set { st_IdProduto = value; }
        }
        public string Codigo
        {
            get { return st_Codigo; }
            set { st_Codigo = value; }
        }
        public string Descricao
        {
            get { return st_Descricao; }
            set { st_Descricao = value; }
        }
        public string Unidade
        {
            get { return st_Unidade; }
            set { st_Unidade = value; }
        }
        public int Qtde
        {
            get { return i_Qtde; }
            set { i_Qtde = value; }
        }
        public double ValorUnitario
        {
            get { return db_ValorUnitario; }
            set { db_ValorUnitario = value; }
        }
        public double ValorDesconto
        {
            get { return db_ValorDesconto; }
            set { db_ValorDesconto = value; }
        }
        public string ICMS
        {
            get { return st_ICMS; }
            set { st_ICMS = value; }
        }
        public string TipoGrupo
        {
            get { return st_TipoGrupo; }
            set { st_TipoGrupo = value; }
        }
        public string MensagemFiscal
        {
            get { return st_MensagemFiscal; }
            set { st_MensagemFiscal = value; }
        }
    }

    /// <summary>
    /// Customer record. Every field starts as an empty string, so a new Cliente reads as blank
    /// rather than null. ConsultaCliente and BuscaCep return such an object unchanged when nothing
    /// is found.
    /// </summary>
    public class Cliente
    {
        /// <summary>
        /// Because CPFCNPJ starts empty rather than null, GravaAlteraDadosClienteCompleto can call
        /// Equals(string.Empty) on a looked-up Cliente without a null check. The setter accepts
        /// null, and a null value here would make that Equals call throw.
        /// </summary>
        private string st_CPFCNPJ = string.Empty;
        private string st_Nome = string.Empty;
        /// <summary>
        /// Nascimento is text, not a date. ConsultaCliente fills it as dd/mm/yyyy, and
        /// GravaAlteraDadosClienteCompleto sends whatever it holds back unchanged.
        /// </summary>
        private string st_Nascimento = string.Empty;
        /// <summary>
        /// Sexo starts empty here, while a database lookup fills 'M' when the column is NULL, so a
        /// new Cliente and a fetched one differ when the sex is unknown.
        /// </summary>
        private string st_Sexo = string.Empty;
        private string st_Cep = string.Empty;
        private string st_Logradouro = string.Empty;
        private string st_Numero = string.Empty;
        private string st_Complemento = string.Empty;
        private string st_Bairro = string.Empty;
        private string st_Cidade = string.Empty;
        private string st_Uf = string.Empty;
        private string st_Email = string.Empty;
        private string st_Fone = string.Empty;
        private string st_Celular = string.Empty;
        private string st_Contato = string.Empty;
        /// <summary>
        /// Observacoes and Rg are filled by ConsultaCliente, but GravaAlteraDadosClienteCompleto
        /// does not save them: it has no parameter for the observation column and writes RG/IE as
        /// empty.
        /// </summary>
        private string st_Obs = string.Empty;
        private string st_Rg = string.Empty;

        public string CPFCNPJ
        {
            get { return st_CPFCNPJ; }
            set { st_CPFCNPJ = value; }
        }

        public string Nome
        {
            get { return st_Nome; }
            set { st_Nome = value; }
        }

        public string Nascimento
        {
            get { return st_Nascimento; }
            set { st_Nascimento = value; }
        }

        public string Sexo
        {
            get { return st_Sexo; }
            set { st_Sexo = value; }
        }

        public string Cep
        {
            get { return st_Cep; }
            set { st_Cep = value; }
        }

        public string Logradouro
        {
            get { return st_Logradouro; }
            set { st_Logradouro = value; }
        }

        public string Numero
        {
            get { return st_Numero; }
            set { st_Numero = value; }
        }

        public string Complemento
        {
            get { return st_Complemento; }
            set { st_Complemento = value; }
        }

        public string Bairro
        {
            get { return st_Bairro; }
            set { st_Bairro = value; }
        }

        public string Cidade
        {
            get { return st_Cidade; }
            set { st_Cidade = value; }
        }

        public string Uf
        {
            get { return st_Uf; }
            set { st_Uf = value; }
        }

        public string Email
        {
            get { return st_Email; }
            set { st_Email = value; }
        }

        public string Fone
        {
            get { return st_Fone; }
            set { st_Fone = value; }
        }

        public string Celular
        {
            get { return st_Celular; }
            set { st_Celular = value; }
        }

        public string Contato
        {
            get { return st_Contato; }
            set { st_Contato = value; }
        }

        public string Observacoes
        {
            get { return st_Obs; }
            set { st_Obs = value; }
        }

        public string Rg
        {
            get { return st_Rg; }
            set { st_Rg = value; }
        }
    }
}
