/*
 * Checks whether a voucher code is already recorded in tbVoucherIntelliboxes, and sends a redeem
 * request for a voucher to a remote HTTP service.
 */
using System;
using System.Data;
using System.IO;
using System.Net;

namespace wsCaixa.Banco
{
    public class VoucherInteliboxes
    {
        public string voucherID { get; set; }
        public double voucherValue { get; set; }

        private static string EscapaSql(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Starts from true and switches to false only when the query returns a table with zero
        /// rows, so a null result from fnBanco.execute counts as already used.
        /// </summary>
        public bool VoucherJaUtilizado(string stVoucher, string stBD)
        {
            bool blEncontrado = true;
            string stSQL = string.Empty;

            stSQL = string.Format(@"select * from tbVoucherIntelliboxes where tbVoucherIntelliboxes_Voucher = '{0}'", EscapaSql(stVoucher));
            DataTable dtVoucher = fnBanco.execute(stSQL, stBD);
            if (dtVoucher != null)
            {
                if (dtVoucher.Rows.Count.Equals(0))
                {
                    blEncontrado = false;
                }

            }
            return blEncontrado;
        }

        /// <summary>
        /// Sends a PUT whose URL path and JSON body both embed stVoucher as given. Any exception
        /// from building or sending the request is ignored, so the caller learns nothing about the
        /// outcome.
        /// </summary>
        public void SetStatusVoucher(string stVoucher)
        {
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(string.Format(@"https://www.intelliboxes.com/intelliboxes-cliente_exemplo/vouchers/" + stVoucher + "/redeem"));
                httpWebRequest.Method = "PUT";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Headers.Add("apiKey: YOUR_API_KEY");
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {

                    string json = "{\"voucherStatus\": \"used\", \"voucherID\": \"" + stVoucher + "\"}";

                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                // The response is never read; a non-success status throws inside
                // GetResponse and is swallowed like any other error.
                httpWebRequest.GetResponse().Dispose();
            }
            catch
            {
                ;
            }
        }
    }
}
