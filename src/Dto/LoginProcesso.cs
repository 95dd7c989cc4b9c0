/*
 * Login process results: message, next step, redirect, or completed.
 */
using System.Web;

namespace wsCaixa.Dto
{
    public enum LoginProcesso
    {
        Mensagem,
        Etapa,
        Redirecionamento,
        Concluido
    }
}
