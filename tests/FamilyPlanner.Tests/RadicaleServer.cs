using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FamilyPlanner.Tests
{
    /// <summary>
    /// Tests that touch shared static state (the store files, CalDAV accounts, the provider
    /// registry) run one after another in this collection, which also owns the Radicale server.
    /// </summary>
    [CollectionDefinition(Name)]
    public class SharedState : ICollectionFixture<RadicaleServer>
    {
        public const string Name = "Shared state";
    }

    /// <summary>
    /// A Radicale CalDAV server (Debian package radicale) on a free 127.0.0.1 port, with its own
    /// storage and plain-text htpasswd users, started once for the collection and stopped at the
    /// end. Accounts and their calendar are made by the test (MKCALENDAR), never by the program.
    /// </summary>
    public sealed class RadicaleServer : IDisposable
    {
        private readonly string folder = Path.Combine(TestEnvironment.DataRoot, "radicale-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;
        private int accounts;

        public readonly string Url;

        public RadicaleServer()
        {
            int port = OAuthLoopback.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "users"), "");
            File.WriteAllText(Path.Combine(folder, "config"),
                "[server]\nhosts = 127.0.0.1:" + port + "\n" +
                "[auth]\ntype = htpasswd\nhtpasswd_filename = " + Path.Combine(folder, "users") + "\nhtpasswd_encryption = plain\n" +
                "[rights]\ntype = owner_only\n" +
                "[storage]\nfilesystem_folder = " + Path.Combine(folder, "storage") + "\n" +
                "[logging]\nlevel = warning\n" +
                // Radicale's own server answers HTTP/1.0 and closes the connection without saying
                // so; .NET keeps such connections for reuse, and a request sent on one just as it
                // closes fails. Stating "Connection: close" avoids that race (a hop-by-hop header,
                // which wsgiref's assertion refuses unless Python runs optimised).
                "[headers]\nConnection = close\n");
            ProcessStartInfo start = new ProcessStartInfo("radicale", "--config " + Path.Combine(folder, "config"))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.Environment["PYTHONOPTIMIZE"] = "1";
            try { process = Process.Start(start); }
            catch (Exception ex) { throw new InvalidOperationException("Radicale is not installed (apt-get install radicale); .ci/run installs it.", ex); }
            process.OutputDataReceived += delegate { };
            process.ErrorDataReceived += delegate { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int i = 0; ; i++)
            {
                try { using (TcpClient probe = new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (i < 100 && !process.HasExited) { Thread.Sleep(100); }
            }
        }

        /// <summary>A new user with one empty calendar; returns the user (the password is "pw-" + user).</summary>
        public string NewAccount()
        {
            string user = "user" + Interlocked.Increment(ref accounts);
            File.AppendAllText(Path.Combine(folder, "users"), user + ":pw-" + user + "\n");
            using (HttpClient http = Client(user))
            using (HttpResponseMessage made = http.SendAsync(new HttpRequestMessage(new HttpMethod("MKCALENDAR"), CalendarOf(user))).Result)
                Assert.Equal(HttpStatusCode.Created, made.StatusCode);
            return user;
        }

        public string CalendarOf(string user)
        {
            return Url + user + "/calendar/";
        }

        public void Put(string user, string name, string ics)
        {
            using (HttpClient http = Client(user))
            using (HttpResponseMessage put = http.PutAsync(CalendarOf(user) + name, new StringContent(ics, Encoding.UTF8, "text/calendar")).Result)
                Assert.True(put.IsSuccessStatusCode, "PUT " + name + ": " + put.StatusCode);
        }

        /// <summary>The text of every event resource in the user's calendar.</summary>
        public List<string> Events(string user)
        {
            List<string> bodies = new List<string>();
            using (HttpClient http = Client(user))
            {
                HttpRequestMessage list = new HttpRequestMessage(new HttpMethod("PROPFIND"), CalendarOf(user));
                list.Headers.Add("Depth", "1");
                string listing = http.SendAsync(list).Result.Content.ReadAsStringAsync().Result;
                foreach (Match href in Regex.Matches(listing, "<href>([^<]+\\.ics)</href>"))
                    bodies.Add(http.GetStringAsync(new Uri(new Uri(Url), href.Groups[1].Value)).Result);
            }
            return bodies;
        }

        public void Delete(string user, string href)
        {
            using (HttpClient http = Client(user))
                Assert.True(http.DeleteAsync(href).Result.IsSuccessStatusCode);
        }

        private static HttpClient Client(string user)
        {
            HttpClient http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":pw-" + user)));
            return http;
        }

        public void Dispose()
        {
            try
            {
                process.Kill(true);
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
