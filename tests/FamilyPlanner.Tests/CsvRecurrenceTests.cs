/*
 * Checks that CalendarCsvFormat.RecurrenceText and ApplyRecurrence undo each other. A rule written
 * as CSV text must read back with the same frequency, count and end date. An item that does not
 * repeat writes empty text, and empty text leaves the frequency null.
 */
using System;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class CsvRecurrenceTests
    {
        [Theory]
        [InlineData("weekly", 5, null)]
        [InlineData("monthly", 0, "2027-03-31")]
        [InlineData("yearly", 0, null)]
        public void RecurrenceTextReadsBackAsTheSameRule(string frequency, int count, string until)
        {
            DateTime start = new DateTime(2026, 12, 14);
            PlannerItem item = new PlannerItem { Start = start, RecurrenceFrequency = frequency, RecurrenceCount = count };
            // Parsing with the invariant culture keeps the end date, such as 2027-03-31 in the
            // monthly case, from depending on the machine's culture.
            if (until != null) item.RecurrenceUntil = DateTime.Parse(until, System.Globalization.CultureInfo.InvariantCulture);

            // The reading item gets the same start as the written one, so only the text carries
            // the rule.
            PlannerItem back = new PlannerItem { Start = start };
            CalendarCsvFormat.ApplyRecurrence(CalendarCsvFormat.RecurrenceText(item), back);

            Assert.Equal(frequency, back.RecurrenceFrequency);
            Assert.Equal(count, back.RecurrenceCount);
            Assert.Equal(item.RecurrenceUntil, back.RecurrenceUntil);
        }

        [Fact]
        public void SingleItemHasNoRecurrenceText()
        {
            PlannerItem item = new PlannerItem { Start = new DateTime(2026, 12, 14) };
            Assert.Equal("", CalendarCsvFormat.RecurrenceText(item));
            // Applying empty text must leave the item without a frequency.
            CalendarCsvFormat.ApplyRecurrence("", item);
            Assert.Null(item.RecurrenceFrequency);
        }
    }
}
