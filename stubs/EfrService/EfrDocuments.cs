/*
 * Stands in for the EFR fiscal service's documents: the printable text of a registered
 * transaction (GET /render/text) and the SAF-T style export of a period (GET /control/export).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace EfrService
{
    internal static class EfrDocuments
    {
        private const int Width = 42;

        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            ["FS"] = "Simplified invoice",
            ["FT"] = "Invoice",
            ["NC"] = "Credit note",
            ["CM"] = "Guest bill",
            ["AN"] = "Void"
        };

        /// <summary>
        /// Text lines joined by "\n". "@h2", "@small" and "@qr" style the next line only, "@hr" is a
        /// rule and an empty line is a paper feed.
        /// </summary>
        internal static string Render(JournalEntry entry, JObject cfg)
        {
            var traC = (JObject)entry.AnswerJson["TraC"];
            var esr = (JObject)traC["ESR"];
            var fis = (JObject)traC["Fis"];
            var cmp = cfg["Cmp"];
            var loc = cfg["Loc"];
            string fn = Text(fis, "FN");
            var lines = new List<string>();

            Add(lines, "@h2", Text(cmp, "Nam"));
            Add(lines, null, Prefixed("NIF: ", Text(cmp, "TaxId")));
            Add(lines, null, Text(loc, "Adr"));
            Add(lines, null, (Text(loc, "Zip") + " " + Text(loc, "City")).Trim());

            string nf = Text(esr, "NF");
            if (nf.Length > 0)
            {
                lines.Add("@hr");
                Add(lines, "@h2", nf);
                Add(lines, null, fn);
                Add(lines, null, "Date: " + Text(fis, "D").Replace('T', ' '));
                Add(lines, null, Prefixed("Operator: ", Text(esr, "OprN")));
                Payments(lines, esr);
                lines.Add(string.Empty);
                return string.Join("\n", lines);
            }

            Add(lines, null, Prefixed("TP: ", Text(esr, "TP")));
            lines.Add("@hr");
            Add(lines, "@h2", Titles.TryGetValue(KindOf(fn), out string title) ? title : KindOf(fn));
            Add(lines, null, fn);
            lines.Add("Original");
            string voidedDN = entry.Kind == "Void" ? Text(entry.RequestJson["Fis"], "DN") : string.Empty;
            Add(lines, null, Prefixed("Ref: ", Text(esr, "RFN")) + Prefixed(" DN ", voidedDN));
            Add(lines, null, Prefixed("Reason: ", Text(esr, "Rsn")));

            lines.Add("@hr");
            var positions = (esr["PosA"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            foreach (var pos in positions)
            {
                string type = Text(pos, "_");
                string left = Text(pos, "Dsc");
                if (type == "Mod")
                    left = "  " + left + Prefixed(" ", Text(pos, "Prc")) + (Text(pos, "Prc").Length > 0 ? "%" : string.Empty);
                else if (type == "Pos" && Text(pos, "Qty").Length > 0)
                    left = Num(pos["Qty"]).ToString("0.###", CultureInfo.InvariantCulture) + " x " + left;
                Add(lines, null, Columns(left, Money(pos["Amt"])));
            }

            lines.Add("@hr");
            Add(lines, "@h2", Columns("TOTAL", Money(esr["T"])));
            if (esr["TaxA"] is JArray taxes && taxes.Count > 0)
            {
                foreach (var tax in taxes.OfType<JObject>())
                    Add(lines, null, Columns($"Tax {Text(tax, "TaxG")} {Text(tax, "Prc")}% of {Money(tax["Net"])}", Money(tax["TAmt"])));
            }
            else
            {
                // A "Mod" line has no group of its own and counts in the group of its position (same PN).
                string GroupOf(JObject line) => Text(line, "TaxG").Length > 0 ? Text(line, "TaxG")
                    : Text(positions.FirstOrDefault(p => Text(p, "_") == "Pos" && Text(p, "PN") == Text(line, "PN")), "TaxG");
                foreach (var group in positions.GroupBy(GroupOf).Where(g => g.Key.Length > 0))
                    Add(lines, null, Columns("Tax group " + group.Key, group.Sum(p => Num(p["Amt"])).ToString("0.00", CultureInfo.InvariantCulture)));
            }

            Payments(lines, esr);

            if (esr["Ctm"] is JObject customer)
            {
                lines.Add("@hr");
                Add(lines, null, Prefixed("Customer: ", Text(customer, "Nam")));
                Add(lines, null, Prefixed("NIF: ", Text(customer, "TaxId")));
                Add(lines, null, Text(customer, "Adr"));
                Add(lines, null, (Text(customer, "Zip") + " " + Text(customer, "City")).Trim());
            }

            lines.Add("@hr");
            Add(lines, "@small", "Document: " + fn);
            Add(lines, "@small", "ATCUD: " + Text(fis["Tag"]?.First, "Value"));
            Add(lines, "@small", "Date: " + Text(fis, "D").Replace('T', ' '));
            Add(lines, "@small", "Signature: " + Text(fis, "Signature").Substring(0, 4));
            Add(lines, "@qr", Text(fis, "Code"));
            lines.Add(string.Empty);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// AuditFile with the company header and one SalesInvoices entry per fiscal transaction or
        /// void whose date lies in [from, till], both days included.
        /// </summary>
        internal static string Export(List<JournalEntry> entries, JObject cfg, DateTime from, DateTime till)
        {
            var cmp = cfg["Cmp"];
            var answers = entries.Select(e => (JObject)e.AnswerJson["TraC"]).Where(a => Text(a["ESR"], "NF").Length == 0).ToList();
            var voided = new HashSet<string>(entries.Where(e => e.Kind == "Void").Select(e => Text(e.AnswerJson["TraC"]["ESR"], "RFN")));
            var invoices = answers
                .Where(a => DateTime.Parse(Text(a["Fis"], "D"), CultureInfo.InvariantCulture).Date >= from.Date &&
                            DateTime.Parse(Text(a["Fis"], "D"), CultureInfo.InvariantCulture).Date <= till.Date)
                .Select(Invoice)
                .ToList();

            XElement Invoice(JObject traC)
            {
                var esr = traC["ESR"];
                var fis = traC["Fis"];
                string fn = Text(fis, "FN");
                return new XElement("Invoice",
                    new XElement("InvoiceNo", fn),
                    new XElement("ATCUD", Text(fis["Tag"]?.First, "Value")),
                    new XElement("DocumentNumber", Text(fis, "DN")),
                    new XElement("InvoiceStatus", voided.Contains(fn) ? "A" : "N"),
                    new XElement("Hash", Text(fis, "Signature")),
                    new XElement("InvoiceDate", Text(fis, "D").Substring(0, 10)),
                    new XElement("InvoiceType", KindOf(fn)),
                    new XElement("SystemEntryDate", Text(fis, "D")),
                    new XElement("TransactionPoint", Text(esr, "TP")),
                    Optional("Reference", Text(esr, "RFN")),
                    Optional("CustomerTaxID", Text(esr["Ctm"], "TaxId")),
                    (esr["PosA"] as JArray)?.OfType<JObject>().Select((pos, i) => new XElement("Line",
                        new XElement("LineNumber", i + 1),
                        new XElement("LineType", Text(pos, "_")),
                        new XElement("ProductDescription", Text(pos, "Dsc")),
                        Optional("Quantity", Text(pos, "Qty")),
                        Optional("UnitPrice", Text(pos, "Pri")),
                        Optional("TaxGroup", Text(pos, "TaxG")),
                        new XElement("Amount", Money(pos["Amt"])))),
                    new XElement("DocumentTotals", new XElement("GrossTotal", Money(esr["T"]))));
            }

            var file = new XElement("AuditFile",
                new XElement("Header",
                    new XElement("AuditFileVersion", "1.04_01"),
                    new XElement("CompanyID", Text(cmp, "TaxId")),
                    new XElement("TaxRegistrationNumber", Text(cmp, "TaxId")),
                    new XElement("CompanyName", Text(cmp, "Nam")),
                    new XElement("CompanyAddress",
                        new XElement("AddressDetail", Text(cmp, "Adr")),
                        new XElement("City", Text(cmp, "City")),
                        new XElement("PostalCode", Text(cmp, "Zip")),
                        new XElement("Country", Text(cmp, "Ctry"))),
                    new XElement("FiscalYear", from.Year),
                    new XElement("StartDate", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    new XElement("EndDate", till.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    new XElement("DateCreated", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    new XElement("ProductID", EfrServer.Version)),
                new XElement("SourceDocuments",
                    new XElement("SalesInvoices",
                        new XElement("NumberOfEntries", invoices.Count),
                        invoices)));
            return new XDeclaration("1.0", "UTF-8", null) + "\n" + file;
        }

        internal static decimal Num(JToken token)
        {
            decimal.TryParse((string)token, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value);
            return value;
        }

        internal static string Money(JToken token) => Num(token).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>Document kind of a fiscal number "&lt;kind&gt; &lt;TL&gt;&lt;TT&gt;/&lt;DN&gt;".</summary>
        private static string KindOf(string fn) => fn.Substring(0, Math.Max(0, fn.LastIndexOf(' ')));

        private static string Text(JToken parent, string name) => (string)(parent as JObject)?[name] ?? string.Empty;

        private static XElement Optional(string name, string value) => value.Length > 0 ? new XElement(name, value) : null;

        private static string Prefixed(string prefix, string text) => text.Length > 0 ? prefix + text : string.Empty;

        private static string Columns(string left, string right) => left + new string(' ', Math.Max(1, Width - left.Length - right.Length)) + right;

        /// <summary>PayA lines, change included (it comes as a negative payment).</summary>
        private static void Payments(List<string> lines, JObject esr)
        {
            var payments = (esr["PayA"] as JArray)?.OfType<JObject>().ToList();
            if (payments == null || payments.Count == 0)
                return;
            lines.Add("@hr");
            foreach (var payment in payments)
                Add(lines, null, Columns(Text(payment, "Dsc").Length > 0 ? Text(payment, "Dsc") : Text(payment, "PayG"), Money(payment["Amt"])));
        }

        /// <summary>Adds a line with an optional style directive; blank text adds nothing.</summary>
        private static void Add(List<string> lines, string style, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            if (style != null)
                lines.Add(style);
            lines.Add(text);
        }
    }
}
