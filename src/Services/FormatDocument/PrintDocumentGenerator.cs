/*
 * Builds a printable document with a "doc" root from the text returned by the fiscal API's Render
 * call. Each text line becomes one XElement, whose tag is chosen by the directive line just before
 * it. UpdateBodyContent then turns the first element mentioning "Original" into a numbered copy
 * label.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.EfstaEs.Services.LogoManager;

namespace Brarovo.Front.Api.EfstaEs.Services.FormatDocument
{
    internal class PrintDocumentGenerator : IPrintDocumentGenerator
    {
        private const string _copiesContentLabel = "a via";
        private const string _defaultTag = "left";
        private readonly IEfstaAPIService _apiService;

        public PrintDocumentGenerator(
            IEfstaAPIService apiService) 
        {
            _apiService = apiService;
        }
        
        public Document GetDocument()
        {
            return GenerateDocument();
        }

        public void UpdateBodyContent(int copyCounter, Document document)
        {
            foreach (var element in document.Markup.Elements())
            {
                var content = element.Value;

                if (content.IndexOf("Original", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The replacement ignores case and covers every "Original" within that one
                    // element, so copyCounter 2 yields "Copy - 2a via". The break limits the
                    // change to the first matching element.
                    element.Value = Regex.Replace(content, "Original", $"Copy - {copyCounter}{_copiesContentLabel}", RegexOptions.IgnoreCase);
                    break;
                }
            }
        }
        
        private Document GenerateDocument()
        {
            return new Document
            {
                Markup = new XElement("doc",
                    GetRenderFromEfsta()
                )
            };
        }
        
        /// <summary>
        /// This is a lazy iterator. The XElement constructor in GenerateDocument enumerates it, so
        /// Render is called at that point.
        /// </summary>
        private IEnumerable<XElement> GetRenderFromEfsta()
        {
            PluginContext.Log.Info("GetRenderFromEfsta");

            var source = _apiService.Render();
            PluginContext.Log.Info("SourceData: " + source);
            
            // The text is split on '\n' only, so a directive is recognised only if its line has no
            // trailing carriage return.
            var lines = source.Split('\n');
            
            var tag = _defaultTag;
            foreach (var data in lines)
            {
                // Directive lines produce no element and set the tag for the next line only. "@hr"
                // is dropped, and "@i" restores the default. An empty line produces an empty "np"
                // element. For example, "@qr" followed by "abc" yields a qrcode element containing
                // "abc".
                switch (data)
                {
                    case "@hr":
                        continue;
                    case "@h2":
                        tag = "f1";
                        continue;
                    case "@qr":
                        tag = "qrcode";
                        continue;
                    case "@small":
                        tag = "f0";
                        continue;
                    case "@i":
                        tag = _defaultTag;
                        continue;
                    case "":
                        tag = "np";
                        break;
                }

                yield return new XElement(tag, data);
                // The tag resets after every emitted line, so an ordinary line without a directive
                // is tagged "left".
                tag = _defaultTag;
            }
        }
    }
}
