// Stand-in for the ELNELOR portal's Authenticate API (a sign-in service), used to run the service here.
// It checks a login and password against the portal users listed in a JSON file:
//   ElnelorPortal --urls http://127.0.0.1:9090 --users stubs/ElnelorPortal/usuarios.json
// 200 {LoginAcesso} for a user whose password matches, 200 with an empty LoginAcesso for a blocked user, 401 otherwise.
using System.Text.Json;

var app = WebApplication.Create(args);
var usuarios = JsonSerializer.Deserialize<List<UsuarioPortal>>(File.ReadAllText(app.Configuration["users"]!))!;

app.MapPost("/Authenticate", (Credenciais credenciais) =>
{
    var usuario = usuarios.FirstOrDefault(u => string.Equals(u.LoginAcesso, credenciais.LoginAcesso, StringComparison.OrdinalIgnoreCase));
    if (usuario == null)
        return Results.Unauthorized();
    if (usuario.Bloqueado)
        return Results.Ok(new { LoginAcesso = "" });
    return usuario.Senha == credenciais.Senha ? Results.Ok(new { usuario.LoginAcesso }) : Results.Unauthorized();
});

app.Run();

record Credenciais(string? LoginAcesso, string? Senha);
record UsuarioPortal(string LoginAcesso, string Senha, bool Bloqueado);
