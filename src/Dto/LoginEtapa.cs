/*
 * Names the login flow steps: password, password change, and SmartId.
 */
using System.Web;

namespace wsCaixa.Dto
{
    public enum LoginEtapa
    {
        Senha,
        TrocaSenha,
        SmartId
    }
}
