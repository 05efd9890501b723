using System;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class MicrosoftMarksTests
    {
        [Fact]
        public void CalendarViewAsksForThePlannersOwnMarks()
        {
            string url = MicrosoftCalendar.CalendarViewUrl("cal", new DateTime(2026, 1, 1), new DateTime(2026, 2, 1));
            Assert.Contains("singleValueExtendedProperties($filter=id%20eq%20'" + Uri.EscapeDataString("String {d31e5342-ca3f-45dd-a6e4-48f44dfffd1f} Name MinenixMarks") + "')", url);
            Assert.DoesNotContain("$expand", MicrosoftCalendar.CalendarViewUrl("cal", new DateTime(2026, 1, 1), new DateTime(2026, 2, 1), false));
        }
    }
}
