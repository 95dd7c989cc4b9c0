/*
 * Shared plumbing for the service tests. A collection fixture runs start.sh once before any test
 * in the "service" collection. Soap builds each SOAP envelope by hand, posts it and unwraps the
 * method's Result element or raises SoapFault. Banco reads single values straight from PostgreSQL
 * so that tests can check what the service stored.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Npgsql;
using Xunit;

namespace wsCaixa.Tests;

/// <summary>Starts the service with the README's start command, once for all tests.</summary>
public sealed class ServiceFixture
{
    public const string Url = "http://127.0.0.1:8080/wsAcessoBrisania.asmx";
    public static readonly string Root = FindRoot();

    public ServiceFixture()
    {
        var start = Process.Start(new ProcessStartInfo("bash", Path.Combine(Root, "start.sh")) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Output is read asynchronously while error is read to the end, so neither pipe fills up
        // and stalls the script before WaitForExit.
        var output = start.StandardOutput.ReadToEndAsync();
        var error = start.StandardError.ReadToEnd();
        start.WaitForExit();
        if (start.ExitCode != 0)
            throw new Exception($"start.sh failed:\n{output.Result}\n{error}");
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        // Walks up from the test binaries' folder; at the file-system root GetDirectoryName
        // returns null and the search throws.
        while (!File.Exists(Path.Combine(dir, "start.sh")))
            dir = Path.GetDirectoryName(dir) ?? throw new Exception("start.sh not found");
        return dir;
    }
}

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

/// <summary>Calls the service as its clients do: SOAP 1.1 over HTTP.</summary>
public static class Soap
{
    static readonly XNamespace Tempuri = "http://tempuri.org/";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>Calls a web method; answers its Result element, or throws SoapFault.</summary>
    public static XElement Call(string method, params (string Name, object? Value)[] args) => Call(method, null, args);

    public static XElement Call(string method, IDictionary<string, string>? headers, params (string Name, object? Value)[] args)
    {
        var body = new StringBuilder($"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><{method} xmlns=\"http://tempuri.org/\">");
        // Null arguments are left out of the envelope, and the rest are escaped so that values
        // containing XML characters keep the envelope well formed.
        foreach (var (name, value) in args)
            if (value != null)
                body.Append($"<{name}>{SecurityElement.Escape(value.ToString())}</{name}>");
        body.Append($"</{method}></soap:Body></soap:Envelope>");

        var request = new HttpRequestMessage(HttpMethod.Post, ServiceFixture.Url) { Content = new StringContent(body.ToString(), Encoding.UTF8, "text/xml") };
        request.Headers.Add("SOAPAction", $"\"http://tempuri.org/{method}\"");
        foreach (var header in headers ?? new Dictionary<string, string>())
            request.Headers.Add(header.Key, header.Value);

        var response = Http.Send(request);
        var xml = XDocument.Parse(response.Content.ReadAsStringAsync().Result);
        // A faultstring anywhere in the reply is raised before the result is looked for, whatever
        // the HTTP status.
        var fault = xml.Descendants("faultstring").FirstOrDefault();
        if (fault != null)
            throw new SoapFault(fault.Value);
        // Single needs exactly one response element; a missing Result element yields an empty
        // placeholder, so Value on it gives null.
        return xml.Descendants(Tempuri + method + "Response").Single().Element(Tempuri + method + "Result") ?? new XElement(Tempuri + "empty");
    }

    public static string? Value(this XElement result, string name) => result.Element(Tempuri + name)?.Value;

    public static XElement? Child(this XElement result, string name) => result.Element(Tempuri + name);
}

public class SoapFault(string message) : Exception(message);

/// <summary>Reads what the service left in a database, straight from the stand-in's PostgreSQL.</summary>
public static class Banco
{
    public static object? Scalar(string database, string sql, params object[] values)
    {
        // The name is lower-cased, so callers can pass database names in upper case, such as
        // EMPRESA_DEMO.
        using var con = new NpgsqlConnection($"Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database={database.ToLowerInvariant()}");
        con.Open();
        using var cmd = new NpgsqlCommand(sql, con);
        foreach (var value in values)
            cmd.Parameters.Add(new NpgsqlParameter { Value = value });
        return cmd.ExecuteScalar();
    }
}
