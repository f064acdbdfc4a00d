/*
 * Opens the cash drawer by printing a document whose markup is a single pulse element on the
 * receipt printer, then logs the cashier's name. When no receipt printer is found, nothing happens
 * and no error is raised.
 */
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        public void OpenDrawer(IUser cashier, IViewManager viewManager)
        {
            PluginLog.StartMethod(PluginContext.Log);

            var printer = PluginContext.Operations.TryGetReceiptChequePrinter(true);

            if (printer != null)
            {
                Document document = new Document
                {
                    Markup = new XElement("pulse")
                };

                PluginContext.Operations.Print(printer, document);
                PluginContext.Log.InfoFormat(cashier.Name + " open drawer.");
            }
        }
    }
}
