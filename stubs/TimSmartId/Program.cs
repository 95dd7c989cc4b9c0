// Stand-in for the TIM SmartId API (a sign-in service), used to run the service here.
// It reads the system's credentials and the SmartId codes it knows from a JSON file:
//   TimSmartId --urls http://127.0.0.1:9091 --data stubs/TimSmartId/smartid.json
// POST auth/login-sistema {AppId, AppSecret} gives a token; POST Usuarios/AuthenticateSmartId with that token
// in Authorization and {IdentificacaoAcesso, Code, RedirectUri} gives the id of the user bound to the code.
using System.Collections.Concurrent;
using System.Text.Json;

var app = WebApplication.Create(args);
var dados = JsonSerializer.Deserialize<DadosSmartId>(File.ReadAllText(app.Configuration["data"]!))!;
var tokens = new ConcurrentDictionary<string, DateTime>();

app.MapPost("/auth/login-sistema", (LoginSistema login) =>
{
    if (login.AppId != dados.AppId || login.AppSecret != dados.AppSecret)
        return Results.Json(new { type = "error", message = "Sistema não autorizado" }, statusCode: 401);
    var token = Guid.NewGuid().ToString("N");
    var expiracao = tokens[token] = DateTime.Now.AddHours(1);
    return Results.Ok(new { type = "success", data = new { token, expirationToken = expiracao } });
});

app.MapPost("/Usuarios/AuthenticateSmartId", (HttpRequest request, CodigoRequest codigo) =>
{
    if (!tokens.TryGetValue(request.Headers.Authorization.ToString(), out var expiracao) || expiracao < DateTime.Now)
        return Results.Json(new { type = "error", message = "Token inválido" }, statusCode: 401);
    var vinculo = dados.Codigos.FirstOrDefault(c => c.Code == codigo.Code
        && string.Equals(c.IdentificacaoAcesso, codigo.IdentificacaoAcesso, StringComparison.OrdinalIgnoreCase)
        && codigo.RedirectUri == dados.RedirectUri);
    if (vinculo == null)
        return Results.Json(new { type = "error", message = "Código SmartId inválido ou expirado" }, statusCode: 400);
    return Results.Text(vinculo.UsuarioId.ToString());
});

app.Run();

record LoginSistema(string? AppId, string? AppSecret);
record CodigoRequest(string? IdentificacaoAcesso, string? Code, string? RedirectUri);
record CodigoSmartId(string Code, string IdentificacaoAcesso, long UsuarioId);
record DadosSmartId(string AppId, string AppSecret, string RedirectUri, List<CodigoSmartId> Codigos);
