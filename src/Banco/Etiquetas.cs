/*
 * Backs a label feature with three lookups against a named database: checking a login and password
 * pair, fetching one stock item by reference, and listing the items of one supplier's invoice.
 * Each lookup builds SQL text by quoting its arguments, treating null as an empty string and
 * doubling single quotes. Finding nothing is reported as false or null.
 */
using System.Data;
namespace wsCaixa.Banco
{
    public class Etiquetas
    {
        /// <summary>
        /// Returns true when at least one user row matches both the login and the password exactly.
        /// A null table or zero rows gives false.
        /// </summary>
        public bool ValidaUsuarioEtiqueta(string stNomeBanco, string stUsuario, string stSenha)
        {
            DataTable dt = fnBanco.execute("SELECT * FROM tbUsuarios WHERE tbUsuarios_Login ='" + (stUsuario ?? string.Empty).Replace("'", "''") + "' AND tbUsuarios_Senha = '" + (stSenha ?? string.Empty).Replace("'", "''") + "'", stNomeBanco);
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        public DataTable ConsultaProdutos(string stNomeBanco, string stCodigo)
        {
            // Selects reference, description and default price for the exact reference given. An
            // empty or unknown code yields null.
            DataTable dt = fnBanco.execute("select ef.tbEstoqueFicha_Referencia, ef.tbEstoqueFicha_Descricao, ef.tbEstoqueFicha_PrecoPadrao from tbEstoqueFicha ef where ef.tbEstoqueFicha_Referencia = '" + (stCodigo ?? string.Empty).Replace("'", "''") + "'", stNomeBanco);
            if (dt != null)
                if (dt.Rows.Count > 0)
                    return dt;
                else
                    return null;
            else
                return null;
        }

        public DataTable ConsultaNF(string stNomeBanco, string stNF, string stCNPJ)
        {
            // Descriptions longer than 68 characters are cut to 68. round's third argument
            // truncates rather than rounds, so 12.349 becomes 12.34 before the dot is swapped for
            // a comma. DISTINCT drops duplicate rows produced by the joins, and the invoice must
            // match both the supplier CNPJ and the invoice number.
            DataTable dt = fnBanco.execute(@"select distinct EF.tbEstoqueFicha_Referencia as [Referencia], 
                                                    case when len(EF.tbEstoqueFicha_Descricao) > 68 
                                                    then substring(EF.tbEstoqueFicha_Descricao, 1, 68) 
                                                    else EF.tbEstoqueFicha_Descricao end as [Descricao], 
                                                    replace(convert(varchar(10),round(EF.tbEstoqueFicha_PrecoPadrao,2,1)),'.',',') as Valor, 
                                                    NFI.tbNotaFiscalItem_Qtde as Quantidade
                                                    from tbNotaFiscalItem NFI
                                                    inner join tbNotaFiscal NF on NF.tbNotaFiscal_id = NFI.tbNotaFiscal_id
                                                    inner join tbNotaFiscalFornecedor NFF on NFF.tbNotaFiscal_id = NF.tbNotaFiscal_id
                                                    inner join tbEstoqueFicha EF on EF.tbEstoqueFicha_Referencia = NFI.tbNotaFiscalItem_Produto
                                                    where NFF.tbFornecedores_CNPJ = '" + (stCNPJ ?? string.Empty).Replace("'", "''") + "' and NF.tbNotaFiscal_NotaFiscal = '" + (stNF ?? string.Empty).Replace("'", "''") + "'", stNomeBanco);

            if (dt != null)
                if (dt.Rows.Count > 0)
                    return dt;
                else
                    return null;
            else
                return null;
        }
    }
}
