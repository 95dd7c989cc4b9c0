/*
 * Handles trade-in vouchers. It deletes an order's voucher rows and confirms or cancels voucher
 * use through the SOAP client, using a URL and credentials that PitziDAO loads per store. The
 * transactional methods run their database work in the caller's transaction. The remote confirm or
 * cancel is not part of that transaction, so a rollback does not undo it.
 */
using System.Data;
using System.Data.SqlClient;
using System.Web;
using wsCaixa.wsPitzi;
using wsCaixa.wsIntegracaoGarteRia;

namespace wsCaixa.Banco
{
    public class VoucherPitzi
    {
        public void DeletarVoucherPedido(SqlConnection Conn, SqlTransaction Tran, string stIdPedido)
        {
            // Parameterized delete that removes every voucher row tied to the order.
            string sqlDelete = $"DELETE FROM tbVoucherPitzi WHERE tbPedidoVenda_id=@idPedido";
            using (SqlCommand cmdDel = new SqlCommand(sqlDelete, Conn, Tran))
            {
                cmdDel.CommandType = CommandType.Text;
                cmdDel.Parameters.AddWithValue("@idPedido", stIdPedido);
                cmdDel.ExecuteNonQuery();
            }
        }

        public void ConfirmaUsoVoucher(SqlConnection Conn, SqlTransaction Tran, string stLojaId, string stIdVoucher)
        {
            wsPitziSoapClient wsUsoVoucher = new wsPitziSoapClient();
            PitziDAO daoPitzi = new PitziDAO();
            // Store settings are read in the caller's transaction, so uncommitted changes in that
            // transaction are visible.
            Pitzi pitzi = daoPitzi.RetornaConfiguracaoPitzi(Conn, Tran, stLojaId);
            wsUsoVoucher.ConfirmaUsoTradeIn(pitzi.UrlPitzi, 
                                                   pitzi.UserPitzi,
                                                   pitzi.PassPitzi,
                                                   stIdVoucher);
        }

        public void CancelaUsoVoucher(SqlConnection Conn, SqlTransaction Tran, string stIdPedido, int idLoja, string stVoucher)
        {
            // An empty order id skips the local delete, but the remote cancellation still runs.
            if (stIdPedido.Length > 0)
            { 
                // The delete comes before the remote call, so if the cancel throws, the caller can
                // roll back the deletion.
                DeletarVoucherPedido(Conn, Tran, stIdPedido);
            }

            PitziDAO daoPitzi = new PitziDAO();
            Pitzi pitzi = daoPitzi.RetornaConfiguracaoPitzi(Conn, Tran, idLoja.ToString());

            wsPitziSoapClient wsUsoVoucher = new wsPitziSoapClient();
            wsUsoVoucher.CancelarUsoTradeIn(pitzi.UrlPitzi,
                                                 pitzi.UserPitzi,
                                                 pitzi.PassPitzi,
                                                 stVoucher);
        }


        /// <summary>
        /// Overload with no transaction that reads the store settings from the named base and
        /// removes no local rows.
        /// </summary>
        public void CancelaUsoVoucher(string stBanco, int idLoja, string stVoucher)
        {
            PitziDAO daoPitzi = new PitziDAO();
            Pitzi pitzi = daoPitzi.RetornaConfiguracaoPitzi(stBanco, idLoja.ToString());

            wsPitziSoapClient wsUsoVoucher = new wsPitziSoapClient();
            wsUsoVoucher.CancelarUsoTradeIn(pitzi.UrlPitzi,
                                                 pitzi.UserPitzi,
                                                 pitzi.PassPitzi,
                                                 stVoucher);
        }
    }
}
