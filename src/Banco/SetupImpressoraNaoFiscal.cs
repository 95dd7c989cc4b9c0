/*
 * Looks up the brand of the active non-fiscal printer set up for a branch, returning the first
 * row's value, or an empty string when nothing matches.
 */
using Functions;
using System.Data;

namespace wsCaixa.Banco
{
	public class SetupImpressoraNaoFiscal
	{
		public string ConsultaImpressoras(string stBanco, int idFilial)
		{
			DataTable dt = null;
			
			dt = fnBanco.execute(string.Format(@"select top 1 tbSetupImpressoraNaoFiscal_Marca from dbo.tbSetupImpressoraNaoFiscal tbSINF where tbSetupImpressoraNaoFiscal_IdFilial = {0} and tbSetupImpressoraNaoFiscal_Ativo = 1", idFilial), stBanco);

			if (dt != null && dt.Rows.Count > 0)
			{
				return dt.Rows[0][0].ToString();
			}
			else
			{
				return string.Empty;
			}
		}
	}
}
