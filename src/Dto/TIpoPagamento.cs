/*
 * Payment kinds: instant, variable expiration, with due date, or hybrid.
 */
using System.Web;

namespace wsCaixa.Dto
{
    public enum TipoPagamento
    {
        INSTANTANEO,
        EXPIRACAO_VARIAVEL,
        COM_VENCIMENTO,
        HIBRIDO
    }
}
