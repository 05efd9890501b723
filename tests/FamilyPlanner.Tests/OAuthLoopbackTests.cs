/*
 * Checks the PKCE helpers, the lenient JSON reader used on token replies, and the
 * Protect/Unprotect pair for stored credentials.
 */
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class OAuthLoopbackTests
    {
        [Fact]
        public void PkceFollowsRfc7636()
        {
            // A fixed verifier must map to its known challenge, and a new verifier must be 43
            // characters of letters, digits, '-' and '_' and must differ from call to call.
            Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", OAuthLoopback.ChallengeFor("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
            string verifier = OAuthLoopback.NewVerifier();
            Assert.Equal(43, verifier.Length);
            Assert.True(verifier.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'));
            Assert.NotEqual(verifier, OAuthLoopback.NewVerifier());
        }

        // The token error handler reads the reply body whatever it is (slips #18).
        [Theory]
        [InlineData(null, null)]
        [InlineData("", null)]
        [InlineData("<html>Bad gateway</html>", null)]
        [InlineData("{\"error\":\"invalid_grant\",\"error_description\":\"expired\"}", "invalid_grant")]
        public void TokenReplyIsReadWithoutThrowing(string body, string error)
        {
            // Null, empty and non-JSON bodies must all give a token object with a null Error
            // rather than throw. Only a JSON error reply fills in Error.
            MicrosoftToken token = OAuthLoopback.Read<MicrosoftToken>(body);

            Assert.NotNull(token);
            Assert.Equal(error, token.Error);
        }

        [Fact]
        public void StoredCredentialsComeBackAndTamperedOnesAreRefused()
        {
            byte[] data = OAuthLoopback.Protect("pässword");
            Assert.Equal("pässword", OAuthLoopback.Unprotect(data));

            // Flipping the lowest bit of the last byte must make Unprotect throw rather than
            // return altered text.
            data[data.Length - 1] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => OAuthLoopback.Unprotect(data));
        }
    }
}
