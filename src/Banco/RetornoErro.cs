using System.Web;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Error result holder; stErro starts at "00", which the code treats as the no-error code.
    /// </summary>
    public class RetornoErro
    {
        // classe para retorno de erro
        public string stMensagemRetorno = string.Empty;
        public string stErro = "00";
    }
}
