/*
 * Returns the tbSetupSistema_Operadora value from the first row of tbsetupsistema, as text.
 */
using System.Data.SqlClient;
using System.Data;
namespace wsCaixa.Banco
{
    public static class SetupSistema
    {
        public static string ConsultaOperadora(string stBanco)
        {
            DataTable dt = fnBanco.execute("select tbSetupSistema_Operadora from tbsetupsistema", stBanco);

            return dt.Rows[0][0].ToString();

        }

    }
}
