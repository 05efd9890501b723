/*
 * Checks two time parsers. MinenixTimeRange.Parse turns typed text into minutes since midnight.
 * MinenixTimeInput.TryParse reads digit forms into a TimeSpan and refuses anything out of range or
 * malformed.
 */
using System;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class TimeInputTests
    {
        [Theory]
        [InlineData("오후 3시 30분", 15 * 60 + 30)]
        [InlineData("밤 12시", 0)]
        [InlineData("12 pm", 12 * 60)]
        public void TypedTimeReachesMinutes(string text, int minutes)
        {
            Assert.Equal(minutes, MinenixTimeRange.Parse(text));
        }

        [Theory]
        [InlineData("9", 9, 0)]
        [InlineData("930", 9, 30)]
        [InlineData("0930", 9, 30)]
        [InlineData("9:30", 9, 30)]
        [InlineData("15:00", 15, 0)]
        [InlineData("3:5", 3, 5)]
        [InlineData("0", 0, 0)]
        public void ReadsTheTimesPeopleType(string text, int hours, int minutes)
        {
            TimeSpan value;
            Assert.True(MinenixTimeInput.TryParse(text, out value));
            Assert.Equal(new TimeSpan(hours, minutes, 0), value);
        }

        [Theory]
        [InlineData("24")]
        [InlineData("9:60")]
        [InlineData("960")]
        [InlineData("12345")]
        [InlineData("9:")]
        [InlineData("nine")]
        [InlineData("")]
        public void RefusesNonsense(string text)
        {
            TimeSpan value;
            Assert.False(MinenixTimeInput.TryParse(text, out value));
        }
    }
}
