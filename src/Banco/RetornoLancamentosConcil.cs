/*
 * Data shapes with public members and no logic: a wrapper holding a string and a list of entries,
 * and the entry type with thirty string fields.
 */
using System.Collections.Generic;

namespace wsCaixa.Banco
{
    public class RetornoLancamentosConcil
    { 
        public string proximo;

        /// <summary>
        /// Left null until assigned; only the entry fields below have initial values.
        /// </summary>
        public IList<LancamentosConcil> retornos;
    }    

    /// <summary>
    /// All thirty fields start as empty strings, so an entry never holds null unless a caller
    /// assigns it. Amounts, counts and dates are kept as text, and nothing here parses them. The
    /// members are fields rather than properties, so the property-based mapping in DataConverter
    /// sets none of them.
    /// </summary>
    public class LancamentosConcil
    {
        public string clienteId = string.Empty;

        public string filialId = string.Empty;

        public string filialCodigo = string.Empty;

        public string key = string.Empty;

        public string lancamentoId = string.Empty;

        public string statusConciliacao = string.Empty;

        public string adquirente = string.Empty;

        public string cnpj = string.Empty;

        public string bandeira = string.Empty;

        public string produto = string.Empty;

        public string numeroDaParcela = string.Empty;

        public string quantidadeDeParcelas = string.Empty;

        public string nsu = string.Empty;

        public string autorizacao = string.Empty;

        public string valorBrutoConta = string.Empty;

        public string valorBrutoContraPartida = string.Empty;

        public string valorLiquidoConta = string.Empty;

        public string valorLiquidoContraPartida = string.Empty;

        public string taxaConta = string.Empty;

        public string taxaContraPartida = string.Empty;

        public string banco = string.Empty;

        public string agencia = string.Empty;

        public string conta = string.Empty;

        public string terminal = string.Empty;

        public string estabelecimento = string.Empty;

        public string dataVenda = string.Empty;

        public string dataRecebimento = string.Empty;

        public string sistemaOrigem = string.Empty;

        public string dataDePrevisaoDoVencimento = string.Empty;

        public string notaFiscal = string.Empty;
    }
}
