/*
 * Checks CategoryOrderPolicy.Reconcile, which rewrites settings.CategoryOrder, a list of
 * "provider:id" keys, against the calendars known now. Keys of vanished calendars are dropped only
 * for services named as successful. Calendars not yet listed are added at the end, in the order of
 * settings.GoogleCalendars.
 */
using System.Collections.Generic;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class CategoryOrderPolicyTests
    {
        private static GoogleCalendarSetting Calendar(string id, string provider)
        {
            // Every test calendar is both visible and listed, so only its id and provider affect
            // the order.
            return new GoogleCalendarSetting { Id = id, Provider = provider, Visible = true, Listed = true };
        }

        [Fact]
        public void DropsVanishedCalendarsOfSuccessfulServicesAndAppendsNewOnes()
        {
            PlannerSettings settings = new PlannerSettings
            {
                CategoryOrder = new List<string> { "local:business", "google:old@x", "google:google_birthday", "microsoft:gone", "google:keep@x", "local:personal" },
                GoogleCalendars = new List<GoogleCalendarSetting> { Calendar("keep@x", null), Calendar("new@x", ""), Calendar("naver|/cal/", "naver"), Calendar("ms1", "microsoft") }
            };
            HashSet<string> allowed = new HashSet<string> { "keep@x", "new@x", "naver|/cal/", "ms1" };

            // Microsoft failed this pass, so its vanished calendar keeps its place.
            CategoryOrderPolicy.Reconcile(settings, allowed, new List<string> { "google", "naver" });

            Assert.Equal(new[] { "local:business", "google:google_birthday", "microsoft:gone", "google:keep@x", "local:personal", "google:new@x", "naver:naver|/cal/", "microsoft:ms1" }, settings.CategoryOrder);
        }

        [Fact]
        public void StartsAnOrderMissingFromAnOldFile()
        {
            PlannerSettings settings = new PlannerSettings { GoogleCalendars = new List<GoogleCalendarSetting> { Calendar("a@x", null) } };

            // With no saved order the result is just the allowed calendars, written as keys.
            CategoryOrderPolicy.Reconcile(settings, new HashSet<string> { "a@x" }, new List<string> { "google" });

            Assert.Equal(new[] { "google:a@x" }, settings.CategoryOrder);
        }
    }
}
