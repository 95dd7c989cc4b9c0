/*
 * Named status codes, where the two degraded states have negative values.
 */
using System.Web;

namespace wsCaixa.Banco
{
    public enum EdocStatus
    {
        LENTIDAO = -2,
        INTERMITENCIA = -1,
        OPERANTE = 107,
        MANUTENCAO = 108,
        ANUTENCAO_INPREVISTA = 109
    }
}
