/*
 * Checks MinenixLunarDate conversions between solar dates and the lunar calendar. TryRead maps a
 * solar date to lunar year, month, day and leap flag. TryToSolar maps a lunar date to its solar
 * day and clamps a missing 30th. TryExact refuses dates that do not exist, including a leap month
 * in a year that has none.
 */
using System;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class LunarDateTests
    {
        [Fact]
        public void ReadsAndConvertsLunarNewYear()
        {
            int year, month, day;
            bool leap;
            Assert.True(MinenixLunarDate.TryRead(new DateTime(2024, 2, 10), out year, out month, out day, out leap));
            Assert.Equal(new[] { 2024, 1, 1 }, new[] { year, month, day });
            Assert.False(leap);
            DateTime solar;
            Assert.True(MinenixLunarDate.TryToSolar(2025, 8, 15, out solar));
            Assert.Equal(new DateTime(2025, 10, 6), solar);
        }

        [Fact]
        public void LeapMonthsAreExactOnlyInTheirYear()
        {
            DateTime solar;
            Assert.True(MinenixLunarDate.TryExact(2023, 2, 1, true, out solar));
            Assert.Equal(new DateTime(2023, 3, 22), solar);
            int month, day;
            bool leap;
            // This shorter TryRead overload gives month, day and leap without the year; reading
            // the converted day back returns leap month 2.
            Assert.True(MinenixLunarDate.TryRead(solar, out month, out day, out leap));
            Assert.True(leap);
            Assert.Equal(2, month);
            Assert.False(MinenixLunarDate.TryExact(2024, 2, 1, true, out solar));
        }

        [Fact]
        public void ThirtiethIsClampedForOccurrencesButNotExact()
        {
            DateTime solar;
            // Lunar 2024-01 has 29 days.
            Assert.False(MinenixLunarDate.TryExact(2024, 1, 30, false, out solar));
            // The missing 30th clamps to the 29th, which is 2024-03-09; a year of 2051 is refused
            // by TryToSolar with false.
            Assert.True(MinenixLunarDate.TryToSolar(2024, 1, 30, out solar));
            Assert.Equal(new DateTime(2024, 3, 9), solar);
            Assert.False(MinenixLunarDate.TryToSolar(2051, 1, 1, out solar));
        }
    }
}
