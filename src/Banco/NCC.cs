/*
 * Holds a credit note (NCC) with its client and amounts, as filled by
 * Financeiro_ADO.ConsultaCartaCredito. PesquisaNCC turns a note number and an order number into
 * ids and searches notes through the FN_FL_PesquisaNCC database function.
 */
using System;
using System.Data;
using System.Linq;

namespace wsCaixa.Banco
{
    public class NCC
    {
        public string stIDNCC { set; get; }
        public string stNomeCliente { set; get; }
        public string stCpfCliente { set; get; }
        public double dbValorNCC { set; get; }
        public double dbValorUtilizado { set; get; }
        public double dbValorBaixado { set; get; }
        public int idFilial { set; get; }

        /// <summary>
        /// The defaults describe an empty note, with empty strings and zero amounts and branch; the
        /// lookups return this state when nothing matches.
        /// </summary>
        public NCC()
        {
            dbValorNCC = 0;
            stIDNCC = string.Empty;
            stNomeCliente = string.Empty;
            idFilial = 0;
            stCpfCliente = string.Empty;
        }

        /// <summary>
        /// All three text arguments must be non-null, because Equals and Replace are called on
        /// them. Note number, order number and CPF are each optional, and an empty or unmatched
        /// number gives id 0. For example, an unknown note with an empty order and an empty CPF
        /// returns null without calling the function.
        /// </summary>
        public DataTable PesquisaNCC(string stBanco, string stNCC, string stPedido, string stCPF)
        {
            int pIdNCC = 0;
            int pIdPedido = 0;
            if (!stNCC.Equals(string.Empty))
            {
                DataTable dt = fnBanco.execute(string.Format("Select tbCaixaNCC.tbCaixaNCC_id AS IdNCC from tbCaixaNCC where tbCaixaNCC.tbCaixaNCC_Numero = '{0}'", stNCC.Replace("'", "''")), stBanco);
                if (dt != null && dt.Rows.Count > 0)
                {
                    pIdNCC = Convert.ToInt32(dt.Rows[0][0]);
                }
            }

            if (!stPedido.Equals(string.Empty))
            {
                DataTable dt = fnBanco.execute(string.Format(@"select tbpedidovenda_id from tbpedidovenda where tbpedidovenda_pedido = '{0}'", stPedido.Replace("'", "''")), stBanco);
                if(dt != null && dt.Rows.Count > 0)
                {
                    pIdPedido = Convert.ToInt32(dt.Rows[0][0]);
                }
            }

            if (pIdNCC.Equals(0) && pIdPedido.Equals(0) && stCPF.Equals(string.Empty)) //Se accodições não forem atendidas não há o que procurar!
            {
                return null;
            }

            // The function's second argument is always sent as an empty string, and a null result
            // or one with no rows is returned as null.
            DataTable retorno = fnBanco.execute(string.Format(@"select ID, CPF, Nome, valor, pedido from FN_FL_PesquisaNCC({0}, '', '{1}', {2})", pIdNCC, stCPF.Replace("'", "''"), pIdPedido), stBanco);

            if (retorno != null && retorno.Rows.Count > 0)
            {
                return retorno;
            }
            else
            {
                return null;
            }
        }
    }
}
