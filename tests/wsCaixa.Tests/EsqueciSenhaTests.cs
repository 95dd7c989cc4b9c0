/*
 * Exercises the EsqueciSenha web method against the running service. A successful request is
 * checked in the SOAP reply, in the user's row of the company database and in the mail the SMTP
 * server keeps on disk. Refusals for an unknown address, a shared address and an unknown company
 * are checked by message, and a forwarded request is checked for a fault.
 */
using Xunit;

namespace wsCaixa.Tests;

[Collection("service")]
public class EsqueciSenhaTests
{
    /// <summary>
    /// The domain is fixed, so only the email, the company and optional extra HTTP headers vary
    /// between tests.
    /// </summary>
    static System.Xml.Linq.XElement Esqueci(string email, string empresa, IDictionary<string, string>? headers = null) =>
        Soap.Call("EsqueciSenha", headers, ("stEmail", email), ("stEmpresa", empresa), ("stDominio", "demo.brisania.local"));

    [Fact]
    public void SendsTheRecoveryLinkAndMarksTheUser()
    {
        var result = Esqueci("lucas@demo.local", "DEMO");
        Assert.Equal("O e-mail foi encaminhado com sucesso!", result.Value("MensagemValidacao"));
        Assert.Equal("true", result.Value("AcessoLiberado"));

        // The token must be set, the change-password flag raised, and the expiry must fall between
        // 23 and 25 hours after the database's current time.
        Assert.Equal(true, Banco.Scalar("EMPRESA_DEMO", "select tbusuarios_tokenrecuperacao is not null and tbusuarios_trocarsenha " +
            "and tbusuarios_tokenexpiracao between localtimestamp + interval '23 hours' and localtimestamp + interval '25 hours' from tbusuarios where tbusuarios_login = 'lucas'"));

        // Single fails if no kept message, or more than one, mentions the address, so mail already
        // left in the folder for it breaks this check.
        var mensagem = Directory.GetFiles("/tmp/wscaixa/mail/new").Select(File.ReadAllText).Single(m => m.Contains("lucas@demo.local"));
        var corpo = Decode(mensagem);
        Assert.Contains("Lucas Alves", corpo);
        Assert.Contains("https://demo.brisania.local/Geral/AcessoBrisania.aspx?token=", corpo);
    }

    [Theory]
    [InlineData("ninguem@demo.local", "DEMO", "Não foi possível validar seu usuário. Verifique o nome da empresa!")]
    [InlineData("compartilhado@demo.local", "DEMO", "Não foi possível realizar o envio do e-mail! O e-mail informado possui mais de um usuário atrelado, entre em contato com seu administrativo para corrigir.")]
    [InlineData("lucas@demo.local", "NENHUMA", "Não foi possível validar seu usuário. Verifique o nome da empresa!")]
    public void RefusalsGiveTheirMessage(string email, string empresa, string mensagem)
    {
        var result = Esqueci(email, empresa);
        Assert.Equal(mensagem, result.Value("MensagemValidacao"));
        Assert.NotEqual("true", result.Value("AcessoLiberado"));
    }

    [Fact]
    public void ForwardedFromOutsideIsRefused()
    {
        var fault = Assert.Throws<SoapFault>(() => Esqueci("lucas@demo.local", "DEMO", new Dictionary<string, string> { ["X-Forwarded-For"] = "203.0.113.9" }));
        Assert.Contains("A requisição não é acessível", fault.Message);
    }

    /// <summary>The HTML body of a message kept by the SMTP server: headers, a blank line, then the body in base64.</summary>
    static string Decode(string message)
    {
        // The body is everything after the first blank line; without one, IndexOf gives -1 and the
        // slice starts at index 1. Line breaks are removed before base64 decoding.
        var body = message[(message.IndexOf("\n\n", StringComparison.Ordinal) + 2)..];
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\n", "")));
    }
}
