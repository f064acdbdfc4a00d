/*
 * Makes printable documents from what the EFR renders.
 */
using Brarovo.Front.Api.Data.Print;

namespace Brarovo.Front.Api.EfstaEs.Services.FormatDocument
{
    internal interface IPrintDocumentGenerator
    {
        Document GetDocument();
        void UpdateBodyContent(int copyCounter, Document document);
    }
}
