/*
 * Tests MicrosoftGraphClient against the stub server shared by the class fixture. The stub serves
 * two items per page, so four users and three events each span two pages. The data written to the
 * stub decides what its Graph endpoints return, and the stub's request log shows how many tokens
 * the client fetched.
 */
using AzureCatalogSynchLib.APIClients;
using AzureCatalogSynchLib.HelperClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace AzureCatalogSynchLib.Tests
{
    public class MicrosoftGraphClientTests : IClassFixture<StubServer>
    {
        private readonly StubServer _stub;

        public MicrosoftGraphClientTests(StubServer stub)
        {
            _stub = stub;
        }

        /// <summary>
        /// Builds a user; with mail false the mail field is null, which is how a user without a
        /// mailbox, such as a room, is written.
        /// </summary>
        private static object User(string name, bool mail = true) =>
            new { userPrincipalName = name + "@company.example", givenName = name, mail = mail ? name + "@company.example" : null };

        private const string AzureToken = "POST /company.example/oauth2/v2.0/token";

        /// <summary>
        /// Users come back as dynamic objects, so givenName is cast to string before they are
        /// compared by name.
        /// </summary>
        private static IEnumerable<string> Names(List<dynamic> users) => users.Select(u => (string)u.givenName);

        [Fact]
        public void GetUsersAndGetCalendarsFollowEveryPageOnOneTokenAndLeaveOutUsersWithoutMailUnlessAskedFor()
        {
            var start = DateTime.UtcNow.Date.AddDays(1).ToString("s");
            object Event(string id) => new { id, start = new { dateTime = start, timeZone = "UTC" }, end = new { dateTime = start, timeZone = "UTC" } };
            _stub.WriteData(new
            {
                users = new[] { User("anna"), User("room", false), User("ola"), User("kari") },
                events = new Dictionary<string, object[]> { { "ola@company.example", new[] { Event("E1"), Event("E2"), Event("E3") } } }
            });
            var settings = _stub.Settings();
            var graph = new MicrosoftGraphClient(settings);
            var filter = Formatter.FormatContactFilter(settings.ContactFields, settings.QueryFilter);
            // Counted after the client is built, so the final check sees only the tokens fetched
            // by the three calls below.
            int tokens = _stub.Count(AzureToken);

            Assert.Equal(new[] { "anna", "room", "ola", "kari" }, Names(graph.GetUsers(new List<string>(), filter, true)));
            // Without the flag the user whose mail is null is left out, and the order holds across
            // the two pages.
            Assert.Equal(new[] { "anna", "ola", "kari" }, Names(graph.GetUsers(new List<string>(), filter, false)));

            var calendars = graph.GetCalendars(10, 0);
            Assert.True(calendars.Item1);
            // Only users with events get a key, so anna and kari are absent.
            Assert.Equal(new[] { "ola@company.example" }, calendars.Item2.Keys);
            Assert.Equal(new[] { "E1", "E2", "E3" }, calendars.Item2["ola@company.example"].Select(e => (string)e.id));
            Assert.Equal(tokens + 1, _stub.Count(AzureToken));
        }

        [Fact]
        public void RefusedAzureLoginIsHandledAndTheGraphRequestGoesWithoutAToken()
        {
            var settings = _stub.Settings();
            // An application ID other than the one the stub was started with, so the stub refuses
            // the token request.
            settings.ApplicationID = "00000000-0000-0000-0000-000000000000";

            var e = Assert.Throws<ApplicationException>(() => new MicrosoftGraphClient(settings).GetUsers(new List<string>(), "", false));

            Assert.StartsWith("Received 401 Unauthorized", e.Message);
        }
    }
}
