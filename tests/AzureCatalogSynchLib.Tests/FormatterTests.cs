/*
 * Checks Formatter's CSV, split and filter output using hand-built Graph JSON parsed into
 * GetCalendarResponse and GetUserResponse. Event builds one event with fixed times on 2026-01-05
 * and settable fields, Calendar puts the events under a single user, and Rows splits the CSV into
 * lines. The field map for FormatCalendarsAsDictionary is read by reflection from a private static
 * field of ServiceLayer, so these tests use the same map the service uses.
 */
using AzureCatalogSynchLib.APIClients;
using AzureCatalogSynchLib.HelperClasses;
using AzureCatalogSynchLib.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace AzureCatalogSynchLib.Tests
{
    public class FormatterTests
    {
        private const string User = "anna@company.example";

        // The event field map that ServiceLayer hands to the formatter
        private static readonly Dictionary<string, int> ServiceFields = (Dictionary<string, int>)typeof(ServiceLayer)
            .GetField("cf", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Puts id, subject, start and end in columns 1 to 4. Each row also begins with the user,
        /// so every expected row has five cells.
        /// </summary>
        private static readonly Dictionary<string, int> RowFields = new Dictionary<string, int>
        {
            { "id", 1 }, { "subject", 2 }, { "start", 3 }, { "end", 4 }
        };

        // Events parsed as MicrosoftGraphClient parses a calendar response
        private static Dictionary<string, List<dynamic>> Calendar(params string[] events)
        {
            // Wraps the events in a "value" array, as in a Graph page.
            var response = JsonConvert.DeserializeObject<GetCalendarResponse>("{\"value\":[" + string.Join(",", events) + "]}");
            return new Dictionary<string, List<dynamic>> { { User, response.Events } };
        }

        private static string Event(string id, string type = "singleInstance", string sensitivity = "normal", string showAs = "busy",
            string created = "2026-01-05T08:00:00Z", string modified = "2026-01-05T08:00:00Z", bool cancelled = false, string extra = "")
        {
            // Every event runs from 09:00 to 10:00 UTC. Created and modified times are equal
            // unless a test sets them, and that gap decides between add and update in the delta
            // test.
            return "{\"id\":\"" + id + "\",\"type\":\"" + type + "\",\"subject\":\"Subject " + id + "\",\"bodyPreview\":\"\"," +
                "\"start\":{\"dateTime\":\"2026-01-05T09:00:00.0000000\",\"timeZone\":\"UTC\"}," +
                "\"end\":{\"dateTime\":\"2026-01-05T10:00:00.0000000\",\"timeZone\":\"UTC\"}," +
                "\"sensitivity\":\"" + sensitivity + "\",\"showAs\":\"" + showAs + "\",\"importance\":\"normal\"," +
                "\"location\":{\"displayName\":\"Room\"},\"createdDateTime\":\"" + created + "\",\"lastModifiedDateTime\":\"" + modified + "\"," +
                "\"isCancelled\":" + cancelled.ToString().ToLower() + extra + "}";
        }

        private static string[] Rows(string csv)
        {
            // RemoveEmptyEntries drops the empty string left after the final newline.
            return csv.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void UserCsvHasAQuotedColumnPerContactFieldIndex()
        {
            var users = JsonConvert.DeserializeObject<GetUserResponse>(
                "{\"value\":[{\"userPrincipalName\":\"" + User + "\",\"businessPhones\":[\"+47 111\",\"+47 222\"],\"jobTitle\":\"Sales; Nordic\"}]}").Users;
            var fields = new Dictionary<string, int> { { "userPrincipalName", 1 }, { "\"Azure AD\"", 2 }, { "businessPhones", 4 }, { "jobTitle", 5 } };

            // Column 3 has no field, so its cell is empty. The quoted key "Azure AD" is written as
            // that constant. Only the first of the two business phones is kept. The ';' inside the
            // job title stays inside its quotes.
            Assert.Equal(new[] { "\"" + User + "\";\"Azure AD\";\"\";\"+47 111\";\"Sales; Nordic\"" }, Rows(Formatter.FormatUsersAsCSV(users, fields, ";", "\"")));
        }

        [Fact]
        public void OccurrenceIsWrittenWithItsSeriesMastersFieldsAndItsOwnTimesAndId()
        {
            // The occurrence carries only an id, type, master id and times, so its subject can
            // only come from series master M.
            var occurrence = "{\"id\":\"O1\",\"type\":\"occurrence\",\"seriesMasterId\":\"M\"," +
                "\"start\":{\"dateTime\":\"2026-01-06T09:00:00.0000000\",\"timeZone\":\"UTC\"}," +
                "\"end\":{\"dateTime\":\"2026-01-06T09:15:00.0000000\",\"timeZone\":\"UTC\"}}";

            var csv = Formatter.FormatCalendars(Calendar(Event("M", "seriesMaster"), occurrence), RowFields, new Dictionary<string, string>(), ";", "\"", false, false);

            // The master itself gives no row. Times are written with a +00:00 offset.
            Assert.Equal(new[] { "\"" + User + "\";\"O1\";\"Subject M\";\"2026-01-06T09:00:00+00:00\";\"2026-01-06T09:15:00+00:00\"" }, Rows(csv));
        }

        [Fact]
        public void OccurrenceWithoutItsSeriesMasterIsWrittenAsItIs()
        {
            var calendar = Calendar(Event("O1", "occurrence", extra: ",\"seriesMasterId\":\"M\""), Event("N"),
                Event("O2", "occurrence", extra: ",\"seriesMasterId\":\"M\""));

            var csv = Formatter.FormatCalendars(calendar, RowFields, new Dictionary<string, string>(), ";", "\"", false, false);
            var split = Formatter.FormatCalendarsAsDictionary(calendar, ServiceFields, new Dictionary<string, string>(), "", false, false);

            // With no series master present, the occurrences are kept as plain events in their
            // input order in both the CSV and the split.
            Assert.Equal(new[] { "O1", "N", "O2" }, Rows(csv).Select(r => r.Split(';')[1].Trim('"')));
            Assert.Equal(new[] { "O1", "N", "O2" }, split[CDState.Add].Select(a => a.ExternalCalendarId));
        }

        [Fact]
        public void PrivateAndTentativeEventsAreOnlyWrittenWhenAskedFor()
        {
            var calendar = Calendar(Event("N"), Event("P", sensitivity: "private"), Event("T", showAs: "tentative"));
            var noReplacements = new Dictionary<string, string>();

            // With the last two arguments false, only the normal busy event N is written.
            var rows = Rows(Formatter.FormatCalendars(calendar, RowFields, noReplacements, ";", "\"", false, false));
            Assert.Single(rows);
            Assert.StartsWith("\"" + User + "\";\"N\";", rows[0]);

            // With both set to true, the private event and the tentative event are written as
            // well.
            Assert.Equal(3, Rows(Formatter.FormatCalendars(calendar, RowFields, noReplacements, ";", "\"", true, true)).Length);
        }

        [Fact]
        public void ReplacementFieldTakesThePlaceOfTheEventsValue()
        {
            var replacements = new Dictionary<string, string> { { "subject", "Busy" } };

            var csv = Formatter.FormatCalendars(Calendar(Event("N")), RowFields, replacements, ";", "\"", false, false);

            // "Busy" stands where "Subject N" would otherwise be.
            Assert.Contains(";\"N\";\"Busy\";", csv);
        }

        [Fact]
        public void DeltaEventsAreSplitIntoAddUpdateAndDelete()
        {
            var calendar = Calendar(
                "{\"id\":\"CalendarView('R')\",\"@removed\":{\"reason\":\"deleted\"}}",
                Event("C", cancelled: true),
                Event("U", modified: "2026-01-05T08:00:06Z"),
                Event("A", modified: "2026-01-05T08:00:05Z"));

            // A, modified five seconds after creation, counts as an add, while U, modified six
            // seconds after, counts as an update. The cut between the two therefore lies between
            // those gaps.
            var split = Formatter.FormatCalendarsAsDictionary(calendar, ServiceFields, new Dictionary<string, string>(), "", false, false);

            Assert.Equal(new[] { "A" }, split[CDState.Add].Select(a => a.ExternalCalendarId));
            Assert.Equal(new[] { "U" }, split[CDState.Update].Select(a => a.ExternalCalendarId));
            // The removed entry R loses its CalendarView('...') wrapper. The cancelled event C is
            // treated as a delete, and both come after the other events in input order.
            Assert.Equal(new[] { "R", "C" }, split[CDState.Delete].Select(a => a.ExternalCalendarId));
            // Every entry, including the removed one, takes the user's key as its contact id.
            Assert.All(split.Values.SelectMany(a => a), a => Assert.Equal(User, a.ExternalContactId));
        }

        [Fact]
        public void ContactFilterSelectsTheFieldsButNotConstantsAndAddsFilterKeywordOnlyWhenMissing()
        {
            var fields = new Dictionary<string, int> { { "userPrincipalName", 1 }, { "mail", 2 }, { "\"Azure AD\"", 3 } };

            // $select lists the field keys in column order but leaves out the quoted constant, and
            // it keeps the space before '='. "$filter=" is prefixed only when the filter lacks it,
            // so the second call does not double it.
            Assert.Equal("?$select =userPrincipalName,mail&$filter=department eq 'Sales'", Formatter.FormatContactFilter(fields, "department eq 'Sales'"));
            Assert.Equal("?$select =userPrincipalName,mail&$filter=accountEnabled eq true", Formatter.FormatContactFilter(fields, "$filter=accountEnabled eq true"));
        }
    }
}
