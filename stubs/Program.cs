// Host of the stand-ins for the servers that the service talks to and this machine can't reach:
// the Azure login, Microsoft Graph, and the Evrenix sign-in and catalogue. https on localhost
// with the certificate that setup.sh makes.
// Arguments: --urls https://localhost:PORT --data GRAPH_DATA_FILE --out OUTPUT_FOLDER
//            --pagesize N --clientid ID --clientsecret SECRET [--appid AZURE_APP_ID] [--certs FOLDER]
using System.Security.Cryptography.X509Certificates;
using Stubs;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var certs = config["certs"] ?? Path.Combine(builder.Environment.ContentRootPath, "certs");
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate =
    X509Certificate2.CreateFromPemFile(Path.Combine(certs, "localhost.crt"), Path.Combine(certs, "localhost.key"))));
builder.Logging.ClearProviders();

var app = builder.Build();
app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

var azureTokens = new TokenIssuer();
var evrenixTokens = new TokenIssuer();
AzureLogin.Map(app, azureTokens, config["appid"]);
new Graph(config["data"], int.Parse(config["pagesize"] ?? "100"), azureTokens).Map(app);
EvrenixSignIn.Map(app, config["clientid"], config["clientsecret"], evrenixTokens);
new EvrenixCatalogue(config["out"], evrenixTokens).Map(app);
app.Run();
