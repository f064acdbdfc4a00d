/*
 * Hands the fiscal data of a registered guest bill to the printed bill that waits for it.
 */
using System;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Print;

namespace Brarovo.Front.Api.EfstaEs.Services.FormatDocument
{
    internal interface IFormatDocumentService
    {
        void SaveDocumentToBillRegisteredEvent(BillTask billTask, Document document);
        void TryAddBillData((Guid, Document) arg, string orderIdStr);
        void CleanBillRegisteredEventsAndXElement(string orderIdStr);
    }
}
