// Stand-in for the management service, which is not part of this project: it listens on
// 127.0.0.1 only and answers each POST /<command> with a record of what it received, so that
// the core's requests can be run and checked. Options: --port N, --https (with a self-signed
// certificate made at start), --user U --password P (then Basic authentication is required).
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

int port = 5000;
bool https = false;
string user = null, password = null;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--https": https = true; break;
        case "--user": user = args[++i]; break;
        case "--password": password = args[++i]; break;
    }
}

var builder = WebApplication.CreateBuilder();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
{
    if (https)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        listen.UseHttps(request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)));
    }
}));
var app = builder.Build();

app.MapPost("/{command}", async (string command, HttpContext context) =>
{
    string authenticated = null;
    if (user != null)
    {
        string header = context.Request.Headers.Authorization;
        if (header == null || !header.StartsWith("Basic ") || Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))) != user + ":" + password)
        {
            context.Response.Headers.WWWAuthenticate = "Basic";
            return Results.Unauthorized();
        }
        authenticated = user;
    }
    var arguments = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
    var names = arguments.EnumerateObject().Select(property => property.Name).ToList();
    return Results.Json(new
    {
        Command = command,
        Arguments = arguments,
        ArgumentNames = names,
        ArgumentCount = names.Count,
        Secure = context.Request.IsHttps,
        User = authenticated,
        Language = (string)context.Request.Headers.AcceptLanguage,
        ClientVersion = (string)context.Request.Headers.UserAgent
    }, new JsonSerializerOptions());
});

app.Run();
