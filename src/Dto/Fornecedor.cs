/*
 * Enumerates supplier identifiers; a single supplier value is defined.
 */
using System.Web;

namespace wsCaixa.Dto
{
    public enum Fornecedor
    {
        SHIPAY
    }
}
