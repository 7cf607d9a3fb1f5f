using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using TelviTo;
using Xunit;

namespace velmeTor.Tests
{
    public class ArchiveClientTests : IDisposable
    {
        /// <summary>
        /// Binding to port 0 lets the system choose a free loopback port, which is read and then
        /// released.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        readonly string url = "http://localhost:" + FreePort() + "/api/";
        readonly ArchiveServer.ArchiveServer server;

        public ArchiveClientTests()
        {
            // Mail a carries non-ASCII text and a list of recipients. Mail b carries quotes and a
            // backslash for the escaping test.
            var mails = new List<MiteNexMail>
            {
                new MiteNexMail { id = "a", archiveTimestamp = 7, checksum = "c1", subject = "Prüfung für Jürgen", to = new List<string> { "x@example.com", "Y@example.com" } },
                new MiteNexMail { id = "b", archiveTimestamp = 8, checksum = "c2", subject = "Say \"hi\" \\ bye" },
            };
            server = new ArchiveServer.ArchiveServer(url, "anna", "geheim", mails);
            server.Start();
        }

        public void Dispose() => server.Stop();

        MiteNexApi Api(string password)
        {
            var api = new MiteNexApi { username = "anna", password = password };
            api.setApiUrl(url);
            return api;
        }

        [Fact]
        public void FirstPostLogsInAndTheSessionCookieCarriesTheNext()
        {
            var api = Api("geheim");
            Assert.False(api.isConnected());
            var result = api.searchMail("checksum:\"c1\"");
            Assert.True(api.isConnected());
            Assert.Equal(1, result.totalHits);
            Assert.Equal("Prüfung für Jürgen", result.getResultMails()["a"].subject);
            // The single hit has lastScore.doc 0.
            Assert.Equal(0, result.lastScore.doc);

            // disconnect drops the session while setConnected(true) stops the client from logging
            // in again, so the next call carries no valid session and gets 401.
            api.disconnect();
            api.setConnected(true);
            var refused = Assert.Throws<WebException>(() => api.searchMail("checksum:\"c1\""));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
        }

        [Fact]
        public void QueryClausesMatchIgnoringCaseAnyListEntryAndEscapedValues()
        {
            var api = Api("geheim");
            // Values match regardless of case, "to" matches any entry of the list, and AND
            // requires both clauses.
            Assert.Equal("a", Assert.Single(api.searchMail("subject:\"PRÜFUNG FÜR JÜRGEN\" AND to:\"y@example.com\"").resultMails).Key);
            // Inside the quotes, a backslash before a quote or before another backslash escapes
            // it.
            Assert.Equal("b", Assert.Single(api.searchMail("subject:\"Say \\\"hi\\\" \\\\ bye\"").resultMails).Key);
            var none = api.searchMail("subject:\"Prüfung für Jürgen\" AND checksum:\"c2\"");
            Assert.Equal(0, none.totalHits);
            // With no hits, totalHits is 0 and lastScore is null.
            Assert.Null(none.lastScore);
        }

        [Fact]
        public void DeletionActionsFollowTheStatusRules()
        {
            var api = Api("geheim");
            var mail = new MiteNexMailDAO { id = "a", archiveTs = 7 };
            // From status 0, undo and skip fail and mark succeeds. Skip then moves 1 to 2 and undo
            // moves 2 to 0.
            Assert.False(api.undoDeletion(mail));
            Assert.False(api.skipDeadLine(mail));
            Assert.True(api.markDeletion(mail));
            Assert.Equal(1, api.searchMail("checksum:\"c1\"").resultMails["a"].status);
            Assert.True(api.skipDeadLine(mail));
            Assert.Equal(2, api.searchMail("checksum:\"c1\"").resultMails["a"].status);
            Assert.True(api.undoDeletion(mail));
            Assert.Equal(0, api.searchMail("checksum:\"c1\"").resultMails["a"].status);
            // An archiveTs of 8 against the stored archiveTimestamp of 7 makes the action fail.
            Assert.False(api.markDeletion(new MiteNexMailDAO { id = "a", archiveTs = 8 }));
        }

        [Fact]
        public void WrongCredentialsMakeTheCallThrow()
        {
            var api = Api("falsch");
            Assert.Throws<WebException>(() => api.searchMail("checksum:\"c1\""));
            // A refused login leaves the client disconnected.
            Assert.False(api.isConnected());
        }
    }
}
