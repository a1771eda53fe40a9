// Stands in for the online translation services TranslatorService calls: Google's
// translate_a/single and translate_a/t, MyMemory's /get, DeepL's /v2/translate and an
// OpenAI-compatible /chat/completions. One HTTP server on 127.0.0.1 answers those request shapes
// and hands the text to Debian's apertium (`apertium -u eng-spa` / `spa-eng`). "auto" as source
// means the installed pair that reaches the target; a pair apertium lacks is an HTTP error.
// Start: mono TranslationServer.exe --port 8765
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Gatitles.Stubs
{
    public static class TranslationServer
    {
        // ISO 639-1 (what the services take) to apertium's three-letter codes.
        private static readonly Dictionary<string, string> Codes = new Dictionary<string, string> { { "en", "eng" }, { "es", "spa" } };
        private static readonly Lazy<string[]> Pairs = new Lazy<string[]>(() =>
            Run("-l", "").Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static void Main(string[] args)
        {
            int at = Array.IndexOf(args, "--port");
            int port = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 8765;
            Start(port);
            Console.WriteLine("Çeviri sunucusu: http://127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private sealed class HttpError : Exception
        {
            public readonly int Status;
            public HttpError(int status, string message) : base(message) { Status = status; }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            string answer;
            try { answer = Json.Serialize(Answer(ctx.Request)); }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = ex is HttpError ? ((HttpError)ex).Status : 500;
                answer = Json.Serialize(new Dictionary<string, object> { { "error", ex.Message } });
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static object Answer(HttpListenerRequest req)
        {
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string path = req.Url.AbsolutePath;
            var q = Form(req.Url.Query.TrimStart('?'));
            string detected;

            if (path == "/translate_a/single")
            {
                string t = Translate(q["q"], q["sl"], q["tl"], out detected);
                return new object[] { new object[] { new object[] { t, q["q"] } }, null, detected };
            }
            if (path == "/translate_a/t")
            {
                string t = Translate(q["q"], q["sl"], q["tl"], out detected);
                return q["sl"] == "auto" ? new object[] { new object[] { t, detected } } : new object[] { t };
            }
            if (path == "/get")
            {
                string[] pair = q["langpair"].Split('|');
                string t = Translate(q["q"], pair[0], pair[1], out detected);
                return new Dictionary<string, object> {
                    { "responseData", new Dictionary<string, object> { { "translatedText", t } } }, { "responseStatus", 200 } };
            }
            if (path == "/v2/translate")
            {
                if (!(req.Headers["Authorization"] ?? "").StartsWith("DeepL-Auth-Key ", StringComparison.Ordinal))
                    throw new HttpError(403, "Authorization missing");
                var f = Form(body);
                string t = Translate(f["text"], f.ContainsKey("source_lang") ? f["source_lang"] : "auto", f["target_lang"], out detected);
                return new Dictionary<string, object> { { "translations", new object[] {
                    new Dictionary<string, object> { { "detected_source_language", detected.ToUpperInvariant() }, { "text", t } } } } };
            }
            if (path.EndsWith("/chat/completions", StringComparison.Ordinal))
            {
                // The target is the language code the system message names ("... into es ...");
                // the text is the last user turn.
                var messages = ((IEnumerable)((IDictionary<string, object>)Json.DeserializeObject(body))["messages"])
                    .Cast<IDictionary<string, object>>().ToList();
                var into = Regex.Match((string)messages.First(m => (string)m["role"] == "system")["content"], @"\binto ([A-Za-z-]+)");
                string t = Translate((string)messages.Last(m => (string)m["role"] == "user")["content"], "auto", into.Groups[1].Value, out detected);
                return new Dictionary<string, object> { { "choices", new object[] { new Dictionary<string, object> {
                    { "index", 0 }, { "message", new Dictionary<string, object> { { "role", "assistant" }, { "content", t } } } } } } };
            }
            throw new HttpError(404, "unknown endpoint " + path);
        }

        private static Dictionary<string, string> Form(string s)
        {
            var d = new Dictionary<string, string>();
            foreach (string part in s.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) d[WebUtility.UrlDecode(part.Substring(0, eq))] = WebUtility.UrlDecode(part.Substring(eq + 1));
            }
            return d;
        }

        private static string Translate(string text, string sl, string tl, out string detected)
        {
            string tgt = Code(tl), src = sl == "auto" ? null : Code(sl);
            string pair = Pairs.Value.FirstOrDefault(p => src != null ? p == src + "-" + tgt : p.EndsWith("-" + tgt, StringComparison.Ordinal));
            if (pair == null) throw new HttpError(400, "unsupported language pair " + sl + "-" + tl);
            string from = pair.Substring(0, pair.IndexOf('-'));
            detected = Codes.FirstOrDefault(c => c.Value == from).Key ?? from;
            return Run("-u " + pair, text).Trim();
        }

        private static string Code(string lang)
        {
            string l = (lang ?? "").ToLowerInvariant();
            int dash = l.IndexOf('-');
            if (dash > 0) l = l.Substring(0, dash);
            string c;
            return Codes.TryGetValue(l, out c) ? c : l;
        }

        private static string Run(string args, string input)
        {
            var psi = new ProcessStartInfo("apertium", args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (var p = Process.Start(psi))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);
                p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new HttpError(500, "apertium exited with " + p.ExitCode);
                return output;
            }
        }
    }
}
