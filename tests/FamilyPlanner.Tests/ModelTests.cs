/*
 * Round-trips PlannerItem and PlannerSettings through DataContractJsonSerializer and checks that
 * fields left unset come back unchanged. It also checks that Clone gives the copy its own
 * RemoteMarks dictionary and title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Serializes into memory and rewinds to position 0 before reading. Without the rewind,
        /// ReadObject would start reading at the end of the stream.
        /// </summary>
        private static T RoundTrip<T>(T value)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        [Fact]
        public void ItemWithUnsetDatesRoundTripsEastOfUtc()
        {
            // Fails at once when the local zone is not east of UTC, because the round trips below
            // are meant to be checked in such a zone.
            Assert.True(TimeZoneInfo.Local.BaseUtcOffset > TimeSpan.Zero);
            PlannerItem item = new PlannerItem
            {
                Id = "a", Title = "Dinner", Start = new DateTime(2026, 5, 1, 18, 30, 0), End = new DateTime(2026, 5, 1, 20, 0, 0),
                RecurrenceCount = 3, RemoteMarks = new Dictionary<string, string> { { "minenix", "1" } }
            };
            PlannerItem back = RoundTrip(item);
            Assert.Equal(item.Start, back.Start);
            // Unset dates such as SnoozeUntil and RecurrenceUntil must come back as
            // default(DateTime), not shifted by the zone offset.
            Assert.Equal(default(DateTime), back.SnoozeUntil);
            Assert.Equal(default(DateTime), back.RecurrenceUntil);
            Assert.Equal(3, back.RecurrenceCount);
            Assert.Equal("1", back.RemoteMarks["minenix"]);
        }

        [Fact]
        public void SettingsWithDefaultsRoundTripEastOfUtc()
        {
            PlannerSettings settings = new PlannerSettings { Version = 56, GoogleCalendars = new List<GoogleCalendarSetting>() };
            settings.GoogleCalendars.Add(new GoogleCalendarSetting { Id = "naver|/cal/", Name = "Home", Visible = true });
            PlannerSettings back = RoundTrip(settings);
            Assert.Equal(settings.Version, back.Version);
            Assert.Equal("Home", back.GoogleCalendars[0].Name);
            // LastShownDate was never set, so it must also come back as default(DateTime).
            Assert.Equal(default(DateTime), back.LastShownDate);
        }

        [Fact]
        public void CloneCopiesTheMarks()
        {
            PlannerItem item = new PlannerItem { Title = "a", RemoteMarks = new Dictionary<string, string> { { "k", "1" } } };
            PlannerItem copy = item.Clone();
            // Changing the copy's mark and title must leave the original untouched, which fails if
            // Clone shares the dictionary.
            copy.RemoteMarks["k"] = "2";
            copy.Title = "b";
            Assert.Equal("1", item.RemoteMarks["k"]);
            Assert.Equal("a", item.Title);
        }
    }
}
