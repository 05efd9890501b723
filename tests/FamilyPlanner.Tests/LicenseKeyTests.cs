/*
 * Checks the license key rules. Empty, malformed, short or unlisted keys are refused by IsValid
 * and Apply and leave the settings untouched. A key written into settings by hand without a
 * matching hash is not honoured. Normalize turns pasted text into the canonical dashed upper-case
 * form.
 */
using Xunit;

namespace FamilyPlanner.Tests
{
    public class LicenseKeyTests
    {
        [Theory]
        [InlineData("")]
        [InlineData(null)]
        [InlineData("not a key")]
        [InlineData("MINENIX-ABCD-EFGH-IJKL")]
        [InlineData("MINENIX-ABCD-EFGH-IJKL-MNOP")]
        [InlineData(" minenix-abcd–efgh-ijkl-mnop ")]
        public void KeysNotListedAreRefusedAndChangeNothing(string key)
        {
            PlannerSettings settings = new PlannerSettings();
            // The last row normalizes to the full five-group shape yet is still refused, so a key
            // must be listed, not just well formed.
            Assert.False(MinenixLicenseKeys.IsValid(key));
            // A refused Apply stores nothing: LicenseKey stays null and the ad-free flag read from
            // these settings is false.
            Assert.False(MinenixLicenseKeys.Apply(settings, key));
            Assert.Null(settings.LicenseKey);
            Assert.False(new MinenixLicenseKeySource(settings).ReadAdFree().Value);
        }

        [Fact]
        public void HandWrittenKeyAndHashDoNotCount()
        {
            PlannerSettings settings = new PlannerSettings { LicenseKey = "MINENIX-ABCD-EFGH-IJKL-MNOP", LicenseKeyHash = "00" };
            Assert.False(MinenixLicenseKeys.HasKey(settings));
            Assert.Equal("", MinenixLicenseKeys.Stored(settings));
        }

        [Fact]
        public void NormalizeFoldsPastedDashesAndSpaces()
        {
            // Trimming, upper-casing, turning en and em dashes into hyphens and dropping inner
            // spaces and line breaks give the canonical form.
            Assert.Equal("MINENIX-ABCD-EFGH-IJKL-MNOP", MinenixLicenseKeys.Normalize(" minenix-abcd–efgh—ijkl-mn op\r\n"));
        }
    }
}
