/*
 * Works out the two identifiers the info pane uses to look up a selected Outlook mail in the
 * archive, then starts the pane's status check. CheckMailZStatus reopens the item through a
 * Redemption session that shares Outlook's MAPI session. It reads the item's id property and first
 * Delivered-To header and turns them into SHA-256 hex strings. Mails without an id are matched
 * instead through the pane's searchForChecksum, using subject, sender, first recipient and send
 * time. The header helpers split the raw transport headers with a regular expression into a
 * case-insensitive lookup. Errors are shown in the pane through doError.
 */
using Microsoft.Office.Interop.Outlook;
using RedemptionCOM;
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Globalization;

namespace velmeTor
{
    static class MiteNexHelper
    {

        /// <summary>
        /// Matches one header line in multiline mode: a name of letters, digits and hyphens, a
        /// colon with optional spaces or tabs, then a value that runs over folded lines (CRLF
        /// followed by a space or tab) up to the closing CRLF. For 'Subject: Hi\r\n\tthere\r\n' the
        /// value is 'Hi\r\n\tthere', with the folding kept.
        /// </summary>
        private const string HeaderRegex = "^(?<header_key>[-A-Za-z0-9]+)(?<separator>:[ \\t]*)(?<header_value>([^\r\n]|\r\n[ \t]+)*)(?<terminator>\r\n)";
        private const string TransportMessageHeadersSchema = "http://schemas.microsoft.com/mapi/proptag/0x007D001E";

        /// <summary>
        /// Reads the message id of the given mail item and passes its checksums to the info form
        /// </summary>
        /// <param name="app"></param>
        /// <param name="mailItem"></param>
        /// <param name="infoForm"></param>
        public static void CheckMailZStatus(Microsoft.Office.Interop.Outlook._Application app, object mailItem, ADXOlMiteNexInfo infoForm)
        {
            try
            {
                if (infoForm != null && mailItem != null)
                {
                    infoForm.doProcessing();
                    // EntryID is read by late binding, so this works for any item type that has
                    // that property; a null or empty ID is treated as no selection.
                    string entryid = (string)GetPropertyHelper(mailItem, "EntryID");
                    if (entryid != null && entryid.Length > 0)
                    {
                        RedemptionCOM.IRDOSession session = null;
                        RedemptionCOM.IRDOMail item = null;
                        try
                        {
                            //get item from unique ID
                            session = new RedemptionCOM.RDOSession();

                            // Sharing Outlook's MAPI session lets Redemption open the same store
                            // without a separate logon.
                            session.MAPIOBJECT = app.Session.MAPIOBJECT;

                            item = (RedemptionCOM.IRDOMail)session.GetMessageFromID(entryid, null, (0x0200 | 0x0010));

                            // The id with the first Delivered-To value appended, so the same
                            // message delivered to two mailboxes yields two different values.
                            string checkmailid = getMessageId(item,true);

                            String checksum = null;

                            // A second read, without the Delivered-To part, decides the path: with
                            // no id, the mail is matched by its metadata instead of a hash.
                            if (string.IsNullOrEmpty(getMessageId(item, false)))
                            {
                                string emailreceiver = null;
                                if (item.Recipients.Count > 0)
                                {
                                    // Recipients is 1-based; only the first recipient's address is
                                    // used, and emailreceiver stays null when there are no
                                    // recipients.
                                    emailreceiver = item.Recipients[1].Address;
                                }

                                checkmailid = infoForm.searchForChecksum(item.Subject, item.SenderEmailAddress, emailreceiver, item.SentOn);
                                // On this path both values are the searchForChecksum result, and
                                // they are not hashed here.
                                checksum = checkmailid;
                            }
                            else
                            {
                                // With an id, checkmailid becomes the hash of id plus
                                // Delivered-To, while checksum becomes the hash of the fixed
                                // prefix plus the bare id; an id 'X' gives the SHA-256 of
                                // 'miteNex@DELETED_X'.
                                checksum = "miteNex@DELETED_" + getMessageId(item,false);
                                checkmailid = getMailchecksum(checkmailid);
                                checksum = getMailchecksum(checksum);
                            }

                            infoForm.setApiData(checkmailid, checksum);
                            infoForm.checkStatus();
                        }
                        finally
                        {
                            if (item != null)
                            {
                                // The Redemption objects are released even when the lookup throws:
                                // the item with a final release, the session with a single
                                // release.
                                Marshal.FinalReleaseComObject(item);
                            }
                            if (session != null)
                            {
                                Marshal.ReleaseComObject(session);
                            }
                        }
                    }
                    else
                    {
                        infoForm.doNoSelection();
                    }
                }
            } catch (System.Exception e)
            {
                // An error message mentioning IMsgStore is shown as the offline text; any other
                // exception's message is shown as it is.
                if (e.Message.Contains("IMsgStore"))
                {
                    infoForm.doError(StringResources.OFFLINE);
                }
                else
                {
                    infoForm.doError(e.Message);
                }
            }
            finally
            {
                if (mailItem != null)
                {
                    // This releases the caller's COM reference to the mail item, so callers must
                    // not use mailItem after this call returns.
                    Marshal.ReleaseComObject(mailItem);
                }
            }
        }

        static object GetPropertyHelper(object targetObject, string propertyName)
        {
            // InvokeMember on a COM object reads the property by name through late binding, and
            // throws if the item lacks that property.
            return targetObject.GetType().InvokeMember(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, targetObject, null, CultureInfo.CurrentCulture);
        }

        private static string getMailchecksum(string msgid)
        {
            // Returns the SHA-256 digest as lowercase hex: 32 bytes give 64 characters, and a byte
            // 0x0A becomes '0a'.
            string hash = "";
            SHA256 mySHA256 = new SHA256Managed();
            byte[] msgarray = Encoding.UTF8.GetBytes(msgid);
            msgarray = mySHA256.ComputeHash(msgarray);
            mySHA256.Dispose();

            foreach (byte h in msgarray)
            {
                hash += String.Format("{0:x2}", h);
            }

            return hash;
        }

        public static string HeaderString(IRDOMail mailItem)
        {
            return (string)mailItem[TransportMessageHeadersSchema];
        }

        public static ILookup<string, string> HeaderLookup(IRDOMail mailItem, string headerString)
        {
            // Values of a header name that occurs more than once stay grouped in their original
            // order, and names are compared ignoring case.
            return Regex.Matches(headerString, HeaderRegex, RegexOptions.Multiline).Cast<Match>().ToLookup(match => match.Groups["header_key"].Value, match => match.Groups["header_value"].Value, StringComparer.OrdinalIgnoreCase);
        }

        public static string[] Headers(IRDOMail mailItem, string name)
        {
            string headerString = HeaderString(mailItem);
            if (headerString == null)
            {
                // When there is no header block, the result is an empty array, not null.
                return new string[0];
            }

            ILookup<string, string> headers = HeaderLookup(mailItem, headerString);

            // Header names are matched in any letter case, so "delivered-to" is found too.
            if (headers.Contains(name))
            {
                return headers[name].ToArray();
            }

            return new string[0];
        }

        private static string getMessageId(RedemptionCOM.IRDOMail item, bool addReceivedBy)
        {

            // Only the first Delivered-To header counts; without one, the suffix stays an empty
            // string.
            String[] resultHeader = MiteNexHelper.Headers(item, "Delivered-To");

            string deliveredTo = "";

            if (resultHeader != null && resultHeader.Length != 0)
            {
                deliveredTo = resultHeader[0];
            }

            // If this property is null, concatenating it with deliveredTo treats it as an empty
            // string.
            string id = (string)item["http://schemas.microsoft.com/mapi/proptag/0x1035001F"];
            
            if (addReceivedBy)
            {
                return id + deliveredTo;
            }
            return id;
        }

    }

}
