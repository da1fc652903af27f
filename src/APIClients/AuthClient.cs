/*
 * Obtains and caches bearer tokens for two services. One is a REST token endpoint reached through
 * RestSharp with a client-credentials grant and HTTP basic auth. The other is Microsoft Graph,
 * reached through an MSAL confidential client that authenticates with a certificate file. The
 * constructor copies and checks every required setting, failing on the first blank one, and builds
 * the RestSharp token client. Each token property compares the current UTC time with its own
 * cached expiry and calls its Retrieve method only once that time has passed.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using log4net;
using RestSharp;
using Newtonsoft.Json;
using RestSharp.Authenticators;
using AzureCatalogSynchLib.HelperClasses;
using AzureCatalogSynchLib.Models;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Identity.Client;
using System.Collections.Generic;

namespace AzureCatalogSynchLib.APIClients
{
    /// <summary>
    /// Client for authenticating with Azure (MSAL) and Evrenix (REST)
    /// </summary>
    internal class AuthClient
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(AuthClient));

        private string _tokenEndpoint;
        private string _clientId;
        private string _clientSecret;
        private string _userId;
        private string _customerKey;
        private string _pccAccessToken;
        /// <summary>
        /// Built once in AssignPccSettings with the endpoint, the basic-auth credentials and the
        /// optional proxy, then reused for every PCC token request.
        /// </summary>
        private RestClient _tokenClient;

        private readonly SettingsHelper.Settings _settings;
        private readonly string _appVersion;

        /// <summary>
        /// Access token for the REST API - fetches a new one if expired, uses _pccAccessToken as cache
        /// </summary>
        public string PccAccessToken
        {
            get
            {
                // The expiry starts at DateTime.MinValue, so the first read always fetches. If
                // RetrievePccAccessToken throws, neither the cached token nor the expiry changes
                // and the exception reaches the caller, so the next read tries again.
                if (DateTime.UtcNow > _pccAccessTokenExpiry)
                {
                    _log.Debug("PCC Access Token has expired, retrieving new one...");
                    _pccAccessToken = RetrievePccAccessToken();
                } else
                {
                    _log.Debug("PCC Access Token is valid. Using cache...");
                }

                return _pccAccessToken;
            }
        }

        private DateTime _pccAccessTokenExpiry = DateTime.MinValue;
       
        private string _companyDomain = "";
        private string _appId = "";
        private string _certName = "";
        private string _certPassword = "";
        /// <summary>
        /// Default only: AssignAzureSettings always overwrites this, either with the configured
        /// value or, for a legacy graph.windows.net value, with this same host.
        /// </summary>
        private string _graphUrl = "https://graph.microsoft.com";
        private string _azureLoginUrl = "https://login.windows.net";

        /// <summary>
        /// Set only by a successful MSAL call in RetrieveAzureAccessToken, so it stays at MinValue
        /// until the first login succeeds.
        /// </summary>
        private DateTime _azureAccessTokenExpiry = DateTime.MinValue;
        private string _azureAccessToken = "";

        /// <summary>
        /// Access token for the Graph API - fetches a new one if expired, uses _azureAccessToken as cache
        /// </summary>
        public string AzureAccessToken
        {
            get
            {
                // Expiry is set by each successful login, so null can be returned after a failed
                // one and the next read tries again.
                if (DateTime.UtcNow > _azureAccessTokenExpiry)
                {
                    _log.Debug("Azure Access Token has expired, retrieving new one...");
                    _azureAccessToken = RetrieveAzureAccessToken();
                }
                else
                {
                    _log.Debug("Azure Access Token is valid. Using cache...");
                }

                return _azureAccessToken;
            }
        }

        /// <summary>
        /// Constructor - accepts settings object and configures the two clients
        /// </summary>
        public AuthClient(SettingsHelper.Settings settings)
        {
            // Must be assigned before AssignPccSettings runs, because that method passes the
            // _settings field to ProxyHelper for the proxy setup.
            _settings = settings;
            _appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            // Both helpers throw RestApiConnectorException on the first blank setting, so a
            // constructed instance has all checked values non-empty.
            AssignPccSettings(settings);
            AssignAzureSettings(settings);
        }

        /// <summary>
        /// Token request to the Evrenix Authentication Server and caches it
        /// </summary>
        /// <returns>The access Token as string.</returns>
        private string RetrievePccAccessToken()
        {
            IRestRequest request = new RestRequest(Method.POST);
            // The client ID and secret travel as basic auth through the authenticator of
            // _tokenClient. The scope joins customer key and user, e.g. key "K1" and user "42"
            // give "contact-centre:K1:42".
            request.AddParameter("grant_type", "client_credentials");
            request.AddParameter("scope", $"contact-centre:{_customerKey}:{_userId}");
            request.AddHeader("User-Agent", $"AzureCatalogSync/{_appVersion}");

            var response = _tokenClient.Execute(request);

            // A null body is reported here, naming the endpoint, before any status check runs.
            if (response.Content == null)
            {
                throw new RestApiConnectorException($"Error on authenticate with Evrenix REST service: Couldn't retrieve access token from {_tokenEndpoint}.");
            }

            ResponseHelpers.ValidateResponse(response);

            // Newtonsoft returns null for an empty body; the ?. below turns that into the
            // authentication-failed exception that carries the raw content.
            TokenResponse securityResponse = JsonConvert.DeserializeObject<TokenResponse>(response.Content);

            if (response.Content == null ||
                string.IsNullOrEmpty(securityResponse?.AccessToken))
            {
                throw new RestApiConnectorException($"Authentication failed: {response.Content}");
            }

            // Five minutes of margin: an ExpiresIn of 3600 marks the token stale after 55 minutes,
            // so PccAccessToken fetches a new one before the server would refuse the old one.
            _pccAccessTokenExpiry = DateTime.UtcNow.AddSeconds(securityResponse.ExpiresIn).AddMinutes(-5);
            _log.Debug($"PCC Access Token has been retrieved. Expires on {_pccAccessTokenExpiry.ToLocalTime()}.");
            return securityResponse.AccessToken;
        }

        /// <summary>
        /// Azure AD Graph API - authentication
        /// </summary>
        /// <returns>Management AccessToken</returns>
        private string RetrieveAzureAccessToken()
        {
            UriBuilder fullLoginUri = new UriBuilder(_azureLoginUrl)
            {
                Path = _companyDomain
            };

            // Read on every Azure token retrieval from a cert folder beside the executing
            // assembly, with the private key kept in the machine key store. A missing file or a
            // wrong password throws here, outside the try block, so the exception reaches the
            // reader of AzureAccessToken.
            X509Certificate2 certificate = new X509Certificate2(
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), $"cert\\{_certName}"),
                _certPassword,
                X509KeyStorageFlags.MachineKeySet);

            // The proxy is set before the MSAL app is built and before any request goes out.
            if (_settings.ProxyEnabled && !string.IsNullOrEmpty(_settings.ProxyUrl))
            {
                // Configure system proxy that MSAL will use
                ConfigureSystemProxyForMsal();
            }

            // The second argument of WithAuthority asks MSAL to validate the authority URI.
            IConfidentialClientApplication app =
                ConfidentialClientApplicationBuilder.Create(_appId)
                .WithCertificate(certificate)
                .WithAuthority(fullLoginUri.Uri, true)
                .Build();

            try
            {
                var tokenUri = new UriBuilder(_graphUrl)
                {
                    Path = ".default"
                };
            
                // Blocks on the async call. GetAwaiter().GetResult() rethrows the original
                // exception rather than an AggregateException, so the catch below can match
                // MsalServiceException; other MSAL errors, such as MsalClientException, are not
                // caught and propagate.
                var msalResponse = app.AcquireTokenForClient(new List<string>()
                {
                    tokenUri.Uri.ToString()
                }).ExecuteAsync().GetAwaiter().GetResult();
        
                // The same five-minute margin as the PCC token, taken from the UTC form of the
                // MSAL expiry.
                _azureAccessTokenExpiry = msalResponse.ExpiresOn.UtcDateTime.AddMinutes(-5);
                return msalResponse.AccessToken;
            }
            catch (MsalServiceException e)
            {
                // Only the service error is logged; the thumbprint identifies which certificate
                // was rejected.
                _log.Error($"Couldn't authenticate with certificate <{certificate.Thumbprint}>:\r\n{e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Configure .NET system proxy for MSAL to use
        /// </summary>
        private void ConfigureSystemProxyForMsal()
        {
            try
            {
                // Configure the default system proxy that MSAL will use
                System.Net.WebRequest.DefaultWebProxy = new WebProxy(new Uri($"http://{_settings.ProxyUrl}:{_settings.ProxyPort}"))
                {
                    BypassProxyOnLocal = _settings.ProxyBypassOnLocal
                };
                
                // Set proxy credentials if authentication is required
                if (!string.IsNullOrEmpty(_settings.ProxyUsername))
                {
                    System.Net.WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(_settings.ProxyUsername, _settings.ProxyPassword);
                }
                else
                {
                    // Without a configured user name the proxy uses the credentials of the current
                    // security context, unlike ProxyHelper, which leaves the credentials unset.
                    System.Net.WebRequest.DefaultWebProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                }
                
                _log.Info($"System proxy configured for MSAL: {_settings.ProxyUrl}:{_settings.ProxyPort}");
            }
            catch (Exception ex)
            {
                // A failure is only logged; token acquisition continues with whatever default
                // proxy was already in place.
                _log.Warn("Failed to configure system proxy for MSAL: " + ex.Message);
            }
        }

        private void AssignPccSettings(SettingsHelper.Settings settings)
        {
            _tokenEndpoint = settings.TokenEndpoint;
            _clientId = settings.ClientId;
            _clientSecret = settings.ClientSecret;
            _userId = settings.UserId;
            _customerKey = settings.EvrenixCustomerKey;
            // Resetting the expiry makes the next PccAccessToken read fetch a token under these
            // settings.
            _pccAccessTokenExpiry = DateTime.MinValue;

            // Checked in this order; the exception names only the first missing value.
            EnsureConfig(_tokenEndpoint, "Token Endpoint");
            EnsureConfig(_clientId, "Client ID");
            EnsureConfig(_clientSecret, "Client Secret");
            EnsureConfig(_userId, "User ID");
            EnsureConfig(_customerKey, "Customer Key");

            _tokenClient = new RestClient(_tokenEndpoint)
            {
                // BasicAuth
                Authenticator = new HttpBasicAuthenticator(_clientId, _clientSecret)
            };

            // Leaves the client without a proxy when proxy use is disabled or no proxy URL is set.
            ProxyHelper.ConfigureRestSharpProxy(_tokenClient, _settings);
        }


        /// <summary>
        /// AssignAzureSettings
        /// </summary>
        /// <param name="settings">Configuration settings</param>
        private void AssignAzureSettings(SettingsHelper.Settings settings)
        {
            // Special code to allow backward compatibility
            if (settings.WinGraphUrl.Contains("graph.windows.net"))
            {
                // Any URL containing graph.windows.net is replaced by the Graph host. The .default
                // scope is built from the host alone in RetrieveAzureAccessToken.
                _graphUrl = "https://graph.microsoft.com";
                _log.Info("Graph URI configuration is " + settings.WinGraphUrl + " which is no longer supported. https://graph.microsoft.com/v1.0 is used instead.");
            } else {
                // The Graph URL is not passed to EnsureConfig, unlike the login and certificate
                // values below.
                _graphUrl = settings.WinGraphUrl;
            }

            _azureLoginUrl = settings.WinLoginUrl;
            _companyDomain = settings.CompanyDomain;
            _appId = settings.ApplicationID;
            _certName = settings.CertName;
            _certPassword = settings.CertPassword;

            EnsureConfig(_azureLoginUrl, "Login URL");
            EnsureConfig(_companyDomain, "Company Domain");
            EnsureConfig(_appId, "Application ID");
            EnsureConfig(_certName, "Certificate Name");
            EnsureConfig(_certPassword, "Certificate Password");
        }
        private void EnsureConfig(string value, string name)
        {
            // Null and empty are rejected, but a whitespace-only value passes.
            if (string.IsNullOrEmpty(value))
            {
                throw new RestApiConnectorException($"Missing configuration: {name} not set");
            }
        }
    }
}
