/*
 * Runs two web methods against the running service. ValidaModulosBrisania must admit an active
 * company with its colour, database and module flags, and must refuse by company name, status or
 * domain. GravaLogSistema must leave a row that is read back from the central log database.
 */
using Xunit;

namespace wsCaixa.Tests;

[Collection("service")]
public class ValidaModulosBrisaniaTests
{
    [Fact]
    public void ActiveCompanyGetsColourDatabaseAndModules()
    {
        var result = Soap.Call("ValidaModulosBrisania", ("stEmpresa", "DEMO"), ("stDominio", "demo.brisania.local"));
        Assert.Equal("true", result.Value("AcessoLiberado"));
        Assert.Equal("#0055AA", result.Value("CorSisitema"));
        Assert.Equal("EMPRESA_DEMO", result.Value("stBanco"));
        // Flags are compared as sequences, so the expected array must keep the same order as the
        // element names.
        Assert.Equal(new[] { "S", "S", "S", "N", "S", "N" },
            new[] { "ModuloAdministrativo", "ModuloLoja", "ModuloFinanceiro", "ModuloConciliador", "ModuloMetas", "ModuloGC" }.Select(m => result.Value(m)));
    }

    [Theory]
    [InlineData("NENHUMA", "localhost", "Não foi possível validar seu usuário. Verifique o nome da empresa!", "")]
    [InlineData("INATIVA", "localhost", "Este sistema está bloqueado e não pode ser acessado!", "")]
    [InlineData("PENDENTE", "pendente.brisania.local", "", "/Geral/Indisponivel.html")]
    [InlineData("DEMO", "timloja.brisania.local", "Você não pode acessar o sistema através deste link!", "")]
    public void RefusalsGiveTheirMessageOrRedirect(string empresa, string dominio, string mensagem, string redirect)
    {
        var result = Soap.Call("ValidaModulosBrisania", ("stEmpresa", empresa), ("stDominio", dominio));
        // A refusal carries either a message or a redirect, and the other element must be present
        // and empty, because a missing element reads as null and fails against "".
        Assert.Equal("false", result.Value("AcessoLiberado"));
        Assert.Equal(mensagem, result.Value("MensagemValidacao"));
        Assert.Equal(redirect, result.Value("URLRedirect"));
    }
}

[Collection("service")]
public class GravaLogSistemaTests
{
    [Fact]
    public void LeavesItsRowWithTheDatabaseId()
    {
        // A random eight-character suffix makes the table name unique, so this run's row is the
        // only one the query can find.
        var tabela = "tbTeste" + Guid.NewGuid().ToString("N")[..8];
        Soap.Call("GravaLogSistema", ("stDataBaseName", "EMPRESA_TIM"), ("stDataHoraRegistro", "2026-12-13T10:30:00"), ("lUsuarioId", 7),
            ("stNomeUsuario", "Carlos Rocha"), ("stTabelaRegistro", tabela), ("lRegistroId", 42), ("stJSONDadosAntigo", "{\"a\":1}"), ("stJSONDadosNovo", "{\"a\":2}"));

        // The expected string joins the recorded database id, the user id 7 and record id 42
        // passed above, the new JSON and the timestamp cut to minutes.
        Assert.Equal("2|7|42|{\"a\":2}|2026-12-13 10:30", Banco.Scalar("PAINEL_ELNELOR",
            "select database_id || '|' || usuarioid || '|' || registroid || '|' || jsondadosnovo || '|' || to_char(datahoraregistro, 'YYYY-MM-DD HH24:MI') from logprojetos.logsistema where tabelaregistro = $1", tabela));
    }
}
