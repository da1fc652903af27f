/*
 * Turns the proxy fields of the settings into proxy objects for RestSharp, for other .NET HTTP
 * classes, or into a plain ProxyConfiguration. Every method first applies the same guard: when
 * proxy use is disabled or the proxy URL is empty, it does nothing or returns null, so callers
 * must accept a null result.
 */
using RestSharp;
using RestSharp.Authenticators;
using SettingsHelper;
using System.Net;

namespace AzureCatalogSynchLib.HelperClasses
{
    /// <summary>
    /// Helper class for configuring proxy settings across the application
    /// </summary>
    public static class ProxyHelper
    {
        /// <summary>
        /// Configure proxy for RestSharp client
        /// </summary>
        public static void ConfigureRestSharpProxy(RestClient client, Settings settings)
        {
            // The existing proxy of the client is left untouched when the guard returns early.
            if (!settings.ProxyEnabled || string.IsNullOrEmpty(settings.ProxyUrl))
                return;

            var webProxy = new WebProxy(settings.ProxyUrl, settings.ProxyPort)
            {
                BypassProxyOnLocal = settings.ProxyBypassOnLocal
            };

            // Without a user name no credentials are set, unlike the system proxy in AuthClient,
            // which falls back to the default credentials.
            if (!string.IsNullOrEmpty(settings.ProxyUsername))
            {
                webProxy.Credentials = new NetworkCredential(settings.ProxyUsername, settings.ProxyPassword);
            }

            client.Proxy = webProxy;
        }

        /// <summary>
        /// Create a WebProxy instance for HttpClient or other .NET classes
        /// </summary>
        public static WebProxy CreateWebProxy(Settings settings)
        {
            if (!settings.ProxyEnabled || string.IsNullOrEmpty(settings.ProxyUrl))
                return null;

            var webProxy = new WebProxy(settings.ProxyUrl, settings.ProxyPort)
            {
                BypassProxyOnLocal = settings.ProxyBypassOnLocal
            };

            if (!string.IsNullOrEmpty(settings.ProxyUsername))
            {
                webProxy.Credentials = new NetworkCredential(settings.ProxyUsername, settings.ProxyPassword);
            }

            return webProxy;
        }

        /// <summary>
        /// Configure proxy for MSAL (Microsoft Authentication Library)
        /// </summary>
        public static ProxyConfiguration GetProxyConfigurationForMsal(Settings settings)
        {
            if (!settings.ProxyEnabled || string.IsNullOrEmpty(settings.ProxyUrl))
                return null;

            // Values are copied as they are; the user name and password are not checked and may be
            // null or empty.
            return new ProxyConfiguration
            {
                ProxyUrl = settings.ProxyUrl,
                ProxyPort = settings.ProxyPort,
                Username = settings.ProxyUsername,
                Password = settings.ProxyPassword,
                BypassOnLocal = settings.ProxyBypassOnLocal
            };
        }
    }

    /// <summary>
    /// Proxy configuration data
    /// </summary>
    public class ProxyConfiguration
    {
        public string ProxyUrl { get; set; }
        public int ProxyPort { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool BypassOnLocal { get; set; }
    }
}
