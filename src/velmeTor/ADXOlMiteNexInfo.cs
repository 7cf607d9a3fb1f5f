/*
 * Shows, in a pane docked above a mail, whether the archive holds that mail, and offers buttons to
 * mark it for deletion, undo the mark or postpone the deadline. The caller stores the mail's two
 * keys with setApiData and then runs checkStatus, which queries the archive through the client
 * shared by all panes and keeps the matched mail for the buttons. Each button runs act, which
 * sends that mail's id and archive timestamp and, on success, checks the status again. Before each
 * query, connectApi reconfigures the shared client, but only when the settings hash has changed
 * since the last call.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.OL;
using Microsoft.Office.Interop.Outlook;
using TelviTo;

namespace velmeTor
{
    /// <summary>
    /// The pane above a mail: whether the mail is in the archive, and buttons that mark it for
    /// deletion there, undo that, or postpone the deletion deadline.
    /// </summary>
    public class ADXOlMiteNexInfo : ADXOlForm
    {
        /// <summary>One archive session serves the panes of every window.</summary>
        internal static readonly MiteNexApi miteNexApi = new MiteNexApi();
        /// <summary>
        /// Hash of the settings last applied to the shared client. It stays null until connectApi
        /// first passes its check, because a null hash throws before it is stored, so the first
        /// call always configures the client.
        /// </summary>
        static string connectHash;

        internal readonly Label statusLabel = new Label { Dock = DockStyle.Top, Height = 24, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        internal readonly Label detailLabel = new Label { Dock = DockStyle.Fill };
        internal readonly Button markButton = new Button { Text = "Zur Löschung vormerken", AutoSize = true };
        internal readonly Button undoButton = new Button { Text = "Löschung aufheben", AutoSize = true };
        internal readonly Button skipButton = new Button { Text = "Löschfrist verlängern", AutoSize = true };
        readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true };

        /// <summary>
        /// Set by setApiData before checkStatus: checkmailid finds the archived mail, and checksum
        /// tells a mail deleted from the archive from one never archived.
        /// </summary>
        string checkmailid, checksum;
        /// <summary>
        /// The hit of the last checkStatus, or null; act builds its request from it.
        /// </summary>
        MiteNexMail mail;

        public ADXOlMiteNexInfo()
        {
            Text = "miteNex";
            Height = 64;
            markButton.Click += (s, e) => act(miteNexApi.markDeletion);
            undoButton.Click += (s, e) => act(miteNexApi.undoDeletion);
            skipButton.Click += (s, e) => act(miteNexApi.skipDeadLine);
            buttons.Controls.AddRange(new Control[] { markButton, undoButton, skipButton });
            // The Fill label is added first because docking is laid out from the last-added
            // control back: statusLabel takes the top, the button panel takes the right, and
            // detailLabel gets what remains.
            Controls.AddRange(new Control[] { detailLabel, buttons, statusLabel });
            // Shown only once checkStatus has found the mail that act needs.
            buttons.Visible = false;
            // In a mail's own window the pane shows that mail once.
            Load += (s, e) =>
            {
                // An explorer pane has no inspector, so nothing happens here for it.
                if (InspectorObj is Inspector inspector)
                    MiteNexHelper.CheckMailZStatus(AddinModule.CurrentInstance.OutlookApp, inspector.CurrentItem, this);
            };
        }

        void show(string status, string detail, bool archived)
        {
            statusLabel.Text = status;
            detailLabel.Text = detail;
            buttons.Visible = archived;
        }

        public void doProcessing() => show(StringResources.PROCESSING, "", false);
        public void doNoSelection() => show(StringResources.NO_SELECTION, "", false);
        public void doError(string message) => show(StringResources.ERROR, message, false);

        public void setApiData(string checkmailid, string checksum)
        {
            this.checkmailid = checkmailid;
            this.checksum = checksum;
        }

        /// <summary>Points the shared client at the server of mitenex.ini whenever those settings change.</summary>
        static void connectApi()
        {
            var properties = new MiteNexFileProperties();
            string hash = properties.getConnectHash();
            if (hash == null)
                throw new System.Exception(StringResources.SETTINGS_INCOMPLETE);
            // A changed hash replaces the URL and credentials and sets the client unconnected; an
            // equal hash leaves the client as it is.
            if (hash != connectHash)
            {
                string scheme = bool.TrueString.Equals(properties.get("SSL"), StringComparison.OrdinalIgnoreCase) ? "https" : "http";
                miteNexApi.setApiUrl(scheme + "://" + properties.get("Server") + ":" + properties.get("Port") + "/" + properties.get("ApiPath") + "/");
                miteNexApi.username = properties.get("User");
                miteNexApi.password = properties.get("Pass");
                miteNexApi.setConnected(false);
                connectHash = hash;
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again: a"b\c becomes subject:"a\"b\\c", while the reverse order would turn
        /// a"b into a\\"b and end the quoted value early.
        /// </summary>
        static string clause(string field, string value) => field + ":\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>
        /// The first result mail or null; the ?. also covers a result without a mail map.
        /// </summary>
        static MiteNexMail firstHit(string query) => miteNexApi.searchMail(query).getResultMails()?.Values.FirstOrDefault();

        /// <summary>The checksum of the archived mail with that subject, sender, first recipient and sent time, or null.</summary>
        public string searchForChecksum(string subject, string sender, string receiver, DateTime sentOn)
        {
            // Incomplete settings throw here, out to the caller.
            connectApi();
            // A null receiver drops the to clause. InvariantCulture keeps the ':' in the time,
            // which a custom format would otherwise replace with the culture's time separator. The
            // sent time is matched against the receivedate field.
            string query = clause("subject", subject) + " AND " + clause("from", sender)
                + (receiver == null ? "" : " AND " + clause("to", receiver))
                + " AND " + clause("receivedate", sentOn.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            return firstHit(query)?.checksum;
        }

        /// <summary>Archived (the mail is kept for the buttons), deleted from the archive, or not archived.</summary>
        public void checkStatus()
        {
            // Cleared first so that a not-archived result, or an exception further down, leaves no
            // earlier mail for the buttons.
            mail = null;
            // Without a checkmailid the server is not asked at all.
            if (string.IsNullOrEmpty(checkmailid))
            {
                show(StringResources.NOT_ARCHIVED, "", false);
                return;
            }
            connectApi();
            // Both lookups query the checksum field. A hit for checkmailid means archived; no hit
            // there but one for checksum means deleted from the archive.
            mail = firstHit(clause("checksum", checkmailid));
            if (mail != null)
                show(StringResources.ARCHIVED, string.Format(StringResources.ARCHIVED_DETAIL, mail.archivedate, StringResources.ResourceManager.GetString("STATUS_" + mail.status)), true);
            else if (firstHit(clause("checksum", checksum)) != null)
                show(StringResources.DELETED, "", false);
            else
                show(StringResources.NOT_ARCHIVED, "", false);
        }

        /// <summary>
        /// The action gets the id and archive timestamp of the mail found by the last check. True
        /// means the server did it, and the status is read again; false keeps the detail and the
        /// buttons under the REFUSED heading.
        /// </summary>
        void act(Func<MiteNexMailDAO, bool> action)
        {
            try
            {
                if (action(new MiteNexMailDAO { id = mail.id, archiveTs = mail.archiveTimestamp }))
                    checkStatus();
                else
                    show(StringResources.REFUSED, detailLabel.Text, true);
            }
            catch (System.Exception e)
            {
                // Any exception, from the action or from the new check, shows as an error and
                // hides the buttons.
                doError(e.Message);
            }
        }
    }
}
