using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace TelviTo
{
    /// <summary>
    /// Client for the archive server's JSON API. Every request carries Basic credentials built from
    /// username and password, and one cookie container is shared by all requests so a session set
    /// by connect is reused.
    /// </summary>
    internal class MiteNexApi
    {
        private string apiUrl = "";

        private CookieContainer cookieJar = new CookieContainer();
        public string username { get; set; }
        public string password { get; set; }

        private Encoding defaultEncoding = System.Text.Encoding.GetEncoding("UTF-8");

        public void setApiUrl(string url)
        {
            apiUrl = url;
        }

        /// <summary>
        /// Set by connect and disconnect and also settable from outside. postCommand reads it to
        /// decide whether to call connect first.
        /// </summary>
        private bool connected;
        public void setConnected(bool connected)
        {
            this.connected = connected;
        }
        public bool isConnected()
        {
            return connected;
        }

        /// <summary>
        /// Calls the connect endpoint and reads the body only to drain the response. GetResponse
        /// throws a WebException on most non-2xx statuses, so the else branch only sees other
        /// non-OK codes.
        /// </summary>
        public void connect()
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(apiUrl + "connect/");
            httpWebRequest.CookieContainer = cookieJar;
            setCredentials(httpWebRequest);

            HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            if(httpResponse.StatusCode == HttpStatusCode.OK)
            {
                using (Stream resStream = httpResponse.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(resStream, System.Text.Encoding.UTF8);
                    reader.ReadToEnd();
                }
                connected = true;
            }
            else
            {
                throw new Exception("Anmeldung fehlgeschlagen");
            }
        }

        /// <summary>
        /// Clears the connected flag on both paths, so the next post calls connect again even when
        /// logout failed.
        /// </summary>
        public void disconnect()
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(apiUrl + "disconnect/");
            httpWebRequest.CookieContainer = cookieJar;
            setCredentials(httpWebRequest);

            HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            if (httpResponse.StatusCode == HttpStatusCode.OK)
            {
                using (Stream resStream = httpResponse.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(resStream, System.Text.Encoding.UTF8);
                    reader.ReadToEnd();
                }
                connected = false;
            }
            else
            {
                connected = false;
                throw new Exception("Abmeldung fehlgeschlagen");
            }
        }

        /// <summary>
        /// Credentials are encoded as UTF-8 and sent on every request. For example user "a" with
        /// password "b" gives "Basic YTpi". A null username or password becomes an empty string
        /// during concatenation.
        /// </summary>
        private void setCredentials(HttpWebRequest httpWebRequest)
        {
            string strToEncode = username + ":" + password;
            string encoded = Convert.ToBase64String(defaultEncoding.GetBytes(strToEncode));
            httpWebRequest.Headers.Add("Authorization", "Basic " + encoded);
            httpWebRequest.PreAuthenticate = true;
        }

        /// <summary>
        /// Connects lazily before the first post. A failed connect throws here, and the request is
        /// never sent.
        /// </summary>
        private void checkConnected(HttpWebRequest httpWebRequest)
        {
            if (connected)
            {
                httpWebRequest.CookieContainer = cookieJar;
            }
            else
            {
                connect();
                httpWebRequest.CookieContainer = cookieJar;
            }
        }

        /// <summary>
        /// Sends the query as search type 4 with TypeNameHandling.All, so the JSON includes $type
        /// entries that the server has to accept. emptyResult is returned when the server does not
        /// answer with OK.
        /// </summary>
        public MiteNexResult searchMail(string query)
        {
            string postURL = apiUrl + "searchMail";
            SearchTypes search = new SearchTypes();
            MiteNexResult emptyResult = new MiteNexResult();
            search.searchString = query;

            string jsonString = JsonConvert.SerializeObject(search, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All });

            jsonString = postCommand(postURL, jsonString);

            return jsonString == null ? emptyResult : JsonConvert.DeserializeObject<MiteNexResult>(jsonString);

        }

        /// <summary>
        /// posts json data to the given url and returns the response body
        /// </summary>
        /// <param name="jsonData">the json string to post</param>
        /// <returns>the response body, or null if the server did not answer with OK</returns>
        private string postCommand(string URL, string jsonData)
        {
            // The cookie container has to be attached before GetRequestStream, because the request
            // is fixed once its stream is opened.
            HttpWebResponse httpResponse;
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(URL);
            checkConnected(httpWebRequest);

            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";

            UTF8Encoding encoding = new UTF8Encoding();
            var byteData = encoding.GetBytes(jsonData);
            // ContentLength counts UTF-8 bytes, not characters. For example "ä" is 1 character but
            // 2 bytes.
            httpWebRequest.ContentLength = byteData.Length;

            // Stays null unless the status is OK. Callers then return false or an empty result.
            string strResponse = null;
            using (Stream reqStream = httpWebRequest.GetRequestStream())
            {
                reqStream.Write(byteData, 0, byteData.Length);
                reqStream.Flush();
            }

            httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            if (httpResponse.StatusCode == HttpStatusCode.OK)
            {
                using (Stream resStream = httpResponse.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(resStream, System.Text.Encoding.UTF8);
                    strResponse = reader.ReadToEnd();
                }
            }

            return strResponse;
        }

        /// <summary>
        /// post a json object that contains an email id to mark this email as deleted in the mailstore
        /// </summary>
        /// <param name="email">the email, serialized into json before posting</param>
        /// <returns>true if the mail is marked for deletion</returns>
        public bool markDeletion(MiteNexMailDAO email)
        {
            string postURL = apiUrl + "markDeletion";

            // Serializes both id and archiveTs, and the server reads the mail identity from them.
            // The same shape is used by undoDeletion and skipDeadLine.
            string jsonString = JsonConvert.SerializeObject(email);
            jsonString = postCommand(postURL, jsonString);

            return jsonString != null && JsonConvert.DeserializeObject<bool>(jsonString);
        }

        /// <summary>
        /// post a json object that contains an email id to unmark this email from deletion in the mailstore
        /// </summary>
        /// <param name="email">the email, serialized into json before posting</param>
        /// <returns>true if the mail is removed from deletion</returns>
        public bool undoDeletion(MiteNexMailDAO email)
        {
            string postURL = apiUrl + "undoDeletion";

            string jsonString = JsonConvert.SerializeObject(email);
            jsonString = postCommand(postURL, jsonString);

            return jsonString != null && JsonConvert.DeserializeObject<bool>(jsonString);
        }

        /// <summary>
        /// post a json object that contains an email id to postpone the deletion of this email
        /// </summary>
        /// <param name="email">the email, serialized into json before posting</param>
        /// <returns>true if the mail is postponed for deletion</returns>
        public bool skipDeadLine(MiteNexMailDAO email)
        {
            string postURL = apiUrl + "skipDeadLine";

            string jsonString = JsonConvert.SerializeObject(email);
            jsonString = postCommand(postURL, jsonString);

            return jsonString != null && JsonConvert.DeserializeObject<bool>(jsonString);
        }
    }

    /// <summary>
    /// Mirrors the server's mail JSON. Property names are lowercase to match the JSON keys and
    /// should not be renamed.
    /// </summary>
    public class MiteNexMail
    {
        public List<string> to { get; set; }
        public List<string> cc { get; set; }
        public List<string> bcc { get; set; }
        public string from { get; set; }
        public string subject { get; set; }
        public string receivedate { get; set; }
        public string contentintro { get; set; }
        public string id { get; set; }
        public string archivedate { get; set; }
        public int attachmentCount { get; set; }
        public int status { get; set; }
        public List<string> attachments { get; set; }
        public long archiveTimestamp { get; set; }
        public int? optionalIndexerStatus { get; set; }
        public string checksum { get; set; }
    }

    public class MiteNexMailDAO
    {
        /// <summary>
        /// email id
        /// </summary>
        public string id { get; set; }
        public long archiveTs { get; set; }
    }

    /// <summary>
    /// Search response. resultMails is keyed by a string taken from the server response.
    /// </summary>
    public class MiteNexResult
    {
        public Dictionary<string, MiteNexMail> resultMails { get; set; }
        public ScoreDoc lastScore { get; set; }
        public int totalHits { get; set; }

        public Dictionary<string, MiteNexMail> getResultMails()
        {
            return resultMails;
        }
    }

    /// <summary>
    /// Paging marker returned by the server. It is a field-only class so Json.NET maps score, doc
    /// and shardIndex directly.
    /// </summary>
    public class ScoreDoc
    {
        public float score;
        public int doc;
        public int shardIndex;
    }

    public class SearchTypes
    {
        /// <summary>
        /// Search type 4 is the default that searchMail sends.
        /// </summary>
        public int type { get; set; } = 4;

        public string searchString { get; set; }

        public bool countOnly { get; set; } = false;

        public MiteNexResult lastResult { get; set; } = null;
    }


}
