/*
 * Loads today's comanda with a given number, plus its product lines, into plain objects.
 * GetComanda runs two queries through fnBanco.execute against the database named by stBanco. The
 * first query picks the newest comanda registered on the server's current date. The second fetches
 * that comanda's Comanda_Produtos rows.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace wsCaixa.Banco
{
    public class Comanda
    {
        public long comanda_id { get; set; }
        public string numero { get; set; }
        public DateTime dataRegistro { get; set; }
        public bool cancelado { get; set; }
        /// <summary>
        /// Null when the row's PedidoVenda_Id column is empty.
        /// </summary>
        public Nullable<long> pedidoVenda_id { get; set; }

        public List<Comanda_Produto> produtos { get; set; }
    }

    public class Comanda_Produto
    {
        public long comanda_id { get; set; }
        public string codigoProduto { get; set; }
        public int qtde { get; set; }
        /// <summary>
        /// Null when the row's Valor column is empty.
        /// </summary>
        public Nullable<decimal> valor { get; set; }
    }

    public class Comandas
    {
        public Comanda GetComanda(string stBanco, string numero)
        {
			
            // Doubling single quotes keeps numero inside its SQL literal. A null or empty numero
            // makes '{0}'='' true, so any comanda from today matches. Ordering by Comanda_Id
            // descending puts the newest row first.
            DataTable dtb = fnBanco.execute(
                string.Format(
				@"select * from Diversos.Comandas
                                                                  where (Numero='{0}' or '{0}'='') and
                                                                        convert(date,DataRegistro) = convert(date,getDate())
                                                                  order by Comanda_Id desc",
				(numero ?? string.Empty).Replace("'", "''")), stBanco);

            // Only the first, newest row is checked. If it is cancelled, null is returned even
            // when an older comanda from today is still open.
            if (dtb != null && dtb.Rows.Count > 0 && !Boolean.Parse(dtb.Rows[0]["Cancelado"].ToString()))
            {
                Nullable<long> pedido_id = null;
                // DBNull.ToString() gives an empty string, so the length test treats a database
                // null as no order.
                if (dtb.Rows[0]["PedidoVenda_Id"] != null && dtb.Rows[0]["PedidoVenda_Id"].ToString().Length > 0)
                    pedido_id = long.Parse(dtb.Rows[0]["PedidoVenda_Id"].ToString());

                var comanda = new Comanda
                {
                    comanda_id = long.Parse(dtb.Rows[0]["Comanda_Id"].ToString()),
                    cancelado = Boolean.Parse(dtb.Rows[0]["Cancelado"].ToString()),
                    dataRegistro = DateTime.Parse(dtb.Rows[0]["DataRegistro"].ToString()),
                    numero = dtb.Rows[0]["Numero"].ToString(),
                    pedidoVenda_id = pedido_id,
                    produtos = new List<Comanda_Produto>()
                };
                
                // comanda_id is already a parsed long, so it is formatted straight into the query
                // without quotes.
                dtb = fnBanco.execute(string.Format("select * from Diversos.Comanda_Produtos where Comanda_Id={0}", comanda.comanda_id), stBanco);
                // Each row becomes one Comanda_Produto in query order. With no rows, produtos
                // stays an empty list, not null.
                foreach (DataRow r in dtb.Rows)
                {
                    Nullable<decimal> valor = null;
                    if (r["Valor"] != null && r["Valor"].ToString().Length > 0)
                        valor = decimal.Parse(r["Valor"].ToString());

                    comanda.produtos.Add(new Comanda_Produto() { 
                        comanda_id = long.Parse(r["Comanda_Id"].ToString()),
                        codigoProduto = r["CodigoProduto"].ToString(),
                        qtde = int.Parse(r["Qtde"].ToString()),
                        valor = valor 
                    });
                }

                return comanda;
            }

            // Reached when the table is null, nothing matched, or the newest match is cancelled.
            return null;
        }
    }
}
