/*
 * Fetches the third-party voucher rows linked to an order id. A null id is treated as empty, and
 * single quotes are doubled before the query runs.
 */
using System;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices.ComTypes;

namespace wsCaixa.Banco
{
    public class VoucherTerceiros
    {
        public DataTable RetornaPedidoVoucher(string stBase, string stIdPedido)
        {
            string SQL = String.Format("select * from integracoes.tbVoucherTerceiros WHERE tbPedidoVenda_id = '{0}'", (stIdPedido ?? "").Replace("'", "''"));
            return fnBanco.execute(SQL, stBase);
        }
    }
}
