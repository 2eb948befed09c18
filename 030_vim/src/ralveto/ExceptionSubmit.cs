/*
 * Builds crash and info reports and posts them as a URL-encoded form to a crash-report endpoint.
 * doSendReport and SendReport pick a subject and run Send either on a thread-pool thread or
 * inline. Send can append a size-limited log, fills in a default subject and device id, masks
 * form-breaking characters in the body and makes one request whose failures are only logged.
 * TrimText and logAppendFile shrink long logs into a head and a tail joined by a dotted marker
 * line, and FindEOL moves the cut point to just past a line break.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace ralveto
{
    public class ExceptionSubmit
    {
        /// <summary>
        /// Paired by index with reserverStr: each character here is replaced by the percent-escape
        /// at the same position in the other array, so &amp; becomes %26.
        /// </summary>
        private static readonly char[] reserverChars = { '%', '&', '?', '+' };
        private static readonly string[] reserverStr = { "%25", "%26", "%3F", "%2B" };
        private const int defaultHeaderSize = 1024;

        /// <summary>
        /// find EOL distance
        /// </summary>
        /// <param name="pos">if true, pos = pos + EOL</param>
        private static bool FindEOL(StringBuilder fullLog, ref int pos)
        {
            // Searches forward from pos for Environment.NewLine and gives up once the scanned
            // offset reaches 100. On a match pos moves past the line break: with a one-character
            // newline at index 1030 and pos 1024, pos becomes 1031. Without a match pos is left
            // unchanged and false is returned.
            int retry_count = 100;
            int index = 0;
            while (true)
            {
                bool fillMatch = true;
                for (int j = 0; j < Environment.NewLine.Length; j++)
                    if (fullLog[j + index + pos] != Environment.NewLine[j])
                    {
                        fillMatch = false;
                        break;
                    }
                // The offset advances by the newline's length after every test, so with a
                // two-character newline only every second position is compared.
                index += Environment.NewLine.Length;
                if (fillMatch)
                {
                    pos = pos + index;
                    return true;
                }
                if (index >= retry_count)
                    return false;
            }
        }

        public static void TrimText(StringBuilder fullLog, StringBuilder body, int maxLogSize, string importantText)
        {
            TrimText(fullLog, body, maxLogSize, defaultHeaderSize, importantText);
        }

        /// <summary>
        /// When fullLog exceeds maxLogSize, body receives the first header_size characters
        /// (extended to the next line break), a dotted marker and a blank line, then the last
        /// characters, so that head and tail together total maxLogSize. Otherwise the whole log is
        /// copied. Example: 5000 characters, limit 2000 and a head ending at 1031 give a tail from
        /// index 4031 of 969 characters. The marker lines come on top of that total.
        /// </summary>
        public static void TrimText(StringBuilder fullLog, StringBuilder body, int maxLogSize, int header_size = defaultHeaderSize, string importantText = null)
        {
            if (fullLog.Length > maxLogSize)
            {
                // Moves the head's end past the nearest line break so the head ends on a whole
                // line. The return value is ignored, so the original length stays when no break is
                // near.
                FindEOL(fullLog, ref header_size);
                body.Append(fullLog.ToString(0, header_size));
                body.AppendLine(".........");
                body.AppendLine();
                // Uses the adjusted header_size, so a longer head shortens the tail by the same
                // amount.
                int test = fullLog.Length - (maxLogSize - header_size);
                body.Append(fullLog.ToString(test, fullLog.Length - test));
            }
            else
                body.Append(fullLog);
        }

        public static int logAppendFile(string path, int startPos, StringBuilder body, int maxLogSize)
        {
            try
            {
                // FileShare.ReadWrite lets the log be read while another writer still has it open.
                using (var fs = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    var sr = new System.IO.StreamReader(fs);
                    body.AppendLine(Environment.NewLine + "Editor log:" + Environment.NewLine);
                    if (startPos > 0)
                        body.AppendLine("......");

                    // Set before the first read, so the StreamReader's buffer starts at startPos
                    // and the bytes before it are skipped.
                    fs.Position = startPos;
                    StringBuilder cut_sb = new StringBuilder(sr.ReadToEnd());
                    TrimText(cut_sb, body, maxLogSize, defaultHeaderSize, null);
                    // Returns startPos plus the number of characters read, not bytes, counted
                    // before any trimming.
                    return startPos + cut_sb.Length;
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("WARN : logAppendFile : [{0}]", ex.Message);
            }
            // Any failure is logged as a warning and yields 0.
            return 0;
        }

        private static string GetMaskedString(string str)
        {
            int i = 0;
            // Null and empty strings are returned as they are.
            if (string.IsNullOrEmpty(str))
                return str;
            while (true)
            {
                // Replaces each reserved character in place, so a+b%c becomes a%2Bb%25c.
                i = str.IndexOfAny(reserverChars, i);
                if (i < 0)
                    break;

                var c = str[i];
                var j = Array.IndexOf(reserverChars, c);
                str = str.Remove(i, 1);
                str = str.Insert(i, reserverStr[j]);
                // Skips past the inserted escape so that its own % is not encoded again.
                i += reserverStr[j].Length;
            }

            return str;
        }

        public static bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a server certificate only when the TLS handshake reported no policy errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public static void doSendReport(string productName, StringBuilder error_sb, bool isInfo, bool async = true)
        {
            // Info reports get a subject built with isInfo true, which uses the word error. For
            // any other report the null subject makes Send fall back to a subject with the word
            // bug.
            string report_subject = isInfo ? MakeSubjectString(productName, true) : null;

            // dispatch the report to the server 
            WaitCallback dispatchReportCallback = delegate { Send(report_subject, error_sb.ToString(), productName, null, null, true); };
            // error_sb is read only when the callback runs. With async true, any text appended to
            // it before the pool thread starts is included.
            if (async)
                System.Threading.ThreadPool.QueueUserWorkItem(dispatchReportCallback);
            else
                dispatchReportCallback(null);
        }

        public static string MakeSubjectString(string product, bool isInfo = false)
        {
            // Gives v5, the web version, the product, then bug or error and report from the user.
            // The user name is appended separately because reading it can throw; in that case the
            // subject ends with from.
            string subject = string.Format("v5 {2} {0} {1} report from ", product, isInfo ? "error" : "bug", Utils.ProductVerWeb);
            try
            {
                subject += Environment.UserName;
            }
            catch (Exception)
            { }
            return subject;
        }

        public static void Send(string subject, string body, string product=null, string version = null, string deviceId = null, bool attachLogs = false)
        {
            string dbg_suffix = "auto.";

            if (attachLogs)
            {
                try
                {
                    StringBuilder full_log = new StringBuilder();
                    full_log.Append("\nLog :");
                    full_log.Append(Environment.NewLine);
                    // The log text is built in its own builder and appended to body only after
                    // FullLogLimited returns, so if it throws the report still goes out without a
                    // log.
                    amazon.lib.Log.FullLogLimited(full_log, 65536, body, amazon.lib.Log.LineMarker);
                    body += full_log.ToString();
                }
                catch(Exception ex)
                {
                    amazon.lib.Log.Write(string.Format("exception during attach log ({0})", ex));
                }
            }
            if (string.IsNullOrEmpty(subject))
                subject = MakeSubjectString(product);

            // A null id, or one shorter than 4 characters, is replaced by the configured device
            // id, or by unknown when reading the configuration throws.
            if (deviceId == null || deviceId.Length < 4)
            { 
                try
                {
                    deviceId = Utils.GlobalConfig.DeviceId;
                }
                catch
                {
                    deviceId = "unknown";
                }
            }

            // Fixed to true, so the request below always runs synchronously on the calling thread
            // and the asynchronous branch is not taken.
            bool isSync = true;

            Action<IWebRequestSimpleWrap> bugReportSended = delegate(IWebRequestSimpleWrap _req)
            {
                // On success the response bytes are decoded as UTF-8. On failure only the
                // exception message is logged, and nothing is retried.
                if (string.IsNullOrEmpty(_req.ExceptionMessage))
                {
                    var responseContent = System.Text.Encoding.UTF8.GetString(_req.ResponceData, 0, _req.ResponceData.Length);
                }
                else
                {
                    amazon.lib.Log.Write(_req.ExceptionMessage);
                }
            };

            var url = string.Format("https://api.{0}crashreports.example/{1}/stats/session/crash", dbg_suffix, "v5");
            // The setting BELDELIN_CRASH_URL (environment), when set, is the crash server's address instead.
            var crashServer = Environment.GetEnvironmentVariable("BELDELIN_CRASH_URL");
            // A configured base address loses its trailing slashes before the fixed path is
            // appended, so values with or without a final / give the same URL.
            if (!string.IsNullOrEmpty(crashServer))
                url = crashServer.TrimEnd('/') + "/v5/stats/session/crash";
            // Only the body passes through GetMaskedString; subject and deviceId go into the form
            // unchanged.
            var postData = string.Format("subject={0}&dump={1}&device_id={2}", subject, GetMaskedString(body), deviceId);

            try
            {
                IWebRequestSimpleWrap req = WebRequestSimpleFactory.New();
                req.Url = url;
                req.Timeout = 10000;
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentData = System.Text.Encoding.UTF8.GetBytes(postData);
                req.KeepAlive = true;
                req.UserAgent = Utils.UserAgent;

                if (!isSync)
                {
                    req.RequestAsync(delegate (IWebRequestSimpleWrap _req)
                    {
                        bugReportSended(_req);
                    });
                }
                else
                {
                    var resp = req.RequestSync();
                    bugReportSended(resp);
                }
            }
            catch (Exception ex)
            {
                // Errors while building or sending the request are logged by message and not
                // rethrown to the caller.
                amazon.lib.Log.Write(ex.Message);
            }
        }
		
		public static void SendReport(string error_string, bool isInfo)
		{
            // Works like doSendReport with a fixed product string, but the send is always queued
            // on the thread pool.
            string product = "Navis ";
            string report_subject = isInfo ? MakeSubjectString(product, true) : null;

			// dispatch the report to the server 
			
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback((_state) => { Send(report_subject, error_string.ToString(), product, null, null, true); }));
		}
    }
}
