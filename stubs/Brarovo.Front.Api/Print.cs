/*
 * Stands in for the front program's API: documents in the front program's printing markup, and
 * printers.
 */
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Print;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Data.Print
{
    /// <summary>
    /// A document in printing markup: a root element whose children are lines ("left", "f0", "f1",
    /// "np", "qrcode", "image" ...) and named sections.
    /// </summary>
    public class Document
    {
        [JsonIgnore]
        public XElement Markup { get; set; }

        /// <summary>
        /// The markup travels as XML text, so a stored document keeps its lines in order.
        /// </summary>
        [JsonProperty("Markup")]
        private string MarkupXml
        {
            get => Markup?.ToString(SaveOptions.DisableFormatting);
            set => Markup = value == null ? null : XElement.Parse(value);
        }
    }

    public interface IPrinterQueueRef
    {
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Text
{
    /// <summary>
    /// Text in printing markup, such as the text printed after a cheque.
    /// </summary>
    public class FormattedText
    {
        public XElement Markup { get; set; } = new XElement("doc");
    }
}

namespace Brarovo.Front.Api.Extensions
{
    public static class DocumentExtensions
    {
        /// <summary>
        /// The document as the printer puts it on paper, one line of text a markup line.
        /// </summary>
        public static string ToText(this Document document)
        {
            var text = new StringBuilder();
            AppendLines(text, document.Markup);
            return text.ToString();
        }

        private static void AppendLines(StringBuilder text, XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "pulse":
                    text.AppendLine("[drawer opened]");
                    return;
                case "np":
                    text.AppendLine();
                    return;
                case "image":
                    text.AppendLine($"[image, {element.Value.Length} base64 chars]");
                    return;
                case "qrcode":
                    text.AppendLine("[QR] " + element.Value);
                    return;
            }
            if (!element.HasElements)
            {
                text.AppendLine(element.Value);
                return;
            }
            foreach (var child in element.Elements())
                AppendLines(text, child);
        }
    }
}
