/*
 * Looks up a discount voucher for an order through the FN_FL_ConsultaVoucher database function and
 * returns a Voucher holding the discount value and any message.
 */
using System;
using System.Data;
using System.Linq;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Holds a voucher's order id, number, discount and message, all of which start as zero or
    /// empty.
    /// </summary>
    public class Voucher

    {
        int i_IdPedido = 0;
        string st_Mensagem = string.Empty;
        string st_Voucher = string.Empty;
        double db_ValorDesconto = 0;

        public int IdPedido
        {
            get { return i_IdPedido; }
            set { i_IdPedido = value; }
        }

        public string NumeroVoucher
        {
            get { return st_Voucher; }
            set { st_Voucher = value; }
        }

        public string Mensagem
        {
            get { return st_Mensagem; }
            set { st_Mensagem = value; }
        }

        public double ValorDesconto
        {
            get { return db_ValorDesconto; }
            set { db_ValorDesconto = value; }
        }
    }

    public class Voucher_ADO

    {
        /// <summary>
        /// Always returns a Voucher, never null. With no rows it keeps the defaults, which are
        /// order id 0, an empty number and message, and a discount of 0.
        /// </summary>
        public Banco.Voucher ConsultaVoucher(string stBanco, int idPedido, string stVoucher)

        {
            Banco.Voucher v = new Voucher();

            string lstrSQL = string.Format("select * from FN_FL_ConsultaVoucher({0},'{1}')", idPedido, (stVoucher ?? string.Empty).Replace("'", "''"));
            DataTable dt = fnBanco.execute(lstrSQL, stBanco);

            if (dt != null && dt.Rows.Count > 0)
            {
                v.IdPedido = idPedido;
                v.NumeroVoucher = stVoucher;
                v.ValorDesconto = Convert.ToDouble(dt.Rows[0]["ValorDesconto"]);
                // A SQL NULL arrives as DBNull rather than null, and its text is empty, so in that
                // case Mensagem is set to an empty string.
                if (dt.Rows[0]["MSG"] != null)
                {
                    v.Mensagem = dt.Rows[0]["MSG"].ToString();
                }
            }

            return v;
        }
    }
}
