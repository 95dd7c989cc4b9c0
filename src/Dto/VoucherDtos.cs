/*
 * Holds a voucher supplier's setup and the trade-in records exchanged with it. VoucherConfiguracao
 * keeps a supplier's URL, credentials and status, and through IsModificado reports whether a
 * token, refresh-token or expiry setter has run. tbConfigVoucherTerceiroCondicoes attaches
 * condition and criterion pairs to a configuration. VoucherTerceiro and TradeInInfo describe a
 * trade-in and fall back from ExternalId to the order number for their reference. TradeInResult<E>
 * wraps an outcome as success with a response or failure with a message.
 */
using Newtonsoft.Json;
using System;

namespace wsCaixa.Dto
{
    public class VoucherConfiguracao
    {
        public long Id { get; set; }
        public String Fornecedor { get; set; }

        public string Url { get; set; }
        public string Usuario { get; set; }
        public string Senha { get; set; }

        public string Status { get; set; }

        /// <summary>
        /// Compares Status to "Ativo" ignoring case, so "ATIVO" also counts; because Equals is
        /// called on Status itself, a null Status throws here.
        /// </summary>
        public bool IsAtivo => Status.Equals("Ativo", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Starts false and is raised only by the Token, TokenRefresh and Validade setters; nothing
        /// in this class lowers it again.
        /// </summary>
        private bool _modificado { get; set; } = false;
        public bool IsModificado
        {
            get
            {
                return this._modificado;
            }
        }

        private string _token { get; set; }
        private string _tokenRefresh { get; set; }
        private DateTime? _validade { get; set; }

        public String Token
        {
            get { return this._token; }
            set { this._modificado = true; this._token = value; }
        }

        public String TokenRefresh
        {
            get { return this._tokenRefresh; }
            set { this._modificado = true; this._tokenRefresh = value; }
        }

        public DateTime? Validade
        {
            get { return this._validade; }
            set { this._modificado = true; this._validade = value; }
        }
        
        public string Origem { get; set; }

        /// <summary>
        /// Leaves IsModificado false until one of the three token setters runs.
        /// </summary>
        public VoucherConfiguracao() { }

        /// <summary>
        /// Token, TokenRefresh and Validade are assigned through their setters, so an object built
        /// this way already reports IsModificado true, even when all three values are null.
        /// </summary>
        public VoucherConfiguracao(long id, string fornecedor, string url, string usuario, string senha, string token, string tokenRefresh, string status, DateTime? validade, string origem)
        {
            this.Id = id;
            this.Fornecedor = fornecedor;
            this.Url = url;
            this.Usuario = usuario;
            this.Senha = senha;
            this.Status = status;

            this.Token = token;
            this.TokenRefresh = tokenRefresh;
            this.Validade = validade;
            this.Origem = origem;
        }
    }

    /// <summary>
    /// One condition and criterion pair, linked to its configuration through
    /// tbConfigVoucherTerceiro_id.
    /// </summary>
    public class tbConfigVoucherTerceiroCondicoes
    {
        public long ConfigVoucherTerceiroCondicao_Id { get; set; }
        public long tbConfigVoucherTerceiro_id { get; set; }
        public string Condicao { get; set; }
        public string Criterio { get; set; }

        public tbConfigVoucherTerceiroCondicoes(long configVoucherTerceiroCondicaoId, long tbConfigVoucherTerceiroId, string condicao, string criterio)
        {
            ConfigVoucherTerceiroCondicao_Id = configVoucherTerceiroCondicaoId;
            tbConfigVoucherTerceiro_id = tbConfigVoucherTerceiroId;
            Condicao = condicao;
            Criterio = criterio;
        }
    }
    public class ItensVenda
    {
        public string GrupoEstoque { get; set; }
        public string Fabricante { get; set; }
    }

    /// <summary>
    /// Extends the group and maker of ItensVenda with EAN, IMEI and invoice number and series, all
    /// set once through the constructor.
    /// </summary>
    public class DetalheItensVenda
    {
        public DetalheItensVenda(string grupoEstoque, string fabricante, string ean, string imei, string numeroNF, string serieNF)
        {
            GrupoEstoque = grupoEstoque;
            Fabricante = fabricante;
            EAN = ean;
            Imei = imei;
            NumeroNF = numeroNF;
            SerieNF = serieNF;
        }

        public string GrupoEstoque { get; set; }
        public string Fabricante { get; set; }
        public string EAN { get; set; }
        public string Imei { get; set; }
        public string NumeroNF { get; set; }
        public string SerieNF { get; set; }


    }


    public class VoucherTerceiro
    {
        public long Id { get; set; }
        public long ConfigId { get; set; }
        public string CNPJLoja { get; set; }
        public string NumeroOrdem { get; set; }
        public string ExternalId { get; set; }
        public string CPFCnpj { get; set; }
        public string Nome { get; set; }
        public string Telefone { get; set; }
        public string CEP { get; set; }
        public string NumeroEndereco { get; set; }
        public string Logradouro { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public string Cidade { get; set; }
        public string UF { get; set; }
        public decimal PrecoCompra { get; set; }
        public DateTime? ValidadeCredito { get; set; }
        public decimal ValorCredito { get; set; }
        public string Serial { get; set; }
        public string Referencia { get; set; }
        public string Modelo { get; set; }
        public string Marca { get; set; }
        public bool Usado { get; set; }
        public string CodigoFornecedor { get; set; }
        public string Fornecedor { get; set; }
        /// <summary>
        /// Any non-blank ExternalId wins over NumeroOrdem. For example, ExternalId "  " with
        /// NumeroOrdem "123" gives "123", and ExternalId "A1" gives "A1" whatever NumeroOrdem
        /// holds.
        /// </summary>
        public string IdReference
        {
            get
            {
                if (String.IsNullOrWhiteSpace(this.ExternalId))
                {
                    return this.NumeroOrdem;
                }
                else
                {
                    return this.ExternalId;
                }
            }
        }

        /// <summary>
        /// Unless set, DataCredito is the local time at the moment the object is built, and
        /// Finalidade is "TradeIn".
        /// </summary>
        public DateTime DataCredito { get; set; } = DateTime.Now;
        public string Finalidade { get; set; } = "TradeIn";
        public decimal ValorEntrada { get; set; }
    }

    public class TradeInInfo
    {
        public long Id { get; set; }
        public long ConfigId { get; set; }
        public String Cpf { get; set; }
        public String NumeroOs { get; set; }
        public String ExternalId { get; set; }

        /// <summary>
        /// Same rule as VoucherTerceiro.IdReference: a blank or null ExternalId falls back to
        /// NumeroOs.
        /// </summary>
        public String Reference
        {
            get
            {
                if (String.IsNullOrWhiteSpace(this.ExternalId))
                {
                    return this.NumeroOs;
                }
                else
                {
                    return this.ExternalId;
                }
            }
        }
    }

    public class TradeInFornecedor 
    { 
        public long Id { get; set; }
        public string Nome { get; set; }
        public bool Integrado { get; set; }
        public bool RegistroAuto { get; set; }
        public bool NFRemessa { get; set; }
    }

    public class TradeInResult<E>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public E Response { get; set; }

        /// <summary>
        /// Ok leaves Message null, and Fail leaves Response at the default of E, which is null for
        /// reference types.
        /// </summary>
        public static TradeInResult<E> Ok(E response) => new TradeInResult<E>() { Success = true, Response = response };

        public static TradeInResult<E> Fail(string message) => new TradeInResult<E>() { Success = false, Message = message };
    }
}
