/*
 * Runs the whole service against a fresh stub server and checks its output files and request log.
 * Settings are written to the shared settings file before ServiceLayer.Start. They are then
 * rewritten while the service runs, to show that it follows reloads, keeps its settings when the
 * file is empty, and switches to a contacts-only daily full synch. The collection shares the
 * settings file with SettingsTests, so xUnit does not run the two in parallel.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SettingsHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AzureCatalogSynchLib.Tests
{
    [Collection("Settings file")]
    public class ServiceTests : IDisposable
    {
        private const string Anna = "anna@company.example";
        /// <summary>
        /// A field initializer, so each test gets its own stub process, which Dispose kills.
        /// </summary>
        private readonly StubServer _stub = new StubServer();
        private readonly DateTime _created = DateTime.UtcNow.AddDays(-1);

        /// <summary>
        /// Events start day days from today at 09:00 UTC and last one hour. lastModifiedDateTime is
        /// modifiedAfterSeconds past the creation time, so a positive value makes an event look
        /// edited.
        /// </summary>
        private object Event(string id, string subject, int day, string sensitivity = "normal", double modifiedAfterSeconds = 0)
        {
            var start = DateTime.UtcNow.Date.AddDays(day).AddHours(9);
            return new
            {
                id,
                type = "singleInstance",
                subject,
                bodyPreview = "",
                start = new { dateTime = start.ToString("s"), timeZone = "UTC" },
                end = new { dateTime = start.AddHours(1).ToString("s"), timeZone = "UTC" },
                sensitivity,
                showAs = "busy",
                importance = "normal",
                location = new { displayName = "Room 1" },
                createdDateTime = _created,
                lastModifiedDateTime = _created.AddSeconds(modifiedAfterSeconds),
                isCancelled = false
            };
        }

        /// <summary>
        /// Only Anna has events; the room user has no mail and so must not reach the contacts file.
        /// </summary>
        private void WriteData(List<object> events) => _stub.WriteData(new
        {
            users = new[]
            {
                new { userPrincipalName = Anna, givenName = "Anna", mail = Anna },
                new { userPrincipalName = "room@company.example", givenName = "Room", mail = (string)null },
                new { userPrincipalName = "ola@company.example", givenName = "Ola", mail = "ola@company.example" }
            },
            events = new Dictionary<string, List<object>> { { Anna, events } }
        });

        /// <summary>
        /// Maps the catalogue the stub wrote from Id to Subject, treating a missing file as an
        /// empty array.
        /// </summary>
        private Dictionary<string, string> Catalogue() => JArray.Parse(_stub.Output("calendars.json") is var json && json != "" ? json : "[]")
            .ToDictionary(e => (string)e["Id"], e => (string)e["Subject"]);

        [Fact]
        public void ServiceSynchsContactsCalendarsAndDeltaThenFollowsReloadedSettings()
        {
            var events = new List<object> { Event("E1", "Customer call", 1), Event("E2", "Doctor", 2, "private"), Event("E3", "Review", 3) };
            WriteData(events);
            var settings = _stub.Settings();
            settings.SynchInterval = 2000;
            settings.UserSynchTime = DateTime.Now.AddHours(12);
            // The values order the CSV columns: givenName, then mail, then userPrincipalName.
            settings.ContactFields = new Dictionary<string, int> { { "userPrincipalName", 3 }, { "givenName", 1 }, { "mail", 2 } };
            File.WriteAllText(Settings.FilePath, JsonConvert.SerializeObject(settings));

            ServiceLayer.Start();
            try
            {
                StubServer.WaitFor(() => Catalogue().Count > 0, "the full synch");
                Assert.Equal(new[] { "\"Anna\";\"anna@company.example\";\"anna@company.example\"", "\"Ola\";\"ola@company.example\";\"ola@company.example\"" },
                    _stub.Output("contacts.csv").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                // E2 is private, so it is kept out of the catalogue.
                Assert.Equal(new Dictionary<string, string> { { "E1", "Customer call" }, { "E3", "Review" } }, Catalogue());

                // E1 is edited, E3 is removed and E4 is added, so the delta synch needs each of
                // add, update and delete.
                events[0] = Event("E1", "Customer call (moved)", 1, modifiedAfterSeconds: 6);
                events.RemoveAt(2);
                events.Add(Event("E4", "Training", 4));
                WriteData(events);

                // the stand-in logs a request after answering it, so the delete is waited for in its log too
                StubServer.WaitFor(() => !Catalogue().ContainsKey("E3") && _stub.Count("POST /12345/catalog/calendars/delete") > 0, "the delta synch");
                Assert.Equal(new Dictionary<string, string> { { "E1", "Customer call (moved)" }, { "E4", "Training" } }, Catalogue());
                foreach (var method in new[] { "add", "update", "delete" })
                {
                    Assert.Contains($"POST /12345/catalog/calendars/{method} -> 200", _stub.Requests);
                }

                // A settings file read while it is still empty leaves the settings in force
                int deltas = _stub.Count($"GET /v1.0/users/{Anna}/calendarview/delta?$deltatoken");
                File.WriteAllText(Settings.FilePath, "");
                // Waiting for two new delta requests makes sure at least one of them began after
                // the empty write.
                StubServer.WaitFor(() => _stub.Count($"GET /v1.0/users/{Anna}/calendarview/delta?$deltatoken") > deltas + 1, "a delta synch on the settings in force");

                // Reloaded settings: the daily full synch a few seconds from now, contacts only
                settings.UserSynchTime = DateTime.Now.AddSeconds(3);
                settings.DailyFullSynch = true;
                settings.SyncContactsOnly = true;
                File.WriteAllText(Settings.FilePath, JsonConvert.SerializeObject(settings));
                StubServer.WaitFor(() => _stub.Count("POST /12345/catalog/contacts/upload") >= 2, "the daily full synch");
                // One more interval lets a following synch run too. The requests since the newest
                // user listing, read newest first, must then touch no calendar.
                Thread.Sleep(settings.SynchInterval);
                var sinceDailySynch = _stub.Requests.Reverse().TakeWhile(r => !r.StartsWith("GET /v1.0/users?"));
                Assert.DoesNotContain(sinceDailySynch, r => r.Contains("calendar"));
            }
            finally
            {
                ServiceLayer.Stop();
                // Removed so the next test in the collection starts without a settings file.
                File.Delete(Settings.FilePath);
            }
        }

        public void Dispose() => _stub.Dispose();
    }
}
