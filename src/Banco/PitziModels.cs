using System;
using System.Collections.Generic;

//Arquivo criado para padronizar as models entre a integração Viva Tim e da Pitzi

namespace wsCaixa.Banco
{
    /// <summary>
    /// Model de controle da integração Pitzi
    /// </summary>
    public class PitziOrder : PitziOrderPatial
    {
        /// <summary>
        /// Data de submissão do pedido
        /// </summary>
        public string subscribed_at { get; set; }
        /// <summary>
        /// Order ativo?
        /// </summary>
        public bool active { get; set; }
        /// <summary>
        /// Pagamento Confirmado
        /// </summary>
        public bool payment_confirmed { get; set; }
        /// <summary>
        /// Status da verificação do device no servidor
        /// </summary>
        public string device_verification_status { get; set; }
        /// <summary>
        /// Numero do IMEI
        /// </summary>
        public string imei { get; set; }
        /// <summary>
        /// ID do plano, para realização da consulta do nome ela planilha disponibilizada na documentação
        /// </summary>
        public int plan_id { get; set; }
        /// <summary>
        /// Nome do plano obtido a partir da planilha disponibilizada na documentação 
        /// </summary>
        public string plan_name { get; set; }
        /// <summary>
        /// Código da loja disponibilizada pela Timp
        /// </summary>
        public string store_external_id { get; set; }
        /// <summary>
        /// Código do vendedor disponibilizado pela Timp
        /// </summary>
        public string seller_code { get; set; }
        /// <summary>
        /// CPF do vendedor 
        /// </summary>
        public string seller_document_number { get; set; }
        /// <summary>
        /// Numero de parcelas
        /// </summary>
        public int installments { get; set; }
        /// <summary>
        /// Valor pago do aparelho
        /// </summary>
        public float device_value_paid { get; set; }
        /// <summary>
        /// Valor do plano.
        /// </summary>
        public float plan_price { get; set; }
        /// <summary>
        /// Numero da Zaltevio de venda
        /// </summary>
        public string invoice_number { get; set; }
        /// <summary>
        /// Data do faturamento da Zaltevio
        /// </summary>
        public string invoice_date { get; set; }
        /// <summary>
        /// CPF do cliente
        /// </summary>
        public string customer_document_number { get; set; }
        /// <summary>
        /// Nome do cliente
        /// </summary>
        public string customer_name { get; set; }
        /// <summary>
        /// Email do cliente
        /// </summary>
        public string customer_email { get; set; }
        /// <summary>
        /// Telefone de contato do cliente
        /// </summary>
        public string customer_phonenumber { get; set; }
        /// <summary>
        /// Data de nascimento do cliente
        /// </summary>
        public string customer_birthdate { get; set; }
        /// <summary>
        /// Logradouro do cliente
        /// </summary>
        public string customer_address_street { get; set; }
        /// <summary>
        /// Estado do cliente
        /// </summary>
        public string customer_address_state { get; set; }
        /// <summary>
        /// Cidade de cliente 
        /// </summary>
        public string customer_address_city { get; set; }
        /// <summary>
        /// Complemento do cliente
        /// </summary>
        public string customer_address_complement { get; set; }
        /// <summary>
        /// Numero da residencia do cliente
        /// </summary>
        public string customer_address_number { get; set; }
        /// <summary>
        /// CEP do cliente
        /// </summary>
        public string customer_address_zipcode { get; set; }
        /// <summary>
        /// Bairro do cliente
        /// </summary>
        public string customer_address_neighborhood { get; set; }
        /// <summary>
        /// Modelo do aparelho
        /// </summary>
        public string product_model { get; set; }
        /// <summary>
        /// Código de barras do aparelho
        /// </summary>
        public string[] product_eans { get; set; }
        /// <summary>
        /// Timcode - Código do serviço do aparelho**
        /// </summary>
        public string[] product_tim_codes { get; set; }
    }

    /// <summary>
    /// Body de retorno do pedido da Pitzi
    /// </summary>
    /// <typeparam name="R"></typeparam>
    public class PitziOrderBody<R>
    {
        /// <summary>
        /// Order informaçoes 
        /// </summary>
        public R order { get; set; }
    }

    /// <summary>
    /// Product list integração pitzi
    /// </summary>
    public class PitziProductList
    {
        /// <summary>
        /// Holds the list of products returned by the partner. Each entry wraps its data inside a
        /// product object, following the partner's JSON shape.
        /// </summary>
        public List<PitziProduct> products;
    }
    public class PitziProduct
    {
        public PitziProductInfo product;

        public PitziProduct() { }

        /// <summary>
        /// Wraps one product info object so it keeps the same nesting as the partner payload.
        /// </summary>
        public PitziProduct(PitziProductInfo product)
        {
            this.product = product;
        }
    }
    public class PitziProductInfo
    {
        public int id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Price and fee use double here, while PitziOrder stores its money values as float.
        /// </summary>
        public double price { get; set; }
        public double product_fee { get; set; }
    }

    public class PitziException : Exception
    {
        /// <summary>
        /// Holds the partner's response when one is available. It stays null when the exception is
        /// built from a message alone.
        /// </summary>
        public PitziResult<object> Result { get; set; }
        public PitziException(string message) : base(message)
        {
        }

        /// <summary>
        /// Use this overload when the partner returned a body that callers should be able to
        /// inspect.
        /// </summary>
        public PitziException(string message, PitziResult<object> result) : base(message)
        {
            Result = result;
        }
    }
}
