/*
 * Tests three SOAP login operations by calling them through Soap.Call and reading the returned
 * element with Value and Child. ValidaAcessoBrisania answers with an AcessoLiberado flag and a
 * message. ValidaAcessoBrisaNiaIPMaquina answers with a Processo kind (Mensagem, Concluido, Etapa
 * or Redirecionamento) and that kind's details. Some tests seed or count rows in
 * logprojetos.tblogacessos through Banco.Scalar, and the token test first logs in to get a real
 * token. All classes share the "service" collection, so xUnit does not run them in parallel with
 * each other.
 */
using System.Xml.Linq;
using Xunit;

namespace wsCaixa.Tests;

[Collection("service")]
public class ValidaAcessoBrisaniaTests
{
    /// <summary>
    /// Passes the four arguments to the operation in a fixed order and returns its response
    /// element.
    /// </summary>
    static XElement Validar(string login, string senha, string empresa, string dominio) =>
        Soap.Call("ValidaAcessoBrisania", ("stLogin", login), ("stSenha", senha), ("stEmpresa", empresa), ("stDominio", dominio));

    [Fact]
    public void RightPasswordGivesAccessAndTheCompanyConnection()
    {
        var result = Validar("joao", "senha123", "DEMO", "demo.brisania.local");
        Assert.Equal("true", result.Value("AcessoLiberado"));
        Assert.Equal("1", result.Value("IdUsuario"));
        // Login and Conexao come back encrypted, so they are decrypted before comparing. Only the
        // start of the connection string is fixed, so the rest may vary.
        Assert.Equal("joao", CriptografiaBrisaniaWeb.Decriptar(result.Value("Login")!));
        Assert.StartsWith("Data Source=127.0.0.1,14330;Initial Catalog=EMPRESA_DEMO;", CriptografiaBrisaniaWeb.Decriptar(result.Value("Conexao")!));
    }

    /// <summary>
    /// Each row triggers a single refusal cause and expects AcessoLiberado false and that exact
    /// message.
    /// </summary>
    [Theory]
    [InlineData("joao", "errada", "DEMO", "demo.brisania.local", "Não foi possível validar seu usuário. Verifique o nome da empresa, login e senha!")]
    [InlineData("pedro", "senha789", "DEMO", "demo.brisania.local", "Este usuário está bloqueado no sistema!")]
    [InlineData("elnelor", "x", "DEMO", "demo.brisania.local", "Este usuário está impedido de acessar o sistema, utilize o seu usuário do Portal de Scripts da ELNELOR!")]
    [InlineData("joao", "senha123", "DEMO", "outra.brisania.local", "Você não pode acessar o sistema através deste link!")]
    [InlineData("joao", "senha123", "INATIVA", "localhost", "Este sistema está bloqueado e não pode ser acessado!")]
    [InlineData("desligado", "portal000", "DEMO", "localhost", "Este usuário está bloqueado no sistema ou a senha está incorreta!")]
    public void RefusalsGiveTheirMessage(string login, string senha, string empresa, string dominio, string mensagem)
    {
        var result = Validar(login, senha, empresa, dominio);
        Assert.Equal("false", result.Value("AcessoLiberado"));
        Assert.Equal(mensagem, result.Value("MensagemValidacao"));
    }
}

[Collection("service")]
public class ValidaAcessoBrisaNiaIPMaquinaTests
{
    /// <summary>
    /// This is internal so ValidaTokenAcessoTests can reuse it to obtain a token. The machine IP is
    /// always 10.0.0.5.
    /// </summary>
    internal static XElement Logar(string etapa, string? login, string? senha, string? empresa, string? dominio) =>
        Soap.Call("ValidaAcessoBrisaNiaIPMaquina", ("etapa", etapa), ("stLogin", login), ("stSenha", senha), ("stEmpresa", empresa), ("stDominio", dominio), ("ipMaquina", "10.0.0.5"));

    [Fact]
    public void EmptyLoginAsksForLoginCompanyAndDomain()
    {
        // The empty login is refused with this message even though the password, company and
        // domain are all filled in.
        var result = Logar("Senha", "", "x", "DEMO", "localhost");
        Assert.Equal("Mensagem", result.Value("Processo"));
        Assert.Equal("Login, Empresa e Dominio são obrigatórios!", result.Value("Mensagem"));
    }

    [Fact]
    public void RightPasswordConcludesWithTheRelease()
    {
        var result = Logar("Senha", "joao", "senha123", "DEMO", "demo.brisania.local");
        Assert.Equal("Concluido", result.Value("Processo"));
        // The null-forgiving operator only quiets the compiler. If Liberacao is missing, the next
        // line throws.
        var liberacao = result.Child("Liberacao")!;
        Assert.Equal("1", liberacao.Value("UserId"));
        Assert.Equal("joao", liberacao.Value("Login"));
        Assert.Equal("#0055AA", liberacao.Value("CorSistema"));
        // The token is only checked for presence here, because its value is not fixed; the
        // ValidaTokenAcesso test checks that it validates.
        Assert.False(string.IsNullOrEmpty(liberacao.Value("TokenAcesso")));
        Assert.StartsWith("Data Source=127.0.0.1,14330;Initial Catalog=EMPRESA_DEMO;", CriptografiaBrisaniaWeb.Decriptar(liberacao.Value("Conexao")!));
    }

    [Fact]
    public void WrongPasswordGivesTheMessageAndIsLogged()
    {
        var result = Logar("Senha", "carlos", "errada", "TIMLOJA", "timloja.brisania.local");
        Assert.Equal("Mensagem", result.Value("Processo"));
        Assert.Equal("Não foi possível validar seu usuário. Verifique o nome da empresa, login e senha!", result.Value("Mensagem"));
        // A wrong password must add exactly one BLOQUEADO row with database_id 2 for this login.
        Assert.Equal(1L, Banco.Scalar("PAINEL_ELNELOR", "select count(*) from logprojetos.tblogacessos where login = 'carlos' and resultadoautenticacao = 'BLOQUEADO' and database_id = 2"));
    }

    [Theory]
    [InlineData("TrocaSenha", "joao", "senha123", "DEMO", "localhost", "Etapa de login inválida!")]
    [InlineData("Senha", "elnelor", "x", "DEMO", "localhost", "Este usuário está impedido de acessar o sistema, utilize o seu usuário do Portal de Scripts da ELNELOR!")]
    [InlineData("Senha", "joao", "senha123", "NENHUMA", "localhost", "Não foi possível validar seu usuário. Verifique o nome da empresa, login e senha!")]
    [InlineData("Senha", "joao", "senha123", "INATIVA", "localhost", "Este sistema está bloqueado e não pode ser acessado!")]
    [InlineData("Senha", "joao", "senha123", "FORADOAR", "localhost", "No momento sua empresa não está acessível. Tente novamente mais tarde ou entre em contato com o suporte técnico")]
    [InlineData("Senha", "pedro", "senha789", "DEMO", "localhost", "Este usuário está bloqueado no sistema!")]
    [InlineData("Senha", "desligado", "portal000", "DEMO", "localhost", "Não foi possível validar seu usuário. Verifique o nome da empresa, login e senha!")]
    public void RefusalsGiveTheirMessage(string etapa, string login, string senha, string empresa, string dominio, string mensagem)
    {
        var result = Logar(etapa, login, senha, empresa, dominio);
        Assert.Equal("Mensagem", result.Value("Processo"));
        Assert.Equal(mensagem, result.Value("Mensagem"));
    }

    [Fact]
    public void OnlyWrongPasswordsSinceTheLastSuccessBlock()
    {
        // generate_series(1, 10) makes this insert ten failed-password rows, all stamped
        // localtimestamp minus the $1 interval.
        const string falhas = "insert into logprojetos.tblogacessos (identificacaoempresa, login, resultadoautenticacao, datahora) select 'DEMO', 'ana.dup', 'SENHA INVÁLIDA', localtimestamp - $1 from generate_series(1, 10)";
        // Ten failures two hours ago, then a success one hour ago. All the failures predate the
        // last success, so the login at 95 still concludes.
        Banco.Scalar("PAINEL_ELNELOR", falhas, TimeSpan.FromHours(2));
        Banco.Scalar("PAINEL_ELNELOR", "insert into logprojetos.tblogacessos (identificacaoempresa, login, resultadoautenticacao, datahora) values ('DEMO', 'ana.dup', 'SUCESSO', localtimestamp - interval '1 hour')");
        Assert.Equal("Concluido", Logar("Senha", "ana.dup", "a1", "DEMO", "localhost").Value("Processo"));

        // The same ten failures, now stamped at the current time, come after that success. They
        // are counted, and the same credentials now get the lockout message.
        Banco.Scalar("PAINEL_ELNELOR", falhas, TimeSpan.Zero);
        Assert.Equal("Usuário bloqueado após diversas tentativas de acesso com a senha incorreta!", Logar("Senha", "ana.dup", "a1", "DEMO", "localhost").Value("Mensagem"));
    }

    [Fact]
    public void WrongDomainIsNotLogged()
    {
        // The domain mismatch is refused before any log row is written, so the count for this
        // login stays zero.
        var result = Logar("Senha", "semlog", "x", "TIMLOJA", "outra.brisania.local");
        Assert.Equal("Você não pode acessar o sistema através deste link!", result.Value("Mensagem"));
        Assert.Equal(0L, Banco.Scalar("PAINEL_ELNELOR", "select count(*) from logprojetos.tblogacessos where login = 'semlog'"));
    }

    [Fact]
    public void TimUserWithoutPasswordIsAskedForIt()
    {
        // An empty password for this company's user is not refused. It answers with a step prompt
        // instead.
        var result = Logar("Senha", "carlos", "", "TIMLOJA", "localhost");
        Assert.Equal("Etapa", result.Value("Processo"));
        Assert.Null(result.Value("Etapa")); // Senha, the default step, is left out of the answer
    }

    [Fact]
    public void PasswordToChangeRedirects()
    {
        // This login gets a redirect with Conteudo "/" rather than a release.
        var result = Logar("Senha", "maria", "senha456", "DEMO", "localhost");
        Assert.Equal("Redirecionamento", result.Value("Processo"));
        Assert.Equal("/", result.Value("Conteudo"));
    }

    [Fact]
    public void PortalUserConcludesAsTheElnelorUser()
    {
        // The release carries UserId 4, not the id of any login used above.
        var result = Logar("Senha", "suporte", "portal123", "DEMO", "localhost");
        Assert.Equal("Concluido", result.Value("Processo"));
        Assert.Equal("4", result.Child("Liberacao")!.Value("UserId"));
    }

    [Fact]
    public void ExternalProfileGoesThroughSmartId()
    {
        // Without a password, this profile is sent to the SmartId step, whose Conteudo holds a URL
        // with a redirect_uri parameter.
        var etapa = Logar("Senha", "ana", "", "TIMLOJA", "timloja.brisania.local");
        Assert.Equal("Etapa", etapa.Value("Processo"));
        Assert.Equal("SmartId", etapa.Value("Etapa"));
        Assert.Contains("redirect_uri=", etapa.Value("Conteudo"));

        // A code the service does not accept is refused with a message. The same step with the
        // expected code concludes at 145.
        var errado = Logar("SmartId", "ana", "codigo-errado", "TIMLOJA", "timloja.brisania.local");
        Assert.Equal("Mensagem", errado.Value("Processo"));
        Assert.Equal("Código SmartId inválido ou expirado", errado.Value("Mensagem"));

        var concluido = Logar("SmartId", "ana", "codigo-ana", "TIMLOJA", "timloja.brisania.local");
        Assert.Equal("Concluido", concluido.Value("Processo"));
        Assert.Equal("2", concluido.Child("Liberacao")!.Value("UserId"));
        Assert.Equal("#003399", concluido.Child("Liberacao")!.Value("CorSistema"));
    }
}

[Collection("service")]
public class ValidaTokenAcessoTests
{
    /// <summary>
    /// The response element's text is compared with "true", so any other text counts as invalid.
    /// </summary>
    static bool Validar(string empresa, string login, string token) =>
        Soap.Call("ValidaTokenAcesso", ("stEmpresa", empresa), ("stLogin", login), ("stTokenAcesso", token)).Value == "true";

    [Fact]
    public void OnlyTheTokenOfThatLoginInThatCompanyIsValid()
    {
        // Gets a real token by logging in through the staged operation first.
        var token = ValidaAcessoBrisaNiaIPMaquinaTests.Logar("Senha", "carlos", "senha321", "TIMLOJA", "localhost").Child("Liberacao")!.Value("TokenAcesso")!;

        Assert.True(Validar("TIMLOJA", "carlos", token));
        // A random GUID is rejected, and so is the real token under another login or another
        // company. A token is valid only for the login and company that produced it.
        Assert.False(Validar("TIMLOJA", "carlos", Guid.NewGuid().ToString()));
        Assert.False(Validar("TIMLOJA", "ana", token));
        Assert.False(Validar("DEMO", "carlos", token));
    }
}
