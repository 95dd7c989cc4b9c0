/*
 * Describes the outcome of a login step as one of four kinds chosen by Processo: a message, a
 * redirect, a move to another step, or completion. The private constructor leaves the static
 * factories as the only way to build one, and each factory sets only the fields its kind uses. The
 * others stay at their initial values: empty strings for Conteudo and Mensagem, the enum's zero
 * for Etapa.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace wsCaixa.Dto
{
    public class LoginSistema
    {
        public LoginProcesso Processo { get; set; }

        /// <summary>
        /// The DefaultValue attributes only mark defaults for serializers and tools; the actual
        /// starting values come from the property initializers and the enum's zero.
        /// </summary>
        [DefaultValue(0)]
        public LoginEtapa Etapa { get; set; }
        [DefaultValue(null)]
        public LoginSucedido Liberacao { get; set; }

        [DefaultValue("")]
        public string Conteudo { get; set; } = String.Empty;

        [DefaultValue("")]
        public string Mensagem { get; set; } = String.Empty;

        /// <summary>
        /// NonBlocking is left out of XML output, so an outcome read back from XML always has it
        /// false.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool NonBlocking { get; set; } = false;

        private LoginSistema() { }

        /// <summary>
        /// Builds a message outcome that carries only the text and the NonBlocking flag; Conteudo
        /// stays empty.
        /// </summary>
        public static LoginSistema Erro(string stMensagem, bool IsNonBlocking = false)
        {
            return new LoginSistema()
            {
                Processo = LoginProcesso.Mensagem,
                Mensagem = stMensagem,
                NonBlocking = IsNonBlocking
            };
        }

        /// <summary>
        /// The URL goes into Conteudo, and Mensagem carries the optional text shown with the
        /// redirect.
        /// </summary>
        public static LoginSistema Redirect(string stUrl, string mensagem = "")
        {
            return new LoginSistema()
            {
                Processo = LoginProcesso.Redirecionamento,
                Mensagem = mensagem,
                Conteudo = stUrl
            };
        }

        /// <summary>
        /// Sets the target Etapa with optional content and message for that step; Liberacao stays
        /// null.
        /// </summary>
        public static LoginSistema IrPara(LoginEtapa etapa, string conteudo = "", string mensagem = "")
        {
            return new LoginSistema()
            {
                Processo = LoginProcesso.Etapa,
                Etapa = etapa,
                Conteudo = conteudo,
                Mensagem = mensagem
            };
        }

        /// <summary>
        /// Only Concluido fills Liberacao; the connection string is encrypted with
        /// CriptografiaBrisaniaWeb.Encriptar before it is returned.
        /// </summary>
        public static LoginSistema Concluido(string stConexao, string stCorSistema, string stTokenAcesso, long userId, string stLogin)
        {
            return new LoginSistema()
            {
                Processo = LoginProcesso.Concluido,
                Liberacao = new LoginSucedido()
                {
                    Conexao = CriptografiaBrisaniaWeb.Encriptar(stConexao),
                    UserId = userId,
                    Login = stLogin,
                    CorSistema = stCorSistema,
                    TokenAcesso = stTokenAcesso
                }
            };
        }
    }

    /// <summary>
    /// Conexao holds the connection string in the encrypted form produced by Concluido, not the
    /// plain text.
    /// </summary>
    public class LoginSucedido
    {
        public String Conexao { get; set; }
        public long UserId { get; set; }
        public String Login { get; set; }
        public String CorSistema { get; set; }
        public string TokenAcesso { get; set; }
    }
}
