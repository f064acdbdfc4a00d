/*
 * Base class for factories that turn one kind of order item into PositionLine entries for the
 * fiscal protocol. It supplies the tax group lookup and, optionally, a ModifierPositionFactory
 * that subclasses use for modifier lines.
 */
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.EfstaEs.Services.TransactionFactory.ItemFactory
{
    internal abstract class BaseItemFactory<T> : IItemFactory<T> where T: class
    {
        private readonly IEfstaFactory _efstaFactory;
        protected readonly IItemFactory<IEnumerable<IOrderModifierItem>> _modifierPositionFactory;

        public BaseItemFactory(IEfstaFactory efstaFactory, bool initializeModifierFactory = true)
        {
            _efstaFactory = efstaFactory;
            // ModifierPositionFactory passes false. Because it derives from this class, creating
            // one inside its own construction would recurse without end.
            if (initializeModifierFactory)
            {
                _modifierPositionFactory = new ModifierPositionFactory(_efstaFactory);
            }
        }

        public abstract IEnumerable<PositionLine> FromOrderItem(T item);

        protected string GetTaxGroup(IProduct product)
        {
            var deviceId = _efstaFactory.DeviceId;

            // The tax group comes from the current cash register's mapping for the product's tax
            // category. SingleOrDefault throws if more than one mapping matches.
            var taxCategoryToFiscalRegisterTaxItem = PluginContext.Operations.GetCashRegisterInfoById(deviceId)
                .TaxCategoryToFiscalRegisterTaxItems
                .Where(t => t.TaxCategoryId == product.TaxCategory?.Id)
                .SingleOrDefault();

            // With no mapping, an exception naming the VAT percent reaches the caller, so one
            // unmapped product stops the whole set of lines being built.
            if (taxCategoryToFiscalRegisterTaxItem == null)
            {
                throw new InvalidOperationException(
                    string.Format(EfstaEsResources.UnknownTaxRateFormat, product.TaxCategory?.VatPercent));
            }

            return taxCategoryToFiscalRegisterTaxItem?.TaxId;
        }
    }
}
