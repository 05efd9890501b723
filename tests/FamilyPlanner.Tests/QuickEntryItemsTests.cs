/*
 * Tests QuickEntryItems.From, which turns one typed line into a PlannerItem in a chosen target,
 * and Targets, which lists the targets on offer as key and name tuples. Settings start from
 * MinenixDefaults and add two CalDAV calendars, one editable and one read-only. Today is fixed at
 * Monday 2026-12-14.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class QuickEntryItemsTests
    {
        private static readonly DateTime Today = new DateTime(2026, 12, 14);

        private static PlannerSettings Settings()
        {
            PlannerSettings settings = new PlannerSettings();
            MinenixDefaults.Apply(settings);
            settings.GoogleCalendars.Add(new GoogleCalendarSetting { Id = "naver|/dav/me/home/", Name = "Home", Provider = "naver", Editable = true, Listed = true, Color = "#2563EB" });
            settings.GoogleCalendars.Add(new GoogleCalendarSetting { Id = "naver|/dav/me/ro/", Name = "Shared", Provider = "naver", Editable = false, Listed = true });
            return settings;
        }

        [Fact]
        public void LineBecomesALocalItemInTheChosenCategory()
        {
            // The range reads as 15:00 to 16:30 tomorrow. A "local:business" target sets the
            // Business category and leaves the item unsynced.
            PlannerItem item = QuickEntryItems.From("내일 오후 3시~4시반 회의", Today, "local:business", Settings(), Today);
            Assert.Equal("회의", item.Title);
            Assert.Equal(Today.AddDays(1).AddHours(15), item.Start);
            Assert.Equal(Today.AddDays(1).AddHours(16).AddMinutes(30), item.End);
            Assert.False(item.AllDay);
            Assert.Equal(CategoryIds.Business, item.Category);
            Assert.Null(item.GoogleCalendarId);
            Assert.False(item.PendingGoogleSync);
        }

        [Fact]
        public void NightTwelveOnANamedDayIsTheMidnightThatEndsIt()
        {
            // The Friday after Monday the 14th is the 18th, and night twelve on that day is the
            // midnight that ends it, 2026-12-19 00:00.
            PlannerItem item = QuickEntryItems.From("금요일 밤 12시 알람", Today, "local:personal", Settings(), Today);
            Assert.Equal("알람", item.Title);
            Assert.Equal(new DateTime(2026, 12, 19), item.Start);
            Assert.False(item.AllDay);
        }

        [Fact]
        public void RepeatingAllDayLineKeepsItsRule()
        {
            // The fallback date is Tuesday the 15th, so the next Monday is the 21st. With no time
            // given, the item is all-day with a one-day span and keeps its weekly rule on MO.
            PlannerItem item = QuickEntryItems.From("매주 월요일 운동", Today.AddDays(1), "local:personal", Settings(), Today);
            Assert.True(item.AllDay);
            Assert.Equal(new DateTime(2026, 12, 21), item.Start);
            Assert.Equal(item.Start.AddDays(1), item.End);
            Assert.Equal("weekly", item.RecurrenceFrequency);
            Assert.Equal("weekly", item.RecurrenceMode);
            Assert.Equal("MO", item.RecurrenceDays);
        }

        [Fact]
        public void CalendarTargetIsMarkedForUploadAndReadOnlyCalendarsAreNotOffered()
        {
            PlannerSettings settings = Settings();
            // Item1 is the key passed to From and Item2 the shown name. Local categories are
            // offered, but not "local:user1" and not the read-only calendar.
            List<Tuple<string, string, string>> targets = QuickEntryItems.Targets(settings);
            Assert.Contains(targets, x => x.Item1 == "local:business");
            Assert.DoesNotContain(targets, x => x.Item1 == "local:user1");
            Assert.DoesNotContain(targets, x => x.Item2 == "Shared");
            string key = targets.Find(x => x.Item2 == "Home").Item1;

            // Choosing a calendar key sets GoogleCalendarId and marks the item pending, with no
            // event id yet, so the next sync creates the remote event.
            PlannerItem item = QuickEntryItems.From("장보기", Today, key, settings, Today);

            Assert.Equal("naver|/dav/me/home/", item.GoogleCalendarId);
            Assert.Equal("naver", ExternalCalendar.ServiceOf(item));
            Assert.True(item.PendingGoogleSync);
            Assert.True(string.IsNullOrEmpty(item.GoogleEventId));
        }
    }
}
