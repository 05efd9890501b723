/*
 * Checks how CalDavClient.FailureKind turns exceptions into short kinds such as "tls",
 * "unreachable" and "server", using both built exceptions and a real refused connection. It also
 * checks how ListCalendarsAsync derives a calendar's ReadOnly flag from the privileges in a
 * PROPFIND answer. For that test an in-memory HttpMessageHandler replaces the network, so no
 * server is involved.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class CalDavFailureTests
    {
        [Fact]
        public void TransportFailuresAreClassifiedByTheirInnerException()
        {
            // The kind comes from the inner exception. An AuthenticationException inside an
            // HttpRequestException gives "tls", and a TaskCanceledException (what HttpClient
            // throws on a timeout) gives "unreachable". A bare HttpRequestException with no inner
            // exception gives "server".
            Assert.Equal("tls", CalDavClient.FailureKind(new HttpRequestException("x", new AuthenticationException("x"))));
            Assert.Equal("unreachable", CalDavClient.FailureKind(new TaskCanceledException()));
            Assert.Equal("server", CalDavClient.FailureKind(new HttpRequestException("x")));
        }

        [Fact]
        public void RefusedUnreachableServerIsReportedAsUnreachable()
        {
            // Port 0 lets the system pick a free port. Stopping the listener at once leaves that
            // port with nothing listening, so the request below is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // GetAwaiter().GetResult() rethrows the original exception rather than wrapping it in
            // an AggregateException, so FailureKind sees the same exception the client code would
            // see.
            Exception error = Assert.ThrowsAny<Exception>(() => new HttpClient().GetAsync("http://127.0.0.1:" + port + "/").GetAwaiter().GetResult());
            Assert.Equal("unreachable", CalDavClient.FailureKind(error));
        }

        /// <summary>Answers every PROPFIND with one calendar that grants the given privilege besides read.</summary>
        private sealed class OneCalendar : HttpMessageHandler
        {
            internal string Privilege;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The answer names one collection, /cal/, marked as a calendar. It grants read
                // plus whatever element Privilege names; for example, "write" gives <d:write/>.
                string xml = "<d:multistatus xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\"><d:response><d:href>/cal/</d:href><d:propstat><d:prop>"
                    + "<d:resourcetype><d:collection/><c:calendar/></d:resourcetype><d:current-user-privilege-set><d:privilege><d:read/></d:privilege>"
                    + "<d:privilege><d:" + Privilege + "/></d:privilege></d:current-user-privilege-set></d:prop></d:propstat></d:response></d:multistatus>";
                // 207 is the WebDAV Multi-Status code that PROPFIND answers carry.
                return Task.FromResult(new HttpResponseMessage((HttpStatusCode)207) { Content = new StringContent(xml, Encoding.UTF8, "application/xml") });
            }
        }

        /// <summary>
        /// DAV:all includes write, so both "write" and "all" allow writing. Only read-acl leaves
        /// the calendar read-only.
        /// </summary>
        [Theory]
        [InlineData("write", false)]
        [InlineData("all", false)]
        [InlineData("read-acl", true)]
        public async Task CalendarIsReadOnlyOnlyWithoutAWritePrivilege(string privilege, bool readOnly)
        {
            using (CalDavClient client = new CalDavClient("http://caldav.test/", "user", "pw", new OneCalendar { Privilege = privilege }))
                Assert.Equal(readOnly, (await client.ListCalendarsAsync()).Single().ReadOnly);
        }
    }
}
