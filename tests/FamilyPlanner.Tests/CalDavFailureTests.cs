using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using Xunit;

namespace FamilyPlanner.Tests
{
    public class CalDavFailureTests
    {
        [Fact]
        public void TransportFailuresAreClassifiedByTheirInnerException()
        {
            Assert.Equal("tls", CalDavClient.FailureKind(new HttpRequestException("x", new AuthenticationException("x"))));
            Assert.Equal("unreachable", CalDavClient.FailureKind(new TaskCanceledException()));
            Assert.Equal("server", CalDavClient.FailureKind(new HttpRequestException("x")));
        }

        [Fact]
        public void RefusedUnreachableServerIsReportedAsUnreachable()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Exception error = Assert.ThrowsAny<Exception>(() => new HttpClient().GetAsync("http://127.0.0.1:" + port + "/").GetAwaiter().GetResult());
            Assert.Equal("unreachable", CalDavClient.FailureKind(error));
        }
    }
}
