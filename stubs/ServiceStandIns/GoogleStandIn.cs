// Stand-in for Google's servers as the program's GoogleCalendar and GoogleTasks call them, for the
// Linux test run only: the sign-in page for installed apps (accounts.google.com/o/oauth2/v2/auth)
// and the token endpoint (oauth2.googleapis.com/token: authorization code with PKCE S256,
// refresh token), Google Calendar API v3 (www.googleapis.com/calendar/v3: calendarList,
// calendars/primary, events list with singleEvents and time bounds, insert, get, patch, delete)
// and Google Tasks API v1 (tasks.googleapis.com/tasks/v1: task lists; tasks list, insert, patch,
// delete). One account with its primary calendar and one task list, held in memory; every answer
// is computed from what was sent. The program reaches it through MINENIX_SERVICE_ORIGIN and never
// refers to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceStandIns
{
    public sealed class GoogleStandIn : IStandInService
    {
        /// <summary>The signed-in account; its primary calendar has this id.</summary>
        public const string Account = "planner.user@example.com";
        public const string TaskListId = "MDk4NzY1NDMyMQ";

        /// <summary>Set by a test: the next sign-in is refused (error=access_denied), as if the user said no.</summary>
        public bool DenyNextSignIn;

        private sealed class Grant { public string Challenge, Redirect, ClientId, Scope; }
        private sealed class Calendar
        {
            public string Summary, Color, AccessRole;
            public bool Primary;
            public readonly Dictionary<string, JsonObject> Events = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            public readonly Dictionary<string, JsonObject> Changed = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            public readonly HashSet<string> Deleted = new HashSet<string>(StringComparer.Ordinal);
        }

        private readonly Dictionary<string, Grant> codes = new Dictionary<string, Grant>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> accessTokens = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, Calendar> calendars = new Dictionary<string, Calendar>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<JsonObject>> taskLists = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);

        public GoogleStandIn()
        {
            calendars[Account] = new Calendar { Summary = Account, Color = "#9fe1e7", AccessRole = "owner", Primary = true };
            taskLists[TaskListId] = new List<JsonObject>();
        }

        // ---- what tests put on or read from the server directly ----

        /// <summary>Stores an event as the Calendar API would (an id in the body that exists patches it); returns its id.</summary>
        public string PutEvent(string calendarId, object body)
        {
            lock (this)
            {
                JsonObject e = ToObject(body);
                string id = (string)e["id"];
                Calendar calendar = calendars[calendarId];
                if (id != null && calendar.Events.ContainsKey(id))
                {
                    calendar.Events[id] = Patch(calendar.Events[id], e);
                    return id;
                }
                string error = Insert(calendar, e);
                if (error != null) throw new ArgumentException(error);
                return (string)e["id"];
            }
        }

        /// <summary>The stored event (a series master, not its instances), or null once deleted or unknown.</summary>
        public JsonObject Event(string calendarId, string eventId)
        {
            lock (this)
            {
                JsonObject e;
                return calendars[calendarId].Events.TryGetValue(eventId, out e) ? (JsonObject)e.DeepClone() : null;
            }
        }

        /// <summary>Every stored event of the calendar (masters and single events).</summary>
        public List<JsonObject> Events(string calendarId)
        {
            lock (this) return calendars[calendarId].Events.Values.Select(x => (JsonObject)x.DeepClone()).ToList();
        }

        public void RemoveEvent(string calendarId, string eventId)
        {
            lock (this) Delete(calendars[calendarId], eventId);
        }

        /// <summary>Stores a task (an id in the body that exists patches it); returns its id.</summary>
        public string PutTask(object body)
        {
            lock (this)
            {
                JsonObject task = ToObject(body);
                JsonObject old = FindTask(TaskListId, (string)task["id"]);
                if (old != null) return (string)PatchTask(old, task)["id"];
                InsertTask(TaskListId, task);
                return (string)task["id"];
            }
        }

        public JsonObject Task(string taskId)
        {
            lock (this)
            {
                JsonObject task = FindTask(TaskListId, taskId);
                return task == null ? null : (JsonObject)task.DeepClone();
            }
        }

        // ---- requests ----

        public bool TryHandle(StandInRequest request)
        {
            if (request.Path == "/o/oauth2/v2/auth" && request.Method == "GET") Authorize(request);
            else if (request.Path == "/token" && request.Method == "POST") Token(request);
            else if (request.Path.StartsWith("/calendar/v3/", StringComparison.Ordinal) || request.Path.StartsWith("/tasks/v1/", StringComparison.Ordinal))
            {
                string authorization = request.Header("Authorization") ?? "";
                // Only the bearer token is checked here; the scope it was granted for is never
                // compared with the API being called, while Google refuses calls outside the
                // granted scopes.
                if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || !accessTokens.Contains(authorization.Substring(7)))
                    Fail(request, 401, "Request had invalid authentication credentials.");
                else if (request.Path.StartsWith("/calendar/v3/", StringComparison.Ordinal)) CalendarApi(request, Segments(request.Path, "/calendar/v3/"));
                else TasksApi(request, Segments(request.Path, "/tasks/v1/"));
            }
            else return false;
            return true;
        }

        private void Authorize(StandInRequest request)
        {
            string redirect = request.Query("redirect_uri");
            string state = request.Query("state");
            // Any client_id and redirect_uri are accepted here, and the caller is sent back at
            // once with no sign-in or consent page, whereas Google checks both against a
            // registered client and shows its sign-in page first.
            if (redirect == null || request.Query("client_id") == null || request.Query("response_type") != "code"
                || request.Query("code_challenge_method") != "S256" || request.Query("code_challenge") == null)
            {
                request.Reply(400, "text/plain", "Error 400: invalid_request");
                return;
            }
            string back = redirect + (redirect.Contains("?") ? "&" : "?") + "state=" + Uri.EscapeDataString(state ?? "");
            if (DenyNextSignIn)
            {
                DenyNextSignIn = false;
                request.Redirect(back + "&error=access_denied");
                return;
            }
            string code = NewToken("4/");
            codes[code] = new Grant { Challenge = request.Query("code_challenge"), Redirect = redirect, ClientId = request.Query("client_id"), Scope = request.Query("scope") ?? "" };
            request.Redirect(back + "&code=" + Uri.EscapeDataString(code) + "&scope=" + Uri.EscapeDataString(codes[code].Scope));
        }

        private void Token(StandInRequest request)
        {
            Dictionary<string, string> form = request.Form();
            string value;
            string scope = null;
            string refresh = null;
            form.TryGetValue("grant_type", out value);
            if (value == "authorization_code")
            {
                string code, verifier, redirect, client;
                Grant grant;
                form.TryGetValue("code", out code);
                form.TryGetValue("code_verifier", out verifier);
                form.TryGetValue("redirect_uri", out redirect);
                form.TryGetValue("client_id", out client);
                if (code != null && codes.TryGetValue(code, out grant))
                {
                    codes.Remove(code);
                    if (verifier != null && grant.Redirect == redirect && grant.ClientId == client && Challenge(verifier) == grant.Challenge)
                    {
                        scope = grant.Scope;
                        refresh = NewToken("1//");
                        refreshTokens[refresh] = scope;
                    }
                }
            }
            else if (value == "refresh_token" && form.TryGetValue("refresh_token", out value) && refreshTokens.ContainsKey(value))
            {
                scope = refreshTokens[value];
            }
            if (scope == null)
            {
                request.Json(400, "{\"error\":\"invalid_grant\",\"error_description\":\"Token has been expired or revoked.\"}");
                return;
            }
            string access = NewToken("ya29.");
            // An access token issued here stays valid for the life of this object; expires_in is
            // reported but never enforced, unlike Google, whose access tokens stop working once
            // that time has passed.
            accessTokens.Add(access);
            JsonObject reply = new JsonObject { ["access_token"] = access, ["expires_in"] = 3599, ["scope"] = scope, ["token_type"] = "Bearer" };
            if (refresh != null) reply["refresh_token"] = refresh;
            request.Json(200, reply.ToJsonString());
        }

        private void CalendarApi(StandInRequest request, string[] s)
        {
            if (s.Length == 3 && s[0] == "users" && s[1] == "me" && s[2] == "calendarList" && request.Method == "GET")
            {
                List<JsonNode> entries = calendars.Select(x => (JsonNode)new JsonObject
                {
                    ["kind"] = "calendar#calendarListEntry", ["id"] = x.Key, ["summary"] = x.Value.Summary, ["backgroundColor"] = x.Value.Color,
                    ["accessRole"] = x.Value.AccessRole, ["primary"] = x.Value.Primary,
                    ["defaultReminders"] = new JsonArray(new JsonObject { ["method"] = "popup", ["minutes"] = 30 })
                }).ToList();
                // With no maxResults a calendarList page holds 250 entries here, while Google's
                // calendarList defaults to 100 entries; 250 is the largest page on both.
                request.Json(200, Page(entries, request, 250).ToJsonString());
                return;
            }
            Calendar calendar;
            string calendarId = s.Length >= 2 && s[0] == "calendars" ? (s[1] == "primary" ? Account : s[1]) : null;
            if (calendarId == null || !calendars.TryGetValue(calendarId, out calendar))
            {
                Fail(request, 404, "Not Found");
                return;
            }
            // The time zone reported here is the machine's local zone rather than a setting stored
            // for the calendar, which is what Google returns.
            if (s.Length == 2 && request.Method == "GET")
                request.Json(200, new JsonObject { ["kind"] = "calendar#calendar", ["id"] = calendarId, ["summary"] = calendar.Summary, ["timeZone"] = TimeZoneInfo.Local.Id }.ToJsonString());
            else if (s.Length == 3 && s[2] == "events" && request.Method == "GET") ListEvents(request, calendar);
            else if (s.Length == 3 && s[2] == "events" && request.Method == "POST")
            {
                JsonObject e = JsonNode.Parse(request.Body).AsObject();
                string id = (string)e["id"];
                string error = Insert(calendar, e);
                if (error == null) request.Json(200, e.ToJsonString());
                else if (id != null && (calendar.Events.ContainsKey(id) || calendar.Deleted.Contains(id))) Fail(request, 409, error);
                else Fail(request, 400, error);
            }
            else if (s.Length == 4 && s[2] == "events") OneEvent(request, calendar, s[3]);
            else Fail(request, 404, "Not Found");
        }

        private void OneEvent(StandInRequest request, Calendar calendar, string id)
        {
            JsonObject e;
            bool stored = calendar.Events.TryGetValue(id, out e);
            if (!stored) e = Instance(calendar, id);
            if (e == null)
            {
                Fail(request, calendar.Deleted.Contains(id) ? 410 : 404, calendar.Deleted.Contains(id) ? "Resource has been deleted" : "Not Found");
                return;
            }
            if (request.Method == "GET") request.Json(200, e.ToJsonString());
            else if (request.Method == "DELETE")
            {
                Delete(calendar, id);
                request.Reply(204, null, "");
            }
            else if (request.Method == "PATCH")
            {
                JsonObject changed = Patch(e, JsonNode.Parse(request.Body).AsObject());
                string error = Check(changed);
                if (error != null)
                {
                    Fail(request, 400, error);
                    return;
                }
                if (stored) calendar.Events[id] = changed;
                else calendar.Changed[id] = changed;
                request.Json(200, changed.ToJsonString());
            }
            else Fail(request, 404, "Not Found");
        }

        private void ListEvents(StandInRequest request, Calendar calendar)
        {
            DateTimeOffset min = DateTimeOffset.MinValue, max = DateTimeOffset.MaxValue, parsed;
            if (DateTimeOffset.TryParse(request.Query("timeMin"), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) min = parsed;
            if (DateTimeOffset.TryParse(request.Query("timeMax"), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) max = parsed;
            bool single = request.Query("singleEvents") == "true";
            List<JsonObject> found = new List<JsonObject>();
            foreach (JsonObject e in calendar.Events.Values)
            {
                if (single && RuleLine(e) != null)
                    found.AddRange(Expand(calendar, e, max).Where(x => (string)x["status"] != "cancelled"));
                else found.Add(e);
            }
            // Results are always sorted by start here, while Google returns events in an
            // unspecified order unless orderBy is sent.
            List<JsonNode> items = found.Where(x => Moment(x["end"]) > min && Moment(x["start"]) < max)
                .OrderBy(x => Moment(x["start"])).Select(x => (JsonNode)x.DeepClone()).ToList();
            // A maxResults above 250 falls back to 250 here, while Google allows up to 2500 events
            // on one page.
            request.Json(200, Page(items, request, 250).ToJsonString());
        }

        private void TasksApi(StandInRequest request, string[] s)
        {
            if (s.Length == 3 && s[0] == "users" && s[1] == "@me" && s[2] == "lists" && request.Method == "GET")
            {
                List<JsonNode> lists = taskLists.Keys.Select(x => (JsonNode)new JsonObject { ["kind"] = "tasks#taskList", ["id"] = x, ["title"] = "My Tasks" }).ToList();
                request.Json(200, Page(lists, request, 1000).ToJsonString());
                return;
            }
            if (s.Length < 3 || s[0] != "lists" || s[2] != "tasks" || !taskLists.ContainsKey(s[1]))
            {
                Fail(request, 404, "Not Found");
                return;
            }
            if (s.Length == 3 && request.Method == "GET")
            {
                List<JsonNode> tasks = taskLists[s[1]]
                    .Where(x => (request.Query("showDeleted") == "true" || x["deleted"] == null)
                                && (request.Query("showCompleted") != "false" || (string)x["status"] != "completed"))
                    .Select(x => x.DeepClone()).ToList();
                // With no maxResults a page holds 100 tasks here, while Google Tasks defaults to
                // 20; 100 is the largest page on both.
                request.Json(200, Page(tasks, request, 100).ToJsonString());
                return;
            }
            if (s.Length == 3 && request.Method == "POST")
            {
                JsonObject task = JsonNode.Parse(request.Body).AsObject();
                string error = InsertTask(s[1], task);
                if (error == null) request.Json(200, task.ToJsonString());
                else Fail(request, 400, error);
                return;
            }
            JsonObject old = s.Length == 4 ? FindTask(s[1], s[3]) : null;
            if (old == null || old["deleted"] != null) Fail(request, 404, "Not Found");
            else if (request.Method == "PATCH") request.Json(200, PatchTask(old, JsonNode.Parse(request.Body).AsObject()).ToJsonString());
            else if (request.Method == "DELETE")
            {
                old["deleted"] = true;
                request.Reply(204, null, "");
            }
            else Fail(request, 404, "Not Found");
        }

        // ---- calendar data ----

        private string Insert(Calendar calendar, JsonObject e)
        {
            string id = (string)e["id"];
            if (id != null && (id.Length < 5 || id.Any(c => !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'v'))))) return "Invalid resource id value.";
            if (id != null && (calendar.Events.ContainsKey(id) || calendar.Deleted.Contains(id))) return "The requested identifier already exists.";
            string error = Check(e);
            if (error != null) return error;
            e["id"] = id ?? Guid.NewGuid().ToString("N");
            e["kind"] = "calendar#event";
            e["status"] = "confirmed";
            if (e["eventType"] == null) e["eventType"] = "default";
            calendar.Events[(string)e["id"]] = e;
            return null;
        }

        private static string Check(JsonObject e)
        {
            if (!(e["start"] is JsonObject) || !(e["end"] is JsonObject) || Moment(e["start"]) == null || Moment(e["end"]) == null) return "Missing end time.";
            if (Moment(e["end"]) < Moment(e["start"])) return "The specified time range is empty.";
            string rule = RuleLine(e);
            if (rule != null && e["start"]["date"] == null && e["start"]["timeZone"] == null) return "Missing time zone definition for start time.";
            return rule == null || Rule(rule) != null ? null : "Invalid recurrence rule.";
        }

        private static string RuleLine(JsonObject e)
        {
            JsonArray recurrence = e["recurrence"] as JsonArray;
            return recurrence == null ? null : recurrence.Select(x => (string)x).FirstOrDefault(x => x.StartsWith("RRULE:", StringComparison.Ordinal));
        }

        private static JsonObject Patch(JsonObject e, JsonObject patch)
        {
            JsonObject changed = (JsonObject)e.DeepClone();
            foreach (KeyValuePair<string, JsonNode> field in patch)
            {
                if (field.Key == "id") continue;
                changed[field.Key] = field.Value == null ? null : field.Value.DeepClone();
            }
            if (changed["recurrence"] is JsonArray && ((JsonArray)changed["recurrence"]).Count == 0) changed.Remove("recurrence");
            return changed;
        }

        private static void Delete(Calendar calendar, string id)
        {
            if (calendar.Events.Remove(id)) calendar.Deleted.Add(id);
            else calendar.Changed[id] = new JsonObject { ["status"] = "cancelled" };
        }

        /// <summary>An instance of a series by its id (master id, "_", original start), with its own changes.</summary>
        private JsonObject Instance(Calendar calendar, string id)
        {
            int split = id.LastIndexOf('_');
            JsonObject master;
            if (split < 0 || !calendar.Events.TryGetValue(id.Substring(0, split), out master) || RuleLine(master) == null) return null;
            JsonObject e = Expand(calendar, master, DateTimeOffset.MaxValue).FirstOrDefault(x => (string)x["id"] == id);
            return e == null || (string)e["status"] == "cancelled" ? null : e;
        }

        private static readonly string[] Days = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

        private sealed class RecurrenceRule
        {
            public string Frequency;
            public int Interval = 1, Count, MonthDay, Month;
            public DateTime? UntilDay;
            public DateTimeOffset? UntilMoment;
            public List<Tuple<int, DayOfWeek>> ByDay = new List<Tuple<int, DayOfWeek>>();
        }

        /// <summary>The RRULE parts the program writes: FREQ, INTERVAL, COUNT, UNTIL, BYDAY (ordinals for months), BYMONTHDAY, BYMONTH, WKST.</summary>
        private static RecurrenceRule Rule(string line)
        {
            RecurrenceRule rule = new RecurrenceRule();
            foreach (string part in line.Substring(6).Split(';'))
            {
                string[] pair = part.Split('=');
                if (pair.Length != 2) return null;
                string value = pair[1];
                switch (pair[0])
                {
                    case "FREQ": rule.Frequency = value; break;
                    case "INTERVAL": rule.Interval = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "COUNT": rule.Count = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "BYMONTHDAY": rule.MonthDay = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "BYMONTH": rule.Month = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "WKST": break;
                    case "UNTIL":
                        DateTime until;
                        if (DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out until)) rule.UntilDay = until;
                        else if (DateTime.TryParseExact(value, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out until))
                            rule.UntilMoment = new DateTimeOffset(until, TimeSpan.Zero);
                        else return null;
                        break;
                    case "BYDAY":
                        foreach (string day in value.Split(','))
                        {
                            int index = Array.IndexOf(Days, day.Length < 2 ? "" : day.Substring(day.Length - 2));
                            if (index < 0) return null;
                            int nth = day.Length == 2 ? 0 : int.Parse(day.Substring(0, day.Length - 2), CultureInfo.InvariantCulture);
                            rule.ByDay.Add(Tuple.Create(nth, (DayOfWeek)index));
                        }
                        break;
                    // Any RRULE part not listed above makes the whole rule invalid here, so an
                    // event that uses, for example, BYSETPOS or BYHOUR is refused with 400, while
                    // Google accepts these parts.
                    default: return null;
                }
            }
            bool monthly = rule.Frequency == "MONTHLY" || rule.Frequency == "YEARLY";
            if (Array.IndexOf(new[] { "DAILY", "WEEKLY", "MONTHLY", "YEARLY" }, rule.Frequency) < 0 || rule.Interval < 1
                || rule.ByDay.Any(x => monthly ? x.Item1 == 0 || x.Item1 > 5 || x.Item1 < -1 : x.Item1 != 0)) return null;
            return rule;
        }

        /// <summary>The series' instances up to max, computed from the master's RRULE in its own time zone.</summary>
        private static List<JsonObject> Expand(Calendar calendar, JsonObject master, DateTimeOffset max)
        {
            List<JsonObject> result = new List<JsonObject>();
            RecurrenceRule rule = Rule(RuleLine(master));
            bool allDay = master["start"]["date"] != null;
            TimeZoneInfo zone = allDay ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById((string)master["start"]["timeZone"]);
            DateTime first = allDay ? DateTime.Parse((string)master["start"]["date"], CultureInfo.InvariantCulture)
                : TimeZoneInfo.ConvertTime(Moment(master["start"]).Value, zone).DateTime;
            TimeSpan length = Moment(master["end"]).Value - Moment(master["start"]).Value;
            int made = 0;
            for (int period = 0; period < 3000; period++)
            {
                foreach (DateTime start in Candidates(rule, first, period * rule.Interval).Where(x => x >= first).OrderBy(x => x))
                {
                    DateTimeOffset moment = new DateTimeOffset(start, zone.GetUtcOffset(start));
                    if ((rule.Count > 0 && made >= rule.Count) || start.Date > rule.UntilDay || moment > rule.UntilMoment || moment >= max) return result;
                    made++;
                    string stamp = allDay ? start.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : moment.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
                    JsonObject e = (JsonObject)master.DeepClone();
                    e.Remove("recurrence");
                    e["id"] = (string)master["id"] + "_" + stamp;
                    e["recurringEventId"] = (string)master["id"];
                    e["originalStartTime"] = Time(moment, allDay, zone);
                    e["start"] = Time(moment, allDay, zone);
                    e["end"] = Time(allDay ? new DateTimeOffset(start.AddDays(Math.Round(length.TotalDays)), TimeSpan.Zero) : moment + length, allDay, zone);
                    JsonObject change;
                    if (calendar.Changed.TryGetValue((string)e["id"], out change)) e = Patch(e, change);
                    result.Add(e);
                }
            }
            return result;
        }

        private static IEnumerable<DateTime> Candidates(RecurrenceRule rule, DateTime first, int step)
        {
            switch (rule.Frequency)
            {
                case "DAILY":
                    return new[] { first.AddDays(step) };
                case "WEEKLY":
                    DateTime monday = first.Date.AddDays(-(((int)first.DayOfWeek + 6) % 7) + 7 * step);
                    IEnumerable<DayOfWeek> days = rule.ByDay.Count == 0 ? new[] { first.DayOfWeek } : rule.ByDay.Select(x => x.Item2);
                    return days.Select(x => monday.AddDays(((int)x + 6) % 7) + first.TimeOfDay);
                default:
                    DateTime month = rule.Frequency == "MONTHLY"
                        ? new DateTime(first.Year, first.Month, 1).AddMonths(step)
                        : new DateTime(first.Year + step, rule.Month > 0 ? rule.Month : first.Month, 1);
                    int last = DateTime.DaysInMonth(month.Year, month.Month);
                    if (rule.ByDay.Count == 0)
                    {
                        int day = rule.MonthDay > 0 ? rule.MonthDay : first.Day;
                        return day > last ? new DateTime[0] : new[] { month.AddDays(day - 1) + first.TimeOfDay };
                    }
                    // Only the first BYDAY entry is expanded for monthly and yearly rules here, so
                    // BYDAY=1MO,3MO yields just the first Monday of each month, while an RFC 5545
                    // expansion yields both Mondays.
                    int nth = rule.ByDay[0].Item1;
                    int firstMatch = ((int)rule.ByDay[0].Item2 - (int)month.DayOfWeek + 7) % 7 + 1;
                    int date = nth > 0 ? firstMatch + 7 * (nth - 1) : firstMatch + 7 * ((last - firstMatch) / 7);
                    return date > last ? new DateTime[0] : new[] { month.AddDays(date - 1) + first.TimeOfDay };
            }
        }

        private static JsonObject Time(DateTimeOffset moment, bool allDay, TimeZoneInfo zone)
        {
            if (allDay) return new JsonObject { ["date"] = moment.DateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
            DateTimeOffset local = TimeZoneInfo.ConvertTime(moment, zone);
            return new JsonObject { ["dateTime"] = local.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture), ["timeZone"] = zone.Id };
        }

        /// <summary>An event time as an instant; a date is midnight here.</summary>
        private static DateTimeOffset? Moment(JsonNode time)
        {
            DateTimeOffset parsed;
            DateTime date;
            if (time == null) return null;
            if (time["date"] != null && DateTime.TryParseExact((string)time["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return new DateTimeOffset(date, TimeZoneInfo.Local.GetUtcOffset(date));
            if (time["dateTime"] != null && DateTimeOffset.TryParse((string)time["dateTime"], CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return parsed;
            return null;
        }

        // ---- tasks ----

        private string InsertTask(string listId, JsonObject task)
        {
            DateTimeOffset due;
            // The due value is stored here exactly as sent, time of day included, while Google
            // Tasks keeps only the date part of due and discards the time.
            if (task["due"] != null && !DateTimeOffset.TryParse((string)task["due"], CultureInfo.InvariantCulture, DateTimeStyles.None, out due)) return "Invalid value for: due";
            task["kind"] = "tasks#task";
            task["id"] = Guid.NewGuid().ToString("N").Substring(0, 22);
            if (task["status"] == null) task["status"] = "needsAction";
            PatchTask(task, new JsonObject());
            taskLists[listId].Add(task);
            return null;
        }

        private static JsonObject PatchTask(JsonObject task, JsonObject patch)
        {
            foreach (KeyValuePair<string, JsonNode> field in patch)
            {
                if (field.Key != "id") task[field.Key] = field.Value == null ? null : field.Value.DeepClone();
            }
            if ((string)task["status"] != "completed") task.Remove("completed");
            else if (task["completed"] == null) task["completed"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'.000Z'", CultureInfo.InvariantCulture);
            task["updated"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'.000Z'", CultureInfo.InvariantCulture);
            return task;
        }

        private JsonObject FindTask(string listId, string taskId)
        {
            return taskId == null ? null : taskLists[listId].FirstOrDefault(x => (string)x["id"] == taskId);
        }

        // ---- helpers ----

        private static string[] Segments(string path, string prefix)
        {
            return path.Substring(prefix.Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
        }

        /// <summary>maxResults per page; the page token is the offset of the next page.</summary>
        private static JsonObject Page(List<JsonNode> items, StandInRequest request, int cap)
        {
            int size, offset;
            if (!int.TryParse(request.Query("maxResults"), NumberStyles.None, CultureInfo.InvariantCulture, out size) || size < 1 || size > cap) size = cap;
            int.TryParse(request.Query("pageToken"), NumberStyles.None, CultureInfo.InvariantCulture, out offset);
            JsonObject page = new JsonObject { ["items"] = new JsonArray(items.Skip(offset).Take(size).ToArray()) };
            if (offset + size < items.Count) page["nextPageToken"] = (offset + size).ToString(CultureInfo.InvariantCulture);
            return page;
        }

        private static void Fail(StandInRequest request, int status, string message)
        {
            request.Json(status, new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = message } }.ToJsonString());
        }

        private static JsonObject ToObject(object body)
        {
            string text = body as string;
            return (text != null ? JsonNode.Parse(text) : JsonSerializer.SerializeToNode(body)).AsObject();
        }

        private static string Challenge(string verifier)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string NewToken(string prefix)
        {
            return prefix + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
