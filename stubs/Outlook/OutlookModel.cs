// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook) and for Redemption
// (RedemptionCOM), which cannot be had here: a message store is a folder of .eml files, a mail's
// entry id is its file name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    public interface _Application
    {
        Explorer ActiveExplorer();
        NameSpace Session { get; }
    }

    public class Application : _Application
    {
        internal Explorer explorer;
        public Explorer ActiveExplorer() => explorer;
        public NameSpace Session { get; internal set; }
    }

    public class NameSpace
    {
        public object MAPIOBJECT { get; internal set; }
    }

    /// <summary>The message store behind MAPIOBJECT.</summary>
    internal class MessageStore
    {
        internal string Folder;
        internal bool Offline;
    }

    public class Explorer
    {
        internal Func<IEnumerable<string>> selectedEntryIds;
        public Selection Selection => new Selection { items = selectedEntryIds().Select(id => new MailItem { EntryID = id }).ToList() };
    }

    public class Selection
    {
        internal List<MailItem> items;
        public int Count => items.Count;
        public object this[int index] => items[index - 1];
    }

    public class MailItem
    {
        public string EntryID { get; internal set; }
    }

    public class Inspector
    {
        public object CurrentItem { get; internal set; }
    }
}

namespace RedemptionCOM
{
    using Microsoft.Office.Interop.Outlook;

    public interface IRDOSession
    {
        object MAPIOBJECT { get; set; }
        IRDOMail GetMessageFromID(string entryIdMessage, object entryIdStore, object flags);
    }

    public class RDOSession : IRDOSession
    {
        public object MAPIOBJECT { get; set; }

        /// <summary>
        /// The store id and flags are ignored, and the message is the file named by the entry id in
        /// the current folder; in Redemption the store id selects the store to open.
        /// </summary>
        public IRDOMail GetMessageFromID(string entryIdMessage, object entryIdStore, object flags)
        {
            var store = (MessageStore)MAPIOBJECT;
            if (store.Offline)
                throw new COMException("Error in IMsgStore::OpenEntry: MAPI_E_NETWORK_ERROR", unchecked((int)0x80040115));
            return new RDOMail(Path.Combine(store.Folder, entryIdMessage));
        }
    }

    public interface IRDOMail
    {
        object this[string propertyTag] { get; }
        string Subject { get; }
        string SenderEmailAddress { get; }
        DateTime SentOn { get; }
        RDORecipients Recipients { get; }
    }

    public class RDOMail : IRDOMail
    {
        readonly string headers;

        internal RDOMail(string path)
        {
            string text = File.ReadAllText(path).Replace("\r\n", "\n");
            int end = text.IndexOf("\n\n");
            headers = (end < 0 ? text : text.Substring(0, end + 1)).Replace("\n", "\r\n");
        }

        /// <summary>The first header of that name, unfolded; null where absent.</summary>
        string Header(string name)
        {
            var match = Regex.Match(headers, "^" + name + ":[ \t]*((?:[^\r\n]|\r\n[ \t])*)\r\n", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return match.Success ? Regex.Replace(match.Groups[1].Value, "\r\n[ \t]+", " ") : null;
        }

        /// <summary>0x007D001E: the transport headers; 0x1035001F: the Internet message id.</summary>
        public object this[string propertyTag] =>
            propertyTag.EndsWith("0x007D001E") ? headers : propertyTag.EndsWith("0x1035001F") ? Header("Message-ID") : null;

        public string Subject => Header("Subject") ?? "";
        public string SenderEmailAddress => new MailAddress(Header("From")).Address;
        /// <summary>
        /// The header's clock time is kept and its offset dropped, not converted to local time as
        /// Outlook's SentOn is.
        /// </summary>
        public DateTime SentOn => DateTimeOffset.Parse(Header("Date")).DateTime;

        public RDORecipients Recipients
        {
            get
            {
                var to = new MailAddressCollection();
                string header = Header("To");
                if (header != null) to.Add(header);
                return new RDORecipients { items = to.Select(a => new RDORecipient { Address = a.Address }).ToList() };
            }
        }
    }

    public class RDORecipients
    {
        internal List<RDORecipient> items;
        public int Count => items.Count;
        public RDORecipient this[int index] => items[index - 1];
    }

    public class RDORecipient
    {
        public string Address { get; internal set; }
    }
}
