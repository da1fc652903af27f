// Part of the stand-ins: the bearer tokens that a sign-in stand-in issued and its server accepts.
using System.Collections.Concurrent;

namespace Stubs
{
    public class TokenIssuer
    {
        private readonly ConcurrentDictionary<string, bool> _issued = new ConcurrentDictionary<string, bool>();

        public string Issue()
        {
            var token = Guid.NewGuid().ToString("N");
            _issued[token] = true;
            return token;
        }

        public bool Accepts(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && _issued.ContainsKey(header.Substring(7));
        }
    }
}
