// Working replacement for the Evrenix contact-centre catalogue: the contact and calendar uploads
// and the appointment add, update and delete calls that EvrenixClient makes. It keeps what it is
// sent and, after each change, writes it to the output folder as contacts.csv (the uploaded rows)
// and calendars.json (one entry per contact and event). Only tokens issued by the Evrenix sign-in
// stand-in are accepted.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Stubs
{
    public class EvrenixCatalogue
    {
        private readonly string _outFolder;
        private readonly TokenIssuer _tokens;
        private readonly object _lock = new object();
        private List<string> _contacts = new List<string>();
        private readonly List<CalendarEntry> _calendars = new List<CalendarEntry>();
        private int _jobs;

        public record CalendarEntry(string Contact, string Id, string Subject, string Start, string End, string Location);

        public EvrenixCatalogue(string outFolder, TokenIssuer tokens)
        {
            _outFolder = outFolder;
            _tokens = tokens;
            Directory.CreateDirectory(_outFolder);
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/{customerKey}/catalog/contacts/upload", (HttpRequest request, bool replace) =>
                Upload(request, rows => _contacts = replace ? rows : _contacts.Concat(rows).ToList()));

            app.MapPost("/{customerKey}/catalog/calendars/upload", (HttpRequest request, bool replace) => Upload(request, rows =>
            {
                var entries = rows.Select(ParseRow).Where(cells => cells.Count >= 12)
                    .Select(c => new CalendarEntry(c[0], c[1], c[2], c[4], c[5], c[11])).ToList();
                if (replace)
                {
                    _calendars.RemoveAll(old => entries.Any(e => e.Contact == old.Contact));
                }

                _calendars.AddRange(entries);
            }));

            app.MapPost("/{customerKey}/catalog/calendars/{method:regex(^(add|update|delete)$)}", async (HttpRequest request, string method) =>
            {
                if (!_tokens.Accepts(request))
                {
                    return Results.StatusCode(401);
                }

                var body = await JsonDocument.ParseAsync(request.Body);
                var entries = body.RootElement.GetProperty("Calendars").EnumerateArray().Select(a => new CalendarEntry(
                    Text(a, "ExternalContactId"), Text(a, "ExternalCalendarId"), Text(a, "Subject"), Text(a, "From"), Text(a, "To"), Text(a, "Location"))).ToList();

                return Change(() =>
                {
                    if (method != "add")
                    {
                        _calendars.RemoveAll(old => entries.Any(e => e.Contact == old.Contact && e.Id == old.Id));
                    }

                    if (method != "delete")
                    {
                        _calendars.AddRange(entries);
                    }
                });
            });
        }

        private static string Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : null;

        private IResult Upload(HttpRequest request, Action<List<string>> apply)
        {
            if (!_tokens.Accepts(request))
            {
                return Results.StatusCode(401);
            }

            var file = request.HasFormContentType ? request.Form.Files.FirstOrDefault() : null;
            if (file == null)
            {
                return Results.Json(new { Code = 1, Message = "No file uploaded", Result = (string)null });
            }

            // The client writes the file in Windows-1252
            using var reader = new StreamReader(file.OpenReadStream(), Encoding.Latin1);
            var rows = reader.ReadToEnd().Split('\n').Select(r => r.TrimEnd('\r')).Where(r => r.Length > 0).ToList();
            return Change(() => apply(rows));
        }

        private IResult Change(Action apply)
        {
            string job;
            lock (_lock)
            {
                apply();
                WriteOutput("contacts.csv", string.Concat(_contacts.Select(c => c + Environment.NewLine)));
                WriteOutput("calendars.json", JsonSerializer.Serialize(_calendars, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                job = "job-" + ++_jobs;
            }

            return Results.Json(new { Code = 0, Message = "", Result = job });
        }

        // Written whole, so a reader never sees half a file
        private void WriteOutput(string name, string text)
        {
            var path = Path.Combine(_outFolder, name);
            File.WriteAllText(path + ".tmp", text);
            File.Move(path + ".tmp", path, true);
        }

        // One row of the calendar CSV: cells split by ';', quoted by '"' with doubled quotes inside
        private static List<string> ParseRow(string row)
        {
            var cells = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < row.Length; i++)
            {
                char c = row[i];
                if (quoted && c == '"' && i + 1 < row.Length && row[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == ';' && !quoted)
                {
                    cells.Add(cell.ToString());
                    cell.Clear();
                }
                else
                {
                    cell.Append(c);
                }
            }

            cells.Add(cell.ToString());
            return cells;
        }
    }
}
