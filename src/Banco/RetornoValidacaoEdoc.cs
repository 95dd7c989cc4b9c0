/*
 * Holds the result of validating an electronic document: a validity flag, an exception text, and
 * lists of alerts and rejections.
 */
using System.Collections.Generic;
using System.Web;

namespace wsCaixa.Banco
{
    public class RetornoValidacaoEdoc
    {
        public bool XmlValido;
        public string Excecao = string.Empty;
        public List<string> Alertas = new List<string>();
        public List<string> Rejeicoes = new List<string>();
    }
}
