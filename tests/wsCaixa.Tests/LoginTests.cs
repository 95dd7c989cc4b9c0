using Xunit;

namespace wsCaixa.Tests;

[Collection("service")]
public class ValidaAcessoBrisaNiaIPMaquinaTests
{
    static System.Xml.Linq.XElement Logar(string etapa, string? login, string? senha, string? empresa, string? dominio) =>
        Soap.Call("ValidaAcessoBrisaNiaIPMaquina", ("etapa", etapa), ("stLogin", login), ("stSenha", senha), ("stEmpresa", empresa), ("stDominio", dominio), ("ipMaquina", "10.0.0.5"));

    [Fact]
    public void EmptyLoginAsksForLoginCompanyAndDomain()
    {
        var result = Logar("Senha", "", "x", "DEMO", "localhost");
        Assert.Equal("Mensagem", result.Value("Processo"));
        Assert.Equal("Login, Empresa e Dominio são obrigatórios!", result.Value("Mensagem"));
    }
}
