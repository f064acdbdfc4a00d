/*
 * Passes a bill's registered markup to the document formatter, keyed by the lowercase order ID.
 * SaveDocumentToBillRegisteredEvent stores the markup and sets that order's ManualResetEvent.
 * TryAddBillData waits on the same event and copies the stored elements into the document.
 * CleanBillRegisteredEventsAndXElement drops both entries. Because both sides obtain the event
 * through GetOrAdd, either the save or the wait may come first.
 */
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.Resources;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Brarovo.Front.Api.EfstaEs.Services.FormatDocument
{
    internal class FormatDocumentService : IFormatDocumentService
    {
        private const int ToMilliseconds = 1000;
        private readonly IEfstaFactory _efstaFactory;
        /// <summary>
        /// The setting is in seconds, so a setting of 5 gives a 5000 ms wait.
        /// </summary>
        private int BillRegistrationTimeoutMs => 
            SettingsHelpers.GetGuestBillPrintTimeout(_efstaFactory.Register.Settings) * ToMilliseconds;
        
        private readonly ConcurrentDictionary<string, ManualResetEvent> BillRegisteredEvents = 
            new ConcurrentDictionary<string, ManualResetEvent>();
        
        private readonly ConcurrentDictionary<string, XElement> BillRegisteredXElement = 
            new ConcurrentDictionary<string, XElement>();

        public FormatDocumentService(IEfstaFactory efstaFactory)
        {
            _efstaFactory = efstaFactory;
        }
        
        public void SaveDocumentToBillRegisteredEvent(BillTask billTask, Document document)
        {
            // TryAdd keeps the first markup stored for a key, so a second save for the same order
            // before cleanup does not replace it.
            BillRegisteredXElement.TryAdd(billTask.OrderId.ToString().ToLower(), document.Markup);
            BillRegisteredEvents.GetOrAdd(billTask.OrderId.ToString().ToLower(), _ =>
            {
                return new ManualResetEvent(false);
            }).Set();
        }

        public void TryAddBillData((Guid, Document) arg, string orderIdStr)
        {
            foreach (var el in arg.Item2.Markup.Elements("section"))
            {
                if (el.Attribute("name")?.Value != "efsta_data")
                {
                    continue;
                }

                var ready = BillRegisteredEvents.GetOrAdd(orderIdStr, _ => new ManualResetEvent(false));

                // After a timeout, the loop breaks, so any later efsta_data sections in the
                // document are left without bill data.
                if (!ready.WaitOne(BillRegistrationTimeoutMs))
                {
                    PluginContext.Log.Warn("Timeout occurred while waiting for bill registration event for OrderId: " +
                                           orderIdStr + ". Data might be incomplete.");
                    PluginContext.Operations.AddWarningMessage(EfstaEsResources.TimeoutOccurred, EfstaEsFactory.CodeName);
                    break;
                }

                // Resetting makes any later wait on this key block until the event is set again.
                ready.Reset();

                // Each AddAfterSelf inserts directly after the section. Inserting in reverse
                // therefore keeps the original order: for A, B, C, the code inserts C, then B
                // before C, then A before B.
                foreach (var billElement in BillRegisteredXElement[orderIdStr].Elements().Reverse())
                {
                    el.AddAfterSelf(billElement);
                }
            }
        }

        /// <summary>
        /// Both removals are TryRemove, so cleanup with an unknown or empty ID does nothing.
        /// </summary>
        public void CleanBillRegisteredEventsAndXElement(string orderIdStr)
        {
            BillRegisteredEvents.TryRemove(orderIdStr, out _);
            BillRegisteredXElement.TryRemove(orderIdStr, out _);
        }
    }
}
