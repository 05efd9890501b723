/*
 * Tests NaturalEntry.Parse on one-line Korean entries. The second argument is the date a line
 * falls back to when it names none, and the third is today, against which relative words are read.
 * Today is fixed at Friday 2026-11-20.
 */
using System;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class NaturalEntryTests
    {
        private static readonly DateTime Today = new DateTime(2026, 11, 20);

        [Fact]
        public void ReadsDateTimeAndTitle()
        {
            NaturalEntry.Result r = NaturalEntry.Parse("내일 오후 3시 회의", Today, Today);
            Assert.Equal(Today.AddDays(1), r.Date);
            Assert.True(r.HasTime);
            Assert.Equal(15, r.Hour);
            Assert.Equal("회의", r.Title);
            Assert.True(r.Understood);
        }

        /// <summary>
        /// Each row gives an expected hour and a day offset. Twelve read as night becomes the
        /// midnight that starts the next day, read as dawn it becomes midnight of the same day, and
        /// read as afternoon it becomes noon.
        /// </summary>
        [Theory]
        [InlineData("밤 12시 야식", 0, 1)]
        [InlineData("밤 11시 야식", 23, 0)]
        [InlineData("새벽 12시 야식", 0, 0)]
        [InlineData("오후 12시 점심", 12, 0)]
        public void NightAndMorningTwelveAreMidnight(string line, int hour, int days)
        {
            NaturalEntry.Result r = NaturalEntry.Parse(line, Today, Today);
            Assert.Equal(hour, r.Hour);
            Assert.Equal(Today.AddDays(days), r.Date);
        }

        [Fact]
        public void RangeWithoutPeriodWordsIsAfternoon()
        {
            // With no period word, both ends of a 6-to-9 range are read as afternoon, giving hours
            // 18 and 21.
            NaturalEntry.Result r = NaturalEntry.Parse("6시~9시 파티", Today, Today);
            Assert.Equal(18, r.Hour);
            Assert.True(r.HasEnd);
            Assert.Equal(21, r.EndHour);
        }

        [Fact]
        public void WeeklyRepeatStartsOnTheNamedDay()
        {
            NaturalEntry.Result r = NaturalEntry.Parse("매주 월요일 운동", Today, Today);
            Assert.Equal("weekly", r.Repeat);
            // Today is Friday, so the named Monday is three days later, on 2026-11-23.
            Assert.Equal(new DateTime(2026, 11, 23), r.Date);
            Assert.Equal("운동", r.Title);
        }

        [Fact]
        public void PastMonthDayRollsToNextYearAndPlainLineIsTitle()
        {
            // January 5 is already past by November 20, so the date rolls forward to 2027.
            Assert.Equal(new DateTime(2027, 1, 5), NaturalEntry.Parse("1월 5일 여행", Today, Today).Date);
            // A line with nothing recognised is not Understood. It keeps its whole text as the
            // title and takes the passed date, three days on, rather than today.
            NaturalEntry.Result plain = NaturalEntry.Parse("장보기", Today.AddDays(3), Today);
            Assert.False(plain.Understood);
            Assert.Equal(Today.AddDays(3), plain.Date);
            Assert.Equal("장보기", plain.Title);
        }
    }
}
