using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using OutlookStandIn;
using TelviTo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace velmeTor.Tests
{
    /// <summary>The add-in as Outlook runs it: registered, loaded by the stand-in host, against the archive server stand-in.</summary>
    public class AddinTests : IDisposable
    {
        /// <summary>
        /// The registry Path value is expected to equal this location after /regserver.
        /// </summary>
        static readonly string addin = typeof(AddinModule).Assembly.Location;
        /// <summary>
        /// A new directory for each test, since xUnit builds a new instance per test, so one test's
        /// ini never reaches another.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Written into the ini by Settings unless a test passes another port.
        /// </summary>
        readonly int port = ArchiveClientTests.FreePort();
        readonly ArchiveServer.ArchiveServer server;
        /// <summary>
        /// Dispose closes these before the add-in is unregistered and the server is stopped.
        /// </summary>
        readonly List<Form> windows = new List<Form>();

        public AddinTests()
        {
            Directory.CreateDirectory(home);
            // From here on the tests expect the settings file at home/miteNex-OL/mitenex.ini.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            var mails = JsonConvert.DeserializeObject<List<MiteNexMail>>(File.ReadAllText("sample/archive.json"));
            // The server accepts only this user and password, so tests that store another password
            // expect a 401.
            server = new ArchiveServer.ArchiveServer("http://localhost:" + port + "/api/", "anna", "geheim", mails);
            server.Start();
            // Registration has to happen before any window opens, because an unregistered add-in
            // is not loaded.
            Program.Main(new[] { "/regserver", addin });
        }

        public void Dispose()
        {
            windows.ForEach(window => window.Close());
            Program.Main(new[] { "/unregserver", addin });
            server.Stop();
            Directory.Delete(home, true);
        }

        /// <summary>
        /// Each entry is split at '=' into key and value. Passing port overrides the server's port,
        /// for example "1" to force a connection error. SSL stays off to match the plain HTTP
        /// server.
        /// </summary>
        void Settings(string password, string port = null)
        {
            var properties = new MiteNexFileProperties();
            foreach (var entry in new[] { "Server=localhost", "Port=" + (port ?? this.port.ToString()), "ApiPath=api", "User=anna", "Pass=" + password, "SSL=False" })
                properties.set(entry.Split('=')[0], entry.Split('=')[1]);
            properties.Save();
        }

        /// <summary>
        /// Pumps the message queue once so that work queued by Show runs before the test goes on.
        /// </summary>
        ExplorerWindow Outlook()
        {
            var window = new ExplorerWindow("sample");
            windows.Add(window);
            window.Show();
            Application.DoEvents();
            return window;
        }

        /// <summary>
        /// Single throws on zero or several panes, so each call also checks that exactly one pane
        /// is attached.
        /// </summary>
        static ADXOlMiteNexInfo Pane(Control window) => window.Controls.OfType<ADXOlMiteNexInfo>().Single();

        /// <summary>
        /// Clears the selection first so that only the given row is selected. A negative index
        /// leaves nothing selected, which the pane reports as NO_SELECTION.
        /// </summary>
        static ADXOlMiteNexInfo Select(ExplorerWindow window, int index)
        {
            window.MailList.SelectedItems.Clear();
            if (index >= 0) window.MailList.Items[index].Selected = true;
            return Pane(window);
        }

        /// <summary>
        /// Depth-first search: it returns the control itself if it is a T, otherwise the first
        /// match among its children in order, or null.
        /// </summary>
        static T Find<T>(Control control) where T : Control =>
            control as T ?? control.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(found => found != null);

        /// <summary>Answers the next modal dialog as a user would, once it shows.</summary>
        static void WhenDialogOpens(Action<MiteNexProperties> type)
        {
            // A WinForms timer ticks on the UI thread, so it keeps firing inside the modal
            // dialog's message loop while the test's call is blocked. It polls every 50 ms.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // Until a modal form appears, each tick returns and polling goes on.
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
                if (dialog == null) return;
                // Stopped before answering so that the handler acts on a single dialog.
                timer.Stop();
                type(Find<MiteNexProperties>(dialog));
                ((Button)dialog.AcceptButton).PerformClick();
            };
            timer.Start();
        }

        /// <summary>
        /// The status must match exactly, but the detail only has to contain the given text. The
        /// default empty detail therefore accepts any detail.
        /// </summary>
        static void AssertShows(ADXOlMiteNexInfo pane, string status, string detail = "")
        {
            Assert.Equal(status, pane.statusLabel.Text);
            Assert.Contains(detail, pane.detailLabel.Text);
        }

        [Fact]
        public void OnlyARegisteredAddinIsLoaded()
        {
            Settings("geheim");
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins\velmeTor.AddinModule"))
            {
                // In Office, LoadBehavior 3 means the add-in loads at startup and is connected.
                Assert.Equal(3, key.GetValue("LoadBehavior"));
                Assert.Equal(addin, key.GetValue("Path"));
            }
            Assert.IsType<AddinModule>(Outlook().Modules.Single());

            // Unregistering in the middle of the test removes the key, and the next window loads
            // no modules. Dispose unregisters once more afterwards.
            Program.Main(new[] { "/unregserver", addin });
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins\velmeTor.AddinModule"));
            Assert.Empty(Outlook().Modules);
        }

        [Fact]
        public void FirstStartAsksForTheSettingsAndTheirPasswordIsStoredEncrypted()
        {
            // Armed before Outlook() because, with no ini present, window creation opens the
            // settings dialog modally.
            WhenDialogOpens(page =>
            {
                foreach (var entry in new Dictionary<string, string> { ["Server"] = "localhost", ["Port"] = port.ToString(), ["ApiPath"] = "api", ["User"] = "anna", ["Pass"] = "geheim" })
                    page.boxes[entry.Key].Text = entry.Value;
            });
            var window = Outlook();

            // Substring(5) drops the "Pass=" prefix. The stored rest must decrypt back with
            // Unprotect, while get returns the plain value.
            string stored = File.ReadAllLines(Path.Combine(home, "miteNex-OL", "mitenex.ini")).Single(line => line.StartsWith("Pass="));
            Assert.Equal("geheim", stored.Substring(5).Unprotect());
            Assert.Equal("geheim", new MiteNexFileProperties().get("Pass"));
            AssertShows(Select(window, 0), StringResources.ARCHIVED);
        }

        [Fact]
        public void OptionsAndFolderPagesApplyToTheIni()
        {
            // Port 1 makes the first lookup fail, so the pane starts in ERROR.
            Settings("geheim", port: "1");
            var window = Outlook();
            AssertShows(Select(window, 0), StringResources.ERROR);

            WhenDialogOpens(page => page.boxes["Port"].Text = port.ToString());
            // After the options page rewrites the port, the next selection reaches the server.
            window.ShowOptions();
            AssertShows(Select(window, 0), StringResources.ARCHIVED);

            // The folder page must show the stored password decrypted, and switching SSL on must
            // leave Pass unchanged.
            WhenDialogOpens(page => { Assert.Equal("geheim", page.boxes["Pass"].Text); page.sslBox.Checked = true; });
            window.ShowFolderProperties();
            Assert.Equal("True", new MiteNexFileProperties().get("SSL"));
            Assert.Equal("geheim", new MiteNexFileProperties().get("Pass"));
        }

        [Fact]
        public void PaneShowsTheArchiveStatusOfTheSelectedMail()
        {
            Settings("geheim");
            var window = Outlook();
            // Rows 0 to 3 of the sample folder hold status 0, status 1, a deleted mail and an
            // unarchived mail. The detail for row 0 starts with the archive time.
            AssertShows(Select(window, 0), StringResources.ARCHIVED, "2026-09-14 10:20:00, " + StringResources.STATUS_0);
            AssertShows(Select(window, 1), StringResources.ARCHIVED, StringResources.STATUS_1);
            AssertShows(Select(window, 2), StringResources.DELETED);
            AssertShows(Select(window, 3), StringResources.NOT_ARCHIVED);
            AssertShows(Select(window, -1), StringResources.NO_SELECTION);
        }

        [Fact]
        public void MailWithoutMessageIdIsFoundBySubjectSenderRecipientAndSentTime()
        {
            Settings("geheim");
            // Row 4 has no Message-ID, so it is looked up by the other fields named in the test.
            AssertShows(Select(Outlook(), 4), StringResources.ARCHIVED, "2026-09-18 09:10:00");
        }

        [Fact]
        public void OfflineStoreIncompleteSettingsAndRefusedCredentialsShowTheirOwnText()
        {
            Settings("falsch");
            var window = Outlook();
            AssertShows(Select(window, 0), StringResources.ERROR, "401");

            // Offline mode must show OFFLINE as the detail even though the stored password is
            // wrong.
            window.WorkOffline.Checked = true;
            AssertShows(Select(window, 0), StringResources.ERROR, StringResources.OFFLINE);

            window.WorkOffline.Checked = false;
            // Overwriting the ini with only server and port leaves user and password unset.
            File.WriteAllText(Path.Combine(home, "miteNex-OL", "mitenex.ini"), "Server=localhost\nPort=" + port);
            AssertShows(Select(window, 0), StringResources.ERROR, StringResources.SETTINGS_INCOMPLETE);
        }

        [Fact]
        public void ButtonsChangeTheArchiveAndThePaneShowsTheNewState()
        {
            Settings("geheim");
            var pane = Select(Outlook(), 0);
            // From status 0, skip is refused and the status stays 0. Mark then moves the mail to
            // 1, skip moves it from 1 to 2, and undo returns it to 0.
            pane.skipButton.PerformClick();
            AssertShows(pane, StringResources.REFUSED, StringResources.STATUS_0);
            pane.markButton.PerformClick();
            AssertShows(pane, StringResources.ARCHIVED, StringResources.STATUS_1);
            pane.skipButton.PerformClick();
            AssertShows(pane, StringResources.ARCHIVED, StringResources.STATUS_2);
            pane.undoButton.PerformClick();
            AssertShows(pane, StringResources.ARCHIVED, StringResources.STATUS_0);
        }

        [Fact]
        public void MailOpenedInItsOwnWindowShowsItsStatus()
        {
            Settings("geheim");
            // The inspector joins windows so Dispose closes it, and the pump lets the add-in
            // attach its pane.
            var inspector = Outlook().OpenMail(1);
            windows.Add(inspector);
            Application.DoEvents();
            AssertShows(Pane(inspector), StringResources.ARCHIVED, StringResources.STATUS_1);
        }

        [Fact]
        public void ClosingOutlookLogsTheArchiveSessionOut()
        {
            Settings("geheim");
            var window = Outlook();
            Select(window, 0);
            // miteNexApi is static and shared by every pane. The lookup triggered by Select logs
            // it in, and closing the explorer must log it out.
            Assert.True(ADXOlMiteNexInfo.miteNexApi.isConnected());
            window.Close();
            Assert.False(ADXOlMiteNexInfo.miteNexApi.isConnected());
        }
    }
}
