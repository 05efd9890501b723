/*
 * Fetches a subscription twice from a local HttpListener serving a small iCalendar feed. It checks
 * recurrence expansion with an exclusion and a moved occurrence, and the ETag conditional request.
 * It also checks that an unchanged 304 answer still yields the same items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class SubscriptionTests
    {
        [Fact]
        public async Task FeedIsFetchedExpandedAndThenServedFromCacheWhenUnchanged()
        {
            // Finds next Monday: (DayOfWeek + 6) % 7 counts days since Monday, so the step is
            // always 1 to 7 days. On a Wednesday (3), (3+6)%7 = 2, so it adds 5 days.
            DateTime monday = DateTime.Today.AddDays(7 - ((int)DateTime.Today.DayOfWeek + 6) % 7);
            Func<int, string> at = days => monday.AddDays(days).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // A weekly series of four falls on days 0, 7, 14 and 21. EXDATE removes day 7, and the
            // RECURRENCE-ID override moves day 14 to day 15 at 11:00, leaving three items.
            string feed = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\n"
                + "BEGIN:VEVENT\r\nUID:class\r\nSUMMARY:Class\r\nDTSTART;TZID=Asia/Seoul:" + at(0) + "T090000\r\nDTEND;TZID=Asia/Seoul:" + at(0) + "T100000\r\n"
                + "RRULE:FREQ=WEEKLY;COUNT=4\r\nEXDATE;TZID=Asia/Seoul:" + at(7) + "T090000\r\nEND:VEVENT\r\n"
                + "BEGIN:VEVENT\r\nUID:class\r\nSUMMARY:Class (moved)\r\nRECURRENCE-ID;TZID=Asia/Seoul:" + at(14) + "T090000\r\n"
                + "DTSTART;TZID=Asia/Seoul:" + at(15) + "T110000\r\nDTEND;TZID=Asia/Seoul:" + at(15) + "T120000\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
            int port = OAuthLoopback.FreePort();
            List<string> seen = new List<string>();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                Task serving = Task.Run(async () =>
                {
                    // Serves exactly two requests. One without If-None-Match gets the body and
                    // ETag "v1"; one carrying "v1" gets 304 with no body.
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext context = await listener.GetContextAsync();
                        string condition = context.Request.Headers["If-None-Match"];
                        seen.Add(condition ?? "");
                        if (condition == "\"v1\"") context.Response.StatusCode = 304;
                        else
                        {
                            byte[] body = Encoding.UTF8.GetBytes(feed);
                            context.Response.Headers["ETag"] = "\"v1\"";
                            context.Response.ContentType = "text/calendar";
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        context.Response.Close();
                    }
                });
                // Slot becomes each item's Category.
                CalendarSubscription subscription = new CalendarSubscription { Id = Guid.NewGuid().ToString("N"), Name = "School", Url = "http://127.0.0.1:" + port + "/school.ics", Slot = "user2" };

                List<PlannerItem> first = await CalendarSubscriptionService.FetchAsync(subscription);
                List<PlannerItem> second = await CalendarSubscriptionService.FetchAsync(subscription);
                await serving;

                string[] expected = { at(0) + " 09:00 Class", at(15) + " 11:00 Class (moved)", at(21) + " 09:00 Class" };
                Func<List<PlannerItem>, string[]> shown = list => list.Select(x => x.Start.ToString("yyyyMMdd HH:mm", CultureInfo.InvariantCulture) + " " + x.Title).OrderBy(x => x).ToArray();
                Assert.Equal(expected, shown(first));
                // Subscription items are read-only, use the slot as category, and get ids prefixed
                // with "sub:", the subscription id and a colon.
                Assert.All(first, x => Assert.True(x.GoogleReadOnly && x.Category == "user2" && x.Id.StartsWith("sub:" + subscription.Id + ":", StringComparison.Ordinal)));
                Assert.Equal(new[] { "", "\"v1\"" }, seen.ToArray());
                // The second fetch got only a 304, yet returns the same three items, so the
                // service reuses its earlier result.
                Assert.Equal(expected, shown(second));
                Assert.Null(subscription.LastError);
                Assert.Equal(3, subscription.LastCount);
            }
        }
    }
}
