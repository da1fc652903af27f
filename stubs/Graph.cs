// Working replacement for Microsoft Graph: the users and calendar-view delta queries that
// MicrosoftGraphClient makes, over a JSON data file that is read again on every request:
// { "users": [ {graph user}, ... ], "events": { "userPrincipalName": [ {graph event}, ... ] } }.
// An event's start or end dateTime may be written as "+N" days from today, e.g. "+1T09:00:00".
// Users and events come in pages of the page size given at start, each with an absolute
// "@odata.nextLink" until the last; the last calendar page carries the "@odata.deltaLink".
// Only tokens issued by the Azure login stand-in are accepted.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs
{
    public class Graph
    {
        private readonly string _dataFile;
        private readonly int _pageSize;
        private readonly TokenIssuer _tokens;

        // delta token -> what the link's user, window and last answer were (event id -> lastModifiedDateTime)
        private readonly ConcurrentDictionary<string, DeltaState> _deltas = new ConcurrentDictionary<string, DeltaState>();

        private record DeltaState(string User, DateTime Start, DateTime End, Dictionary<string, string> Seen);

        // skip token -> the events still to send in a round and the delta link that ends it
        private readonly ConcurrentDictionary<string, (List<JsonNode> Events, string DeltaLink)> _pages = new ConcurrentDictionary<string, (List<JsonNode>, string)>();

        public Graph(string dataFile, int pageSize, TokenIssuer tokens)
        {
            _dataFile = dataFile;
            _pageSize = pageSize;
            _tokens = tokens;
        }

        public void Map(WebApplication app)
        {
            // The stub ignores $top and the other user query options apart from $filter, $select
            // and $skiptoken, and pages only by its fixed page size, whereas Microsoft Graph
            // honours $top.
            app.MapGet("/v1.0/users", (HttpRequest request) => _tokens.Accepts(request) ? GetUsers(request) : Results.StatusCode(401));
            app.MapGet("/v1.0/users/{user}/calendarview/delta", (HttpRequest request, string user) =>
                _tokens.Accepts(request) ? GetCalendarDelta(request, user) : Results.StatusCode(401));
        }

        private JsonNode Data => JsonNode.Parse(File.ReadAllText(_dataFile));

        // The client writes "$select =", so the query keys are trimmed
        private static Dictionary<string, string> Query(HttpRequest request) =>
            request.Query.ToDictionary(q => q.Key.Trim(), q => q.Value.ToString());

        private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.Path}";

        private IResult GetUsers(HttpRequest request)
        {
            var query = Query(request);
            IEnumerable<JsonObject> users = Data["users"].AsArray().Select(u => u.AsObject());

            if (query.TryGetValue("$filter", out var filter))
            {
                // The stub accepts only a single "property eq value" clause and answers 400 to
                // anything else, whereas Microsoft Graph also takes and, or, startswith and other
                // operators.
                var match = Regex.Match(filter, @"^\s*(\w+)\s+eq\s+'?([^']*)'?\s*$");
                if (!match.Success)
                {
                    return Results.Json(new { error = new { code = "Request_UnsupportedQuery", message = "Unsupported filter: " + filter } }, statusCode: 400);
                }

                users = users.Where(u => string.Equals(u[match.Groups[1].Value]?.ToString(), match.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
            }

            if (query.TryGetValue("$select", out var select))
            {
                var fields = select.Split(',').Select(f => f.Trim()).ToList();
                users = users.Select(u => new JsonObject(u.Where(p => fields.Contains(p.Key)).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone()))));
            }

            // The stub's skip token is the plain row offset, parsed as an int, whereas Microsoft
            // Graph's skip token is an opaque string.
            int skip = query.TryGetValue("$skiptoken", out var token) ? int.Parse(token) : 0;
            var all = users.ToList();
            var page = new JsonObject
            {
                ["@odata.context"] = BaseUrl(request),
                ["value"] = new JsonArray(all.Skip(skip).Take(_pageSize).Select(u => (JsonNode)u.DeepClone()).ToArray())
            };

            if (skip + _pageSize < all.Count)
            {
                var rest = string.Join("&", request.Query.Where(q => q.Key != "$skiptoken").Select(q => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(q.Value)));
                page["@odata.nextLink"] = $"{BaseUrl(request)}?{rest}&$skiptoken={skip + _pageSize}";
            }

            return Results.Text(page.ToJsonString(), "application/json");
        }

        private IResult GetCalendarDelta(HttpRequest request, string user)
        {
            var query = Query(request);
            DeltaState state;

            if (query.TryGetValue("$skiptoken", out var skip))
            {
                return _pages.TryRemove(skip, out var rest) ? CalendarPage(request, rest.Events, rest.DeltaLink)
                    : Results.Json(new { error = new { code = "SyncStateNotFound", message = "Unknown skip token" } }, statusCode: 410);
            }

            if (query.TryGetValue("$deltatoken", out var token))
            {
                if (!_deltas.TryGetValue(token, out state))
                {
                    return Results.Json(new { error = new { code = "SyncStateNotFound", message = "Unknown delta token" } }, statusCode: 410);
                }
            }
            else if (query.TryGetValue("startDateTime", out var start) && query.TryGetValue("endDateTime", out var end))
            {
                // The client sends local times without an offset
                var style = DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal;
                state = new DeltaState(user, DateTime.Parse(start, CultureInfo.InvariantCulture, style),
                    DateTime.Parse(end, CultureInfo.InvariantCulture, style), new Dictionary<string, string>());
            }
            else
            {
                return Results.Json(new { error = new { code = "ErrorInvalidParameter", message = "startDateTime and endDateTime are required" } }, statusCode: 400);
            }

            var events = EventsInWindow(state);
            var seen = events.ToDictionary(e => e["id"].ToString(), e => e["lastModifiedDateTime"]?.ToString());
            var changes = new JsonArray();
            foreach (var evt in events.Where(e => !state.Seen.TryGetValue(e["id"].ToString(), out var modified) || modified != e["lastModifiedDateTime"]?.ToString()))
            {
                changes.Add(evt);
            }

            foreach (var gone in state.Seen.Keys.Where(id => !seen.ContainsKey(id)))
            {
                changes.Add(new JsonObject { ["id"] = gone, ["@removed"] = new JsonObject { ["reason"] = "deleted" } });
            }

            var newToken = Guid.NewGuid().ToString("N");
            _deltas[newToken] = state with { Seen = seen };
            return CalendarPage(request, changes.ToList(), $"{BaseUrl(request)}?$deltatoken={newToken}");
        }

        private IResult CalendarPage(HttpRequest request, List<JsonNode> events, string deltaLink)
        {
            var page = new JsonObject
            {
                ["@odata.context"] = BaseUrl(request),
                ["value"] = new JsonArray(events.Take(_pageSize).Select(e => e.DeepClone()).ToArray())
            };

            // The page size is fixed at start. Microsoft Graph sizes calendar delta pages by the
            // odata.maxpagesize preference, which the stub ignores.
            if (events.Count > _pageSize)
            {
                var skip = Guid.NewGuid().ToString("N");
                _pages[skip] = (events.Skip(_pageSize).ToList(), deltaLink);
                page["@odata.nextLink"] = $"{BaseUrl(request)}?$skiptoken={skip}";
            }
            else
            {
                page["@odata.deltaLink"] = deltaLink;
            }

            return Results.Text(page.ToJsonString(), "application/json");
        }

        // The user's events that overlap the window; a series master comes with its occurrences
        private List<JsonObject> EventsInWindow(DeltaState state)
        {
            var calendars = Data["events"]?.AsObject();
            var calendar = calendars?.FirstOrDefault(c => string.Equals(c.Key, state.User, StringComparison.OrdinalIgnoreCase)).Value;
            var events = calendar?.AsArray().Select(e => e.DeepClone().AsObject()).ToList() ?? new List<JsonObject>();

            foreach (var evt in events)
            {
                foreach (var side in new[] { "start", "end" })
                {
                    var time = evt[side]?["dateTime"]?.ToString();
                    if (time != null && time.StartsWith("+"))
                    {
                        int t = time.IndexOf('T');
                        evt[side]["dateTime"] = DateTime.UtcNow.Date.AddDays(int.Parse(time.Substring(1, t - 1)))
                            .Add(TimeSpan.Parse(time.Substring(t + 1))).ToString("yyyy-MM-ddTHH:mm:ss.fffffff");
                    }
                }
            }

            bool Overlaps(JsonObject evt) =>
                Time(evt, "start") < state.End && Time(evt, "end") > state.Start;

            var inWindow = events.Where(Overlaps).ToList();
            return events.Where(e => inWindow.Contains(e)
                || (e["type"]?.ToString() == "seriesMaster" && inWindow.Any(o => o["seriesMasterId"]?.ToString() == e["id"].ToString()))).ToList();
        }

        // Event times are read as UTC, as the data file writes them
        private static DateTime Time(JsonObject evt, string side) =>
            DateTime.Parse(evt[side]["dateTime"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }
}
