// Stand-in for the Evrenix sign-in (a sign-in service, not rebuilt): the client credentials token
// endpoint that Settings.TokenEndpoint names. It issues a token when the HTTP Basic credentials
// are the client id and secret the stand-in was started with, else answers 401.
using System.Text;

namespace Stubs
{
    public static class EvrenixSignIn
    {
        public const string Path = "/oauth/token";

        public static void Map(WebApplication app, string clientId, string clientSecret, TokenIssuer tokens)
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret));
            app.MapPost(Path, (HttpRequest request) => request.Headers.Authorization.ToString() == expected
                ? Results.Json(new { access_token = tokens.Issue(), token_type = "Bearer", expires_in = 3600 })
                : Results.Json(new { error = "invalid_client" }, statusCode: 401));
        }
    }
}
