/*
 * Stands in for the EFR fiscal service: an HTTP server answering the calls the plug-in makes
 * (register, register/void, render/text, find, control/export, cfg, state). Everything it
 * registers is kept in an in-memory journal for the life of the object, across Stop and Start.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EfrService
{
    /// <summary>
    /// One journal record: its kind ("Tra", "Void" or "Aud"), the request and the answer as JSON.
    /// </summary>
    public sealed class JournalEntry
    {
        internal JournalEntry(string kind, JObject request, JObject answer)
        {
            Kind = kind;
            RequestJson = request;
            AnswerJson = answer;
        }

        public string Kind { get; }
        public string Request => RequestJson.ToString(Formatting.None);
        public string Answer => AnswerJson.ToString(Formatting.None);

        internal JObject RequestJson { get; }
        internal JObject AnswerJson { get; }
    }

    public sealed class EfrServer
    {
        public const string Version = "EfrService stand-in 1.0";

        private readonly object sync = new object();
        private readonly List<JournalEntry> journal = new List<JournalEntry>();
        // Counters: "TN <TL>/<TT>" for transaction numbers, "<kind> <TL><TT>" for document numbers.
        private readonly Dictionary<string, int> counters = new Dictionary<string, int>();
        private readonly Dictionary<string, JObject> configs = new Dictionary<string, JObject>();
        private JObject lastConfig;
        private int sequence;
        private string lastSignature = string.Empty;
        private HttpListener listener;
        private Thread thread;

        public EfrServer(bool rnTT = false)
        {
            RnTT = rnTT;
        }

        /// <summary>Answer of GET /cfg?RN=def: whether configurations are kept per "TL_TT" node.</summary>
        public bool RnTT { get; }

        /// <summary>A copy of the journal, oldest entry first.</summary>
        public IReadOnlyList<JournalEntry> Journal
        {
            get
            {
                lock (sync)
                    return journal.ToArray();
            }
        }

        public void Start(int port)
        {
            var current = new HttpListener();
            // Both names of the loopback address, since the plug-in's default host is "localhost".
            current.Prefixes.Add($"http://127.0.0.1:{port}/");
            current.Prefixes.Add($"http://localhost:{port}/");
            current.Start();
            listener = current;
            thread = new Thread(() => Serve(current)) { IsBackground = true };
            thread.Start();
        }

        /// <summary>Closes the listener, so connections are refused until Start is called again.</summary>
        public void Stop()
        {
            if (listener == null)
                return;
            // Stop first: under Mono, Close alone leaves IsListening true.
            listener.Stop();
            listener.Close();
            thread.Join();
            listener = null;
        }

        private void Serve(HttpListener current)
        {
            while (current.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = current.GetContext();
                }
                catch (Exception)
                {
                    continue;
                }

                try
                {
                    var request = context.Request;
                    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    (int status, string type, string text) answer;
                    lock (sync)
                        answer = Answer(request.HttpMethod, request.Url.AbsolutePath.TrimEnd('/'), request.QueryString, body);
                    var data = Encoding.UTF8.GetBytes(answer.text);
                    context.Response.StatusCode = answer.status;
                    context.Response.ContentType = answer.type;
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("EfrService: " + ex.Message);
                    context.Response.Abort();
                }
            }
        }

        private (int, string, string) Answer(string method, string path, NameValueCollection query, string body)
        {
            const string json = "application/json; charset=utf-8";
            switch (method + " " + path)
            {
                case "POST /register":
                    return Json(Register(Parse(body)));
                case "POST /register/void":
                    return Json(Void(Parse(body)));
                case "GET /render/text":
                    var last = journal.LastOrDefault(e => e.Kind != "Aud");
                    return (200, "text/plain; charset=utf-8", last == null ? string.Empty : EfrDocuments.Render(last, ConfigFor(Esr(last))));
                case "GET /find":
                    int.TryParse(new string((query["limit"] ?? "1").TakeWhile(char.IsDigit).ToArray()), out int limit);
                    var found = journal.Where(e => e.Kind != "Aud").Reverse().Take(Math.Max(limit, 1))
                        .Select(e => new JObject { ["ESR"] = Esr(e).DeepClone() });
                    return (200, json, new JArray(found).ToString(Formatting.None));
                case "GET /control/export":
                    if (!DateTime.TryParseExact(query["from"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateFrom) ||
                        !DateTime.TryParseExact(query["till"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTill))
                        return (400, "text/plain; charset=utf-8", "from and till must be yyyy-MM-dd");
                    string rn = query["rn"];
                    var entries = journal.Where(e => e.Kind != "Aud" && (string.IsNullOrEmpty(rn) || NodeOf(Esr(e)) == rn));
                    var cfg = !string.IsNullOrEmpty(rn) && configs.ContainsKey(rn) ? configs[rn] : lastConfig ?? EmptyConfig();
                    return (200, "application/xml", EfrDocuments.Export(entries.ToList(), cfg, dateFrom, dateTill));
                case "GET /cfg":
                    if (query["RN"] == "def")
                        return Json(new JObject { ["RN_TT"] = RnTT, ["Result"] = Ok() });
                    return Json(lastConfig ?? EmptyConfig());
                case "POST /cfg":
                    return Json(Configure(query["RN"] ?? "def", Parse(body)));
                case "GET /state":
                    return Json(new JObject { ["Version"] = Version, ["RN"] = configs.Count == 0 ? "def" : string.Join(",", configs.Keys) });
                default:
                    return (404, "text/plain; charset=utf-8", "Not found: " + method + " " + path);
            }

            (int, string, string) Json(JObject answer)
            {
                bool bad = answer.SelectTokens("$..RC").Any(t => (string)t == "BAD");
                return (bad ? 400 : 200, json, answer.ToString(Formatting.None));
            }
        }

        private JObject Register(JObject body)
        {
            if (body?["Aud"] is JObject)
            {
                var answer = new JObject { ["AuditC"] = new JObject { ["SQ"] = ++sequence, ["Result"] = Ok() } };
                journal.Add(new JournalEntry("Aud", body, answer));
                return answer;
            }

            var esr = (body?["Tra"] as JObject)?["ESR"] as JObject;
            var missing = Missing(esr);
            if (esr?["PosA"] is JArray positions && positions.Count > 0 && string.IsNullOrEmpty((string)esr["T"]))
                missing.Add("T");
            if (missing.Count > 0)
                return new JObject { ["TraC"] = new JObject { ["Result"] = Bad("Missing mandatory field(s): " + string.Join(", ", missing)) } };

            return Fiscalize("Tra", body, (JObject)esr.DeepClone(), KindOf(esr));
        }

        /// <summary>Voids a stored completion; the void gets its own number in the "AN" series.</summary>
        private JObject Void(JObject body)
        {
            var esr = body?["ESR"] as JObject;
            var missing = Missing(esr);
            if (esr != null && string.IsNullOrEmpty((string)esr["FN"]))
                missing.Add("ESR.FN");
            if (missing.Count > 0)
                return new JObject { ["TraC"] = new JObject { ["Result"] = Bad("Missing field(s) of the transaction to void: " + string.Join(", ", missing)) } };

            var echo = (JObject)esr.DeepClone();
            echo["Void"] = true;
            echo["RFN"] = (string)esr["FN"];
            echo["D"] = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            return Fiscalize("Void", body, echo, "AN");
        }

        private JObject Configure(string rn, JObject body)
        {
            if (!(body?["Cfg"] is JObject cfg))
                return new JObject { ["Result"] = Bad("Missing Cfg") };
            cfg = (JObject)cfg.DeepClone();
            foreach (var name in new[] { "Cmp", "Loc", "Trm" })
                if (!(cfg[name] is JObject))
                    cfg[name] = new JObject();
            configs[rn] = cfg;
            lastConfig = cfg;
            return new JObject { ["Result"] = Ok() };
        }

        /// <summary>Numbers, signs and journals a transaction; esr is the receipt echoed back.</summary>
        private JObject Fiscalize(string entryKind, JObject request, JObject esr, string kind)
        {
            string tl = (string)esr["TL"], tt = (string)esr["TT"];
            int sq = ++sequence;
            int tn = Next("TN " + tl + "/" + tt);
            string series = kind + " " + (tl + tt).Replace(" ", string.Empty);
            int dn = Next(series);
            string fn = series + "/" + dn;
            string atcud = Hex(Sha256(series)).Substring(0, 8) + "-" + dn;
            string date = (DateTime.TryParse((string)esr["D"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : DateTime.Now)
                .ToString("s", CultureInfo.InvariantCulture);
            string total = EfrDocuments.Money(esr["T"]);
            esr["TN"] = tn.ToString(CultureInfo.InvariantCulture);
            esr["FN"] = fn;

            string payload = string.Join(";", date, fn, total, tl, tt, tn, (string)esr["RFN"]);
            lastSignature = Convert.ToBase64String(Sha256(lastSignature + "\n" + payload));
            string buyer = (string)(esr["Ctm"] as JObject)?["TaxId"];
            string code = $"A:{(string)ConfigFor(esr)["Cmp"]["TaxId"]}*B:{(string.IsNullOrEmpty(buyer) ? "999999990" : buyer)}*D:{kind}" +
                $"*F:{date.Substring(0, 10).Replace("-", string.Empty)}*G:{fn}*H:{atcud}*O:{total}*Q:{lastSignature.Substring(0, 4)}";

            var fis = new JObject
            {
                ["DN"] = dn,
                ["D"] = date,
                ["Payload"] = payload,
                ["Signature"] = lastSignature,
                ["FN"] = fn,
                ["Code"] = code,
                ["ID"] = sq,
                ["Tag"] = new JArray(new JObject { ["Name"] = "ATCUD", ["Label"] = "ATCUD:", ["Value"] = atcud })
            };
            var answer = new JObject
            {
                ["TraC"] = new JObject { ["SQ"] = sq, ["Result"] = Ok(), ["ESR"] = esr, ["Fis"] = fis, ["Z"] = JValue.CreateNull() }
            };
            journal.Add(new JournalEntry(entryKind, request, answer));
            return answer;
        }

        /// <summary>
        /// Kind of document: the NF text for non-fiscal ones, else NC credit note (negative total
        /// or void flag), CM guest bill (no payments), FT invoice (customer given), FS simplified invoice.
        /// </summary>
        private static string KindOf(JObject esr)
        {
            string nf = (string)esr["NF"];
            if (!string.IsNullOrEmpty(nf))
                return nf;
            if (EfrDocuments.Num(esr["T"]) < 0 || (bool?)esr["Void"] == true)
                return "NC";
            if (!(esr["PayA"] is JArray payments) || payments.Count == 0)
                return "CM";
            return esr["Ctm"] is JObject ? "FT" : "FS";
        }

        private static List<string> Missing(JObject esr)
        {
            if (esr == null)
                return new List<string> { "ESR" };
            return new[] { "TL", "TT" }.Where(name => string.IsNullOrEmpty((string)esr[name])).ToList();
        }

        /// <summary>Reporting node of a receipt, as the plug-in names it when RN_TT is on.</summary>
        private string NodeOf(JObject esr)
        {
            if (!RnTT)
                return "def";
            string tl = (string)esr["TL"];
            return (string.IsNullOrEmpty(tl) ? string.Empty : tl + "_") + (string)esr["TT"];
        }

        private JObject ConfigFor(JObject esr)
        {
            return configs.TryGetValue(NodeOf(esr), out JObject cfg) ? cfg : lastConfig ?? EmptyConfig();
        }

        private int Next(string counter)
        {
            counters.TryGetValue(counter, out int value);
            return counters[counter] = value + 1;
        }

        private static JObject Esr(JournalEntry entry) => (JObject)entry.AnswerJson["TraC"]["ESR"];

        private static JObject EmptyConfig() => new JObject { ["Cmp"] = new JObject(), ["Loc"] = new JObject(), ["Trm"] = new JObject() };

        private static JObject Ok() => new JObject { ["RC"] = "OK" };

        private static JObject Bad(string message) => new JObject { ["RC"] = "BAD", ["ErrorCode"] = 400, ["UserMessage"] = message };

        private static JObject Parse(string text)
        {
            try
            {
                using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                    return JToken.ReadFrom(reader) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static byte[] Sha256(string text)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("X2")));
    }
}
