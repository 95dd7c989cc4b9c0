/*
 * Carries a success flag and a message as one response.
 */
using System;

namespace wsCaixa.OmniDto
{
    public class IntegracaoBrisaniaResponse
    {
        public bool sucesso { get; set; }
        public String mensagem { get; set; }
    }
}
