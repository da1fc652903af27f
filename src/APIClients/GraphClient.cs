/*
 * Reads directory users and their calendar events from two REST services, authenticating each
 * request with a certificate-based app token. GetUsers pages through the user list and keeps the
 * mail-enabled subset in the users field. GetCalendars then walks that stored list by index in
 * batches, so GetUsers has to run first. For each user, the first calendar fetch covers a window
 * from now forward and stores a change-tracking link in deltaLinks; later fetches follow that link
 * to get only the changes. InitiateFullCalendarSynch clears the links so the next pass starts over
 * with window fetches.
 */
using AzureCatalogSynchLib.Models;
using log4net;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;
using RestSharp;
using SettingsHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace AzureCatalogSynchLib.APIClients
{
    public class GraphClient
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(GraphClient));

        private DateTimeOffset accessTokenExpiry;
        private string OfficeUrl = "https://outlook.office365.com";
        private string WinGraphUrl = "https://graph.windows.net";
        private string GraphVersion = "api-version=1.6";
        private string WinLoginUrl = "https://login.windows.net";

        /// <summary>
        /// Mail-enabled users from the most recent GetUsers call, whatever its
        /// getContactsWithoutMailbox flag; GetCalendars reads it by position, so it is empty until
        /// GetUsers has run.
        /// </summary>
        private List<Object> users = new List<Object>();
        /// <summary>
        /// Keyed by user principal name. A missing key means the next fetch is a full window fetch;
        /// a key holding null means GetCalendars fetches nothing for that user until the dictionary
        /// is cleared.
        /// </summary>
        private Dictionary<string, string> deltaLinks = new Dictionary<string, string>();

        private string accessToken = "";
        private string companyDomain = "company.example";
        private string applicationID = "00000000-0000-0000-0000-000000000000";

        private string certName = "SyncCert.pfx";
        private string certPassword = "<cert-password>";

        /// <summary>
        /// Length in days of the full-sync window, counted from the moment of the call.
        /// </summary>
        private int _daysToSynch = 28;

        private List<string> fields = new List<string>()
        { "department",
            "mobile",
            "userPrincipalName",
            "telephoneNumber",
            "jobTitle",
            "givenName",
            "surname"};

        /// <summary>
        /// Every endpoint, credential and count above is replaced by the values from settings.
        /// </summary>
        public GraphClient(Settings settings)
        {
            OfficeUrl = settings.OfficeUrl;
            WinGraphUrl = settings.WinGraphUrl;
            GraphVersion = settings.GraphVersion;
            WinLoginUrl = settings.WinLoginUrl;
            companyDomain = settings.CompanyDomain;
            applicationID = settings.ApplicationID;
            certName = settings.CertName;
            certPassword = settings.CertPassword;

            fields = settings.ContactFields.Keys.ToList();
            _daysToSynch = settings.DaysToFetch;
        }

        public List<Object> GetUsers(List<string> fields, string filter, bool getContactsWithoutMailbox)
        {
            // The filter is appended straight after the api-version query with no separator, so
            // any filter text has to bring its own leading '&'.
            string requestString = WinGraphUrl + "/" + companyDomain + "/users?" + GraphVersion + filter;
            string responseString = GetResponse(requestString, WinGraphUrl);

            // A null body or a missing users array yields an empty list rather than an exception.
            List<Object> result = JsonConvert.DeserializeObject<GetUserResponse>(responseString)?.Users?.ToList() ?? new List<object>();

            List<Object> mailEnabledUsers = CheckIfMailEnabled(result);

            // The next link is used as a path after the domain, and the api-version is re-added
            // with '&', so the link is expected to carry its own query string already.
            string nextLink = JsonConvert.DeserializeObject<GetUserResponse>(responseString)?.NextLink;
            while (nextLink != null)
            {
                string nextRequestString = WinGraphUrl + "/" + companyDomain + "/" + nextLink + "&" + GraphVersion;
                string nextResponseString = GetResponse(nextRequestString, WinGraphUrl);

                List<Object> nextResult = JsonConvert.DeserializeObject<GetUserResponse>(nextResponseString)?.Users?.ToList() ?? new List<object>();
                result.AddRange(nextResult);

                List<Object> nextMailEnabledUsers = CheckIfMailEnabled(nextResult);
                mailEnabledUsers.AddRange(nextMailEnabledUsers);

                nextLink = JsonConvert.DeserializeObject<GetUserResponse>(nextResponseString)?.NextLink;
            }

            _log.Debug(result.Count.ToString() + " contacts received from graph in total. " +
                mailEnabledUsers.Count.ToString() + " contacts mail enabled. Synch contacts without mailbox set to " + getContactsWithoutMailbox.ToString());

            // Only the mail-enabled users are kept for calendar fetching, even when all users are
            // returned to the caller.
            users = mailEnabledUsers;

            if (getContactsWithoutMailbox)
            {
                return result;
            }
            return mailEnabledUsers;
        }

        public Tuple<bool, Dictionary<string, List<Object>>> GetCalendars(int batchSize, int userProgress)
        {
            Dictionary<string, List<Object>> calendarResult = new Dictionary<string, List<Object>>();

            // The range is inclusive, so one call covers batchSize + 1 users: progress 0 with
            // batch 10 visits indexes 0 to 10.
            int endValue = userProgress + batchSize;
            bool done = false;
            // Clamping to the last index marks the final batch. With 5 users, progress 0 and batch
            // 10, endValue becomes 4 and done is true. With exactly 11 users, endValue 10 is not
            // clamped, so done stays false and one more call is needed. With no users, endValue is
            // -1, the loop is skipped and done is true.
            if (endValue > users.Count - 1)
            {
                endValue = users.Count - 1;
                done = true;
            }

            for (int i = userProgress; i <= endValue; i++)
            {
                dynamic user = users[i];

                if (Convert.ToString(user.GetValue("userPrincipalName")) != null)
                {
                    string loginAs = Convert.ToString(user.GetValue("userPrincipalName"));

                    List<Object> response = new List<Object>();
                    try
                    {
                        // Three cases: no stored link starts a full window fetch, a non-null link
                        // fetches changes, and a stored null leaves the response empty.
                        if (!deltaLinks.ContainsKey(loginAs))
                        {
                            response = this.GetUserCalendar(loginAs, DateTime.Now, DateTime.Now.AddDays(_daysToSynch));
                        }
                        else if (deltaLinks[loginAs] != null)
                        {
                            response = this.GetUserCalendarDelta(loginAs, deltaLinks[loginAs]);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing user is logged and skipped so the rest of the batch still
                        // runs; that user gets no entry in the result.
                        _log.Error(loginAs + " - Error when getting calendar: " + e.ToString());
                    }

                    // Users with no events or changes are left out of the result rather than added
                    // with an empty list.
                    if (response.Count > 0)
                    {
                        calendarResult.Add(loginAs, response);
                    }
                }
            }

            return Tuple.Create(done, calendarResult);
        }

        /// <summary>
        /// Starts change tracking for one user over a window from now to now + DaysToFetch. The
        /// delta link from the response replaces any stored one, even when it is null; a skip link
        /// is followed, and its last page stores the delta link.
        /// </summary>
        private List<Object> GetUserCalendar(string userId, DateTime startDateTime, DateTime endDateTime)
        {
            // The "s" format writes each time as yyyy-MM-ddTHH:mm:ss with no offset, from the
            // local DateTime.Now values.
            string requestString = string.Format("/api/v2.0/users/{0}/calendarview?startDateTime={1:s}&endDateTime={2:s}", userId, startDateTime, endDateTime);
            _log.Debug("Full sync - Getting calendar, path: " + requestString);

            // This header asks the service to return a delta link, which later calls use for
            // change-only fetches.
            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "Prefer", "odata.track-changes" }
            };

            string responseString = GetResponse(OfficeUrl, requestString, headers, OfficeUrl);
            List<Object> eventList = JsonConvert.DeserializeObject<GetCalendarResponse>(responseString)?.Events?.ToList() ?? new List<object>();

            string deltaLink = JsonConvert.DeserializeObject<GetCalendarResponse>(responseString)?.deltaLink;
            string nextLink = JsonConvert.DeserializeObject<GetCalendarResponse>(responseString)?.SkipLink;
            if (!deltaLinks.ContainsKey(userId))
            {
                deltaLinks.Add(userId, deltaLink);
            }
            else
            {
                deltaLinks[userId] = deltaLink;
            }

            _log.Debug("Retrieved " + eventList.Count.ToString() + " events for " + userId);
            // Each later page is fetched through the delta method, which overwrites the stored
            // link again, so the last page's delta link is what remains.
            if (nextLink != null)
            {
                eventList.AddRange(GetUserCalendarDelta(userId, nextLink));
            }

            // The events of every page are counted; the skip link's pages store the last delta link.
            if (eventList.Count >= 200)
            {
                _log.Warn("Maximum amount of allowed events (200) exceeded for " + userId);
            }

            return eventList;
        }

        /// <summary>
        /// Fetches one page of changes (or of a skipped remainder), stores that page's delta link
        /// for the user and recurses through skip links. The events of all pages are returned in
        /// order, and the recursion goes one level deeper per page.
        /// </summary>
        public List<Object> GetUserCalendarDelta(string userId, string link)
        {
            // Links come back as absolute URLs; stripping the base turns them into a path, which
            // the request below joins back onto OfficeUrl.
            string requestString = link.Replace(OfficeUrl, "");
            _log.Debug("Delta sync - Getting calendar, path: " + requestString);

            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "Prefer", "odata.track-changes" }
            };

            string responseString = GetResponse(OfficeUrl, requestString, headers, OfficeUrl);
            List<Object> eventList = JsonConvert.DeserializeObject<GetCalendarResponse>(responseString)?.Events?.ToList() ?? new List<object>();

            string deltaLink = JsonConvert.DeserializeObject<GetCalendarResponse>(responseString)?.deltaLink;
            string nextLink = JsonConvert.DeserializeObject<GetCalendarResponse>(responseString)?.SkipLink;
            if (!deltaLinks.ContainsKey(userId))
            {
                deltaLinks.Add(userId, deltaLink);
            }
            else
            {
                deltaLinks[userId] = deltaLink;
            }

            _log.Debug("Retrieved " + eventList.Count.ToString() + " events for " + userId);
            // A page with no skip link ends the recursion, and its delta link stays stored for the
            // next call.
            if (nextLink != null)
            {
                eventList.AddRange(GetUserCalendarDelta(userId, nextLink));
            }

            return eventList;
        }

        /// <summary>
        /// Dropping every stored link makes each user's next GetCalendars fetch a full window fetch
        /// again, including users whose stored link was null.
        /// </summary>
        public void InitiateFullCalendarSynch()
        {
            deltaLinks = new Dictionary<string, string>();
        }

        private string GetCertAccessToken(string loginInstanceUrl)
        {
            // Authority validation is turned off, and the tenant is taken from companyDomain.
            AuthenticationContext authContext = new AuthenticationContext(WinLoginUrl + "/" + companyDomain + "/oauth2/authorize", false);
            // The certificate file is read from a "cert" folder next to the running assembly, and
            // its private key goes into the machine key store.
            X509Certificate2 cert = new X509Certificate2(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cert\\" + certName), certPassword, X509KeyStorageFlags.MachineKeySet);
            ClientAssertionCertificate certCred = new ClientAssertionCertificate(applicationID, cert);
            // Blocking on Result makes the call synchronous. A failed token request surfaces as an
            // AggregateException from this line.
            Task<AuthenticationResult> authTask = authContext.AcquireTokenAsync(loginInstanceUrl, certCred);
            accessTokenExpiry = authTask.Result.ExpiresOn;
            accessToken = authTask.Result.AccessToken;
            return accessToken;
        }

        /// <summary>
        /// The whole URL, query included, is given to the client as its base, and the request adds
        /// no resource path. A new token is fetched for every call, using the given resource (the
        /// graph URL for user calls).
        /// </summary>
        private string GetResponse(string requestString, string loginInstanceUrl)
        {
            RestClient restClient = new RestClient(requestString);
            string accessToken = this.GetCertAccessToken(loginInstanceUrl);
            RestRequest restRequest = new RestRequest();
            restRequest.AddHeader("Authorization", "Bearer " + accessToken);
            IRestResponse response = restClient.Execute(restRequest);

            this.HandleResponse(requestString, response);

            return response.Content;
        }

        /// <summary>
        /// Splits the URL into base and resource path, adds any extra headers after the bearer
        /// token, and sends a GET. Calendar calls pass the Office URL as both base and token
        /// resource.
        /// </summary>
        private string GetResponse(string baseUrl, string requestString, Dictionary<string, string> headers, string loginInstanceUrl)
        {
            string accessToken = this.GetCertAccessToken(loginInstanceUrl);
            RestClient restClient = new RestClient(baseUrl);
            RestRequest restRequest = new RestRequest(requestString);
            restRequest.AddHeader("Authorization", "Bearer " + accessToken);
            foreach (KeyValuePair<string, string> entry in headers)
            {
                restRequest.AddHeader(entry.Key, entry.Value);
            }
            IRestResponse response = restClient.ExecuteAsGet(restRequest, "GET");

            // Any non-200 status throws here before the content is read, so callers only ever
            // receive the bodies of successful responses.
            this.HandleResponse(requestString, response);

            if (response == null)
            {
                return null;
            }

            return response.Content;
        }

        private void HandleResponse(string requestString, IRestResponse response)
        {
            bool throwException = false;

            string exceptionString = "";
            // Only 200 OK passes. Every other status throws ApplicationException, including other
            // 2xx codes. The named cases differ only in the wording of their messages.
            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.OK:
                    _log.Debug(requestString + ": OK!");
                    break;
                case System.Net.HttpStatusCode.BadRequest:
                    exceptionString = "Received 400 BadRequest when calling " + requestString + " - Status: " + response.StatusDescription;
                    throwException = true;
                    break;
                case System.Net.HttpStatusCode.Unauthorized:
                    exceptionString = "Received 401 Unauthorized when calling " + requestString + " - Status: " + response.StatusDescription;
                    throwException = true;
                    break;
                case System.Net.HttpStatusCode.Forbidden:
                    exceptionString = "Received 403 Forbidden when calling " + requestString + " - Status: " + response.StatusDescription;
                    throwException = true;
                    break;
                case System.Net.HttpStatusCode.NotFound:
                    exceptionString = "Received 404 NotFound when calling " + requestString + " - Status: " + response.StatusDescription;
                    throwException = true;
                    break;
                case System.Net.HttpStatusCode.MethodNotAllowed:
                    exceptionString = "Received 405 MethodNotAllowed when calling " + requestString + " - Status: " + response.StatusDescription;
                    throwException = true;
                    break;
                case System.Net.HttpStatusCode.Conflict:
                    exceptionString = "Received 409 Conflict when calling " + requestString + " - Status: " + response.StatusDescription;
                    throwException = true;
                    break;
                case System.Net.HttpStatusCode.InternalServerError:
                    exceptionString = "Received 500 InternalServerError when calling " + requestString + " - Status: " + response.StatusDescription;
                    throwException = true;
                    break;
                case System.Net.HttpStatusCode.ServiceUnavailable:
                    exceptionString = "Received 503 ServiceUnavailable when calling " + requestString + " - Status: " + response.StatusDescription;
                    throwException = true;
                    break;
                default:
                    // Statuses without their own case, such as 429 or 204, land here and report
                    // the numeric code's enum name.
                    exceptionString = "Error when calling " + requestString + " - Code: " + response.StatusCode.ToString() + " - Status: " + response.StatusDescription;
                    throwException = true;
                    break;
            }

            if (throwException)
            {
                throw new ApplicationException(exceptionString);
            }
        }

        /// <summary>
        /// Keeps, in their original order, the users whose "mail" value is non-empty; users with a
        /// missing or empty mail are dropped.
        /// </summary>
        private List<Object> CheckIfMailEnabled(List<Object> currentUsers)
        {
            List<Object> mailEnabledUsers = new List<Object>();
            foreach (dynamic user in currentUsers)
            {
                string email = Convert.ToString(user.GetValue("mail"));

                if (!string.IsNullOrEmpty(email))
                {
                    mailEnabledUsers.Add(user);
                }
            }

            return mailEnabledUsers;
        }
    }
}
