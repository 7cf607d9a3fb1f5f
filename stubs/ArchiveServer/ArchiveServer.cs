// Stand-in for the company's mail archive server, which cannot be had here: it speaks the archive
// protocol over HttpListener and keeps the records of an archive.json in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using TelviTo;

namespace ArchiveServer
{
    public class ArchiveServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly string credentials;
        readonly List<MiteNexMail> mails;
        readonly HashSet<string> sessions = new HashSet<string>();

        public ArchiveServer(string prefix, string user, string password, List<MiteNexMail> mails)
        {
            listener.Prefixes.Add(prefix);
            credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            this.mails = mails;
        }

        public static void Main(string[] args)
        {
            var mails = JsonConvert.DeserializeObject<List<MiteNexMail>>(File.ReadAllText(args[3]));
            new ArchiveServer(args[0], args[1], args[2], mails).Start();
            Console.WriteLine("Archive server stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    using (context.Response) Handle(context.Request, context.Response);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string command = request.Url.Segments.Last().TrimEnd('/');
            string session = request.Cookies["session"]?.Value;
            if (command == "connect")
            {
                if (request.Headers["Authorization"] != credentials) { response.StatusCode = 401; return; }
                session = Guid.NewGuid().ToString("N");
                sessions.Add(session);
                response.SetCookie(new Cookie("session", session, "/"));
                Write(response, "true");
                return;
            }
            if (session == null || !sessions.Contains(session)) { response.StatusCode = 401; return; }
            if (command == "disconnect") { sessions.Remove(session); Write(response, "true"); return; }
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            if (command == "searchMail") { Write(response, JsonConvert.SerializeObject(Search(JsonConvert.DeserializeObject<SearchTypes>(body)))); return; }
            var dao = JsonConvert.DeserializeObject<MiteNexMailDAO>(body);
            var mail = mails.FirstOrDefault(m => m.id == dao.id && m.archiveTimestamp == dao.archiveTs);
            int status;
            switch (command)
            {
                case "markDeletion": status = mail != null ? 1 : -1; break;
                case "undoDeletion": status = mail != null && mail.status != 0 ? 0 : -1; break;
                case "skipDeadLine": status = mail != null && mail.status == 1 ? 2 : -1; break;
                default: response.StatusCode = 404; return;
            }
            if (status >= 0) mail.status = status;
            Write(response, status >= 0 ? "true" : "false");
        }

        MiteNexResult Search(SearchTypes search)
        {
            var clauses = Regex.Matches(search.searchString ?? "", "(\\w+):\"((?:[^\"\\\\]|\\\\.)*)\"").Cast<Match>()
                .Select(m => new { field = typeof(MiteNexMail).GetProperty(m.Groups[1].Value), value = Regex.Replace(m.Groups[2].Value, "\\\\(.)", "$1") }).ToList();
            var hits = mails.Where(mail => clauses.All(c => c.field != null && Values(c.field.GetValue(mail)).Any(v => string.Equals(v, c.value, StringComparison.OrdinalIgnoreCase)))).ToList();
            var result = new MiteNexResult { totalHits = hits.Count };
            if (!search.countOnly)
            {
                result.resultMails = hits.ToDictionary(m => m.id);
                if (hits.Count > 0) result.lastScore = new ScoreDoc { score = 1, doc = mails.IndexOf(hits.Last()) };
            }
            return result;
        }

        static IEnumerable<string> Values(object value)
        {
            if (value is IEnumerable list && !(value is string)) return list.Cast<object>().Select(v => v?.ToString());
            return new[] { value?.ToString() };
        }

        static void Write(HttpListenerResponse response, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = "application/json; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
