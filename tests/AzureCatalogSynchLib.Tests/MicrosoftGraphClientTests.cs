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

        private static object User(string name, bool mail = true) =>
            new { userPrincipalName = name + "@company.example", givenName = name, mail = mail ? name + "@company.example" : null };

        private static IEnumerable<string> Names(List<dynamic> users) => users.Select(u => (string)u.givenName);

        [Fact]
        public void GetUsersFollowsEveryPageAndLeavesOutUsersWithoutMailUnlessAskedFor()
        {
            var start = DateTime.UtcNow.Date.AddDays(1).ToString("s");
            _stub.WriteData(new
            {
                users = new[] { User("anna"), User("room", false), User("ola"), User("kari") },
                events = new Dictionary<string, object[]>
                {
                    { "ola@company.example", new[] { new { id = "E1", start = new { dateTime = start, timeZone = "UTC" }, end = new { dateTime = start, timeZone = "UTC" } } } }
                }
            });
            var settings = _stub.Settings();
            var graph = new MicrosoftGraphClient(settings);
            var filter = Formatter.FormatContactFilter(settings.ContactFields, settings.QueryFilter);

            Assert.Equal(new[] { "anna", "room", "ola", "kari" }, Names(graph.GetUsers(new List<string>(), filter, true)));
            Assert.Equal(new[] { "anna", "ola", "kari" }, Names(graph.GetUsers(new List<string>(), filter, false)));

            var calendars = graph.GetCalendars(10, 0);
            Assert.True(calendars.Item1);
            Assert.Equal(new[] { "ola@company.example" }, calendars.Item2.Keys);
        }
    }
}
