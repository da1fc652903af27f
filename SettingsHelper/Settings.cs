/*
 * Holds the synch service's settings as plain properties with defaults, and reads them with
 * Json.NET from the Settings.json file beside the executable. Load gives null when the file is
 * missing, while Initial gives a fresh object that holds only the defaults. Any property that is
 * absent from the file keeps its default. FilePersistence watches the same FileName, which tells
 * listeners when Load is worth calling again.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace SettingsHelper
{
    /// <summary>
    /// Settings of the synch service, read from Settings.json beside the service
    /// </summary>
    public class Settings
    {
        public const string FileName = "Settings.json";

        // Evrenix
        public string TokenEndpoint { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
        public string UserId { get; set; } = "";
        public string EvrenixCustomerKey { get; set; } = "";
        public string EvrenixUri { get; set; } = "";

        // Azure
        public string WinGraphUrl { get; set; } = "https://graph.microsoft.com";
        public string WinLoginUrl { get; set; } = "https://login.microsoftonline.com";
        public string GraphVersion { get; set; } = "v1.0";
        public string CompanyDomain { get; set; } = "";
        public string ApplicationID { get; set; } = "";
        public string CertName { get; set; } = "";
        public string CertPassword { get; set; } = "";
        public string QueryFilter { get; set; } = "";
        public bool ConsistencyLevelHeader { get; set; }

        // Synch
        public int SynchInterval { get; set; } = 60000;     // milliseconds
        public int BatchSize { get; set; } = 100;
        public int DaysToFetch { get; set; } = 28;
        /// <summary>
        /// The default, DateTime.MinValue plus two hours, stands for 02:00.
        /// </summary>
        public DateTime UserSynchTime { get; set; } = DateTime.MinValue.AddHours(2);    // only the time of day counts
        public bool DailyFullSynch { get; set; }
        public bool SyncContactsOnly { get; set; }
        public bool SyncUsersWithNoMailbox { get; set; }
        public bool SynchPrivate { get; set; }
        public bool SynchTentative { get; set; }

        /// <summary>
        /// Maps a Graph user property to its 1-based column in the contact CSV. As FormatterTests
        /// shows, a key written in double quotes is output as that constant. A column number that
        /// no key names comes out as an empty cell.
        /// </summary>
        public Dictionary<string, int> ContactFields { get; set; } = new Dictionary<string, int>
        {
            { "userPrincipalName", 1 },
            { "givenName", 2 },
            { "surname", 3 },
            { "mail", 4 },
            { "mobilePhone", 5 },
            { "businessPhones", 6 },
            { "jobTitle", 7 },
            { "department", 8 }
        };

        /// <summary>
        /// Maps an event field to the value written in its place in every calendar row. For
        /// example, { "subject", "Busy" } replaces each subject with Busy. The default is empty.
        /// </summary>
        public Dictionary<string, string> ReplacementFields { get; set; } = new Dictionary<string, string>();

        // Proxy
        public bool ProxyEnabled { get; set; }
        public string ProxyUrl { get; set; } = "";
        public int ProxyPort { get; set; }
        public string ProxyUsername { get; set; } = "";
        public string ProxyPassword { get; set; } = "";
        public bool ProxyBypassOnLocal { get; set; }

        /// <summary>
        /// The default settings, used when no settings file exists
        /// </summary>
        public static Settings Initial => new Settings();

        /// <summary>
        /// Built from the application's base folder rather than the working directory, which for a
        /// Windows service is normally the system folder.
        /// </summary>
        public static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);

        /// <summary>
        /// Loads the settings file; null when there is none
        /// </summary>
        public static Settings Load()
        {
            // Checked first because ReadAllText throws on a missing file. A file that is empty or
            // holds JSON null also makes DeserializeObject give null, and malformed JSON throws.
            if (!File.Exists(FilePath))
            {
                return null;
            }

            // Replace, so the dictionaries in the file are not merged into the defaults
            return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(FilePath),
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }

        public Dictionary<string, string> GetReplacementFields()
        {
            // With Replace handling, a file that sets ReplacementFields to null overwrites the
            // default empty dictionary, so this guard hands callers an empty one instead.
            return ReplacementFields ?? new Dictionary<string, string>();
        }
    }
}
