// Stand-in for the Azure AD login (a sign-in service, not rebuilt): the token endpoint that MSAL
// calls for a confidential client with a certificate. It issues a new token for every request of
// the client credentials grant with a client id and a client assertion; the assertion is not
// verified. Given an application id at start, it refuses other client ids, as Azure does.
namespace Stubs
{
    public static class AzureLogin
    {
        public static void Map(WebApplication app, TokenIssuer tokens, string appId)
        {
            app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_assertion"]))
                {
                    return Results.Json(new { error = "invalid_request" }, statusCode: 400);
                }

                if (appId != null && form["client_id"] != appId)
                {
                    return Results.Json(new { error = "unauthorized_client", error_description = $"Application '{form["client_id"]}' was not found in the directory" }, statusCode: 400);
                }

                return Results.Json(new { token_type = "Bearer", expires_in = 3599, access_token = tokens.Issue() });
            });
        }
    }
}
