/*
 * Builds the request objects sent to the fiscal register: audit records, a configuration merged
 * from restaurant data, shift open and close receipts, a cash payment, order bills, refunds and an
 * X document. Order bills go through GetTransactionPrototype. It first rejects sales whose product
 * has no tax category, then builds one Pos line per sale plus Mod lines for discounts and
 * increases, appends a single tip line and sums the total. Payments and change are attached
 * afterwards. Refunds rebuild positions from the live order if it still exists, otherwise from the
 * stored original transaction, and then compute the tax array from the resulting positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaEs.DAL;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.Exceptions;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.Resources;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.EfstaEs.Services;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol
{
    /// <summary>
    /// Keeps no per-call state beyond the injected services. Product, order and cash-register
    /// lookups all go through PluginContext.Operations.
    /// </summary>
    internal sealed class TransactionFactory : ITransactionFactory
    {
        /// <summary>
        /// Read only in CreateOrderBill, to load the stored original bill for a refund.
        /// </summary>
        private readonly IStorage _storage;
        /// <summary>
        /// Supplies the DeviceId whose cash-register settings map tax categories to fiscal tax ids.
        /// </summary>
        private readonly IEfstaFactory _efstaFactory;
        /// <summary>
        /// Read only for the application version written into Terminal.SoftwareAndVersion.
        /// </summary>
        private readonly IConfigService _configService;

        public TransactionFactory(IStorage storage, IEfstaFactory efstaFactory, IConfigService configService)
        {
            _storage = storage;
            _efstaFactory = efstaFactory;
            _configService = configService;
        }

        /// <summary>
        /// Description is used as a composite format string filled from descriptionParams.
        /// string.Format throws FormatException if it references more arguments than are passed. A
        /// null user leaves both operator fields null.
        /// </summary>
        public Audit CreateAudit(AuditEvent auditEvent, IUser user, params object[] descriptionParams)
        {
            var result = new Audit
            {
                Code = auditEvent.Code,
                Title = auditEvent.Title,
                Dsc = string.Format(auditEvent.Description, descriptionParams),
                DateTime = auditEvent.DateTime,
                OperatorId = user?.Code,
                OperatorName = user?.Name
            };
            return result;
        }

        /// <summary>
        /// Each field takes the restaurant value when it is non-empty and otherwise keeps the
        /// current one. Company Address, City and Postcode fall back to the current Store values,
        /// not the Company values. Labels and Company.Info are copied as they are.
        /// currentConfiguration and its Company, Store and Terminal must be non-null, or a
        /// NullReferenceException follows.
        /// </summary>
        public Configuration CreateConfiguration(Configuration currentConfiguration)
        {
            return new Configuration
            {
                Company = new Company
                {
                    Name = ConfigurationValue(RestaurantInfoManager.GetCompanyName(), currentConfiguration.Company.Name),
					Country = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddressDetailed?.Country, currentConfiguration.Company.Country),
                    TaxId =
                        ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.TaxId, currentConfiguration.Company.TaxId)?.Replace("PT", string.Empty),
                    CodeNaf = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.AccountingReasonCode, currentConfiguration.Company.CodeNaf),
                    Label = currentConfiguration.Company.Label,
                    Address =
                        ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddress, currentConfiguration.Store.Address),
                    City = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddressDetailed?.City, currentConfiguration.Store.City),
                    Postcode = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddressDetailed?.ZipCode, currentConfiguration.Store.Postcode),
                    Info = currentConfiguration.Company.Info
                },
                Store = new Location
                {
                    TransactionLocation = ConfigurationValue(RestaurantInfoManager.TransactionLocation, currentConfiguration.Store.TransactionLocation),
                    Address =
                        ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddress, currentConfiguration.Store.Address),
                    Postcode =
                        ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddressDetailed?.ZipCode , currentConfiguration.Store.Postcode),
                    City = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddressDetailed?.City, currentConfiguration.Store.City),
                    NumberSiret =
                        ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.RegistrationNumber, currentConfiguration.Store.NumberSiret),
                    Label = currentConfiguration.Store.Label
                },
                Terminal = new Terminal
                {
                    TransactionTerminal = ConfigurationValue(RestaurantInfoManager.TransactionTerminal, currentConfiguration.Terminal.TransactionTerminal),
                    SoftwareAndVersion = $"TalrodexPOS v. {_configService.Config.LastAppVersion}"
                }
            };
        }

        /// <summary>
        /// A null cashier leaves the operator code, name and NIF null.
        /// </summary>
        public Transaction CreateCafeSessionOpenedTransaction(IUser cashier)
        {
            return new Transaction
            {
                SimpleReceipt = new SimpleReceipt
                {
                    NonFiscal = "Start of Shift",
                    DateTime = DateTime.Now.ToSortableString(),
                    OperatorId = cashier?.Code,
                    OperatorName = cashier?.Name,
                    OperatorNIF = cashier?.TaxpayerId
                }
            };
        }

        /// <summary>
        /// Only the non-fiscal marker is set; this receipt carries no date, operator or payments.
        /// </summary>
        public Transaction CreateCafeSessionClosedTransaction() =>
            new Transaction
            {
                SimpleReceipt = new SimpleReceipt
                {
                    NonFiscal = "Z"
                }
            };

        /// <summary>
        /// Always a single payment described as "Cash", whatever medium was used.
        /// </summary>
        public Transaction CreatePaymentTransaction(decimal paymentAmount)
        {
            return new Transaction
            {
                SimpleReceipt = new SimpleReceipt
                {
                    NonFiscal = "Pay",
                    Payments = new List<Payment>
                    {
                        new Payment
                        {
                            Description = "Cash",
                            Amount = paymentAmount.ToMoneyString()
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Payments are attached after the prototype, and customer data last. FillCustomerData can
        /// still throw for an invalid NIF after the positions and payments are built.
        /// </summary>
        public Transaction CreateOrderTransaction(ChequeTask chequeTask, IOrder order, CashRegisterSettings settings)
        {            
            var transaction = GetTransactionPrototype(order, chequeTask);
            transaction.SimpleReceipt.Payments = GetPayments(chequeTask);
            transaction.SimpleReceipt.CustomerData = FillCustomerData(chequeTask?.CustomerDetailsInfo);

            return transaction;
        }

        /// <summary>
        /// Sums all donations into one Tip line in tax group "E", e.g. 1.50 + 2.00 gives a single
        /// 3.50 line. Nothing is added when the sum is zero or negative. Tip lines raise the
        /// receipt Total but are not counted in PositionsCount, which counts only Pos lines.
        /// </summary>
        private void AddTips(IOrder order, List<PositionLine> positions)
        {
            var donations = order.Donations.Sum(d => d.Sum);

            if (donations <= 0)
                return;

            var donation = new PositionLine
            {
                Amount = donations.ToMoneyString(),

                Description = EfstaEsResources.Tips,
                TaxGroup = "E",
                Type = PositionType.Tip
            };

            positions.Add(donation);
        }

        /// <summary>
        /// Uses the live order when TryGetOrderById finds it, otherwise reconstructs positions from
        /// the original transaction. Total is then overwritten with ResultSum, replacing the
        /// positions sum (which includes tips). The tax array is computed after InvertTransaction,
        /// so it is derived from the positions as that call leaves them.
        /// </summary>
        public Transaction CreateRefundBill(ChequeTask chequeTask, TransactionInfo transactionInfo, string reason)
        {
            var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);

            Transaction transaction = null;
            if (order != null)
            {
                transaction = GetTransactionPrototype(order, chequeTask);
            }
            else
            {
                transaction = GetRefundTransactionFromOriginal(chequeTask, transactionInfo);            
            }

            transaction.SimpleReceipt.Payments = GetPayments(chequeTask);
            transaction.SimpleReceipt.CustomerData = transactionInfo.CustomerData;
            transaction.SimpleReceipt.Total = chequeTask.ResultSum.ToMoneyString();

            transaction.InvertTransaction(transactionInfo, reason, false);
            transaction.SimpleReceipt.TaxArray = GetTaxArray(transaction.SimpleReceipt.Positions);
            return transaction;
        }

        /// <summary>
        /// GetOrderById is used, so the order must still exist. For a refund, the stored original
        /// bill must exist or TransactionNotFoundException is thrown. The completion is then taken
        /// from the stored response, with the originally sent positions and the default reason. For
        /// a normal bill the completion stays null.
        /// </summary>
        public Transaction CreateOrderBill(BillTask billTask, out TransactionCompletion transactionCompletion)
        {
            var transaction = GetTransactionPrototype(PluginContext.Operations.GetOrderById(billTask.OrderId), billTask);
            transactionCompletion = null;

            if (billTask.IsRefund)
            {
                var originalBill = _storage.GetBillTransaction(billTask.OrderId) ?? throw new TransactionNotFoundException(billTask.OrderId);
                var infro = JsonWrapper.DeserializeFromJson<TransactionInfo>(originalBill.TransactionInfo, true);
                transactionCompletion = infro.TransactionResponseData.TraC;
                transactionCompletion.SimpleReceipt.Positions = infro.TransactionData.SimpleReceipt.Positions;
                transactionCompletion.SimpleReceipt.Reason = EfstaEsResources.DefaultReason;
            }

            return transaction;
        }

        /// <summary>
        /// Non-fiscal "X" receipt that records when it was printed and by which cashier.
        /// </summary>
        public Transaction PrintCustomDocumentTransaction(IUser cashier)
        {
            return new Transaction
            {
                SimpleReceipt = new SimpleReceipt
                {
                    NonFiscal = "X",
                    DateTime = DateTime.Now.ToSortableString(),
                    OperatorId = cashier?.Code,
                    OperatorName = cashier?.Name
                }
            };
        }

        /// <summary>
        /// Collects every product without a tax category before throwing, so one message lists all
        /// of them, one name per line.
        /// </summary>
        private void CheckTaxes(BillTask ohCheck)
        {
            var productsWithoutTax = new List<IProduct>();

            foreach (var chequeSale in ohCheck.Sales)
            {
                var product = PluginContext.Operations.GetProductById(chequeSale.ProductId);
                if (product.TaxCategory == null)
                {
                    productsWithoutTax.Add(product);
                }
            }

            if (productsWithoutTax.Count > 0)
            {
                var products = string.Join("\n", productsWithoutTax.Select(p => p.Name));
                // TaxNotSet is used as the format string, with the newline-prefixed product list
                // as its argument.
                throw new CheckTaxException(string.Format($"\n{EfstaEsResources.TaxNotSet}", $"\n{products}"));
            }
        }

        /// <summary>
        /// The tax check runs before GetPositionLines, so missing tax categories surface as one
        /// listing exception rather than failing in GetTaxGroup product by product. The transaction
        /// point is the order's friendly name followed by its number.
        /// </summary>
        private Transaction GetTransactionPrototype(IOrder order, BillTask billTask)
        {
            CheckTaxes(billTask);
            var positions = GetPositionLines(billTask);

            AddTips(order, positions);

            return GetTransactionPrototype(positions, $"{order.GetFriendlyName()} {order.Number}", billTask);
            
        }

        /// <summary>
        /// Total sums the parsed Amount of every line, including negative Mod lines and tips.
        /// Example: a sale 2 × 5.00 = 10.00, a 1.00 discount and a 0.50 tip give a Total of 9.50
        /// and a PositionsCount of 1.
        /// </summary>
        private Transaction GetTransactionPrototype(List<PositionLine> positions, string transactionPoint,
            BillTask billTask)
        {
            return new Transaction
            {
                SimpleReceipt = new SimpleReceipt
                {
                    DateTime = DateTime.Now.ToSortableString(),
                    Total = positions.Sum(p => p.Amount.FromMoneyStringToDecimal()).ToMoneyString(),
                    TransactionPoint = transactionPoint,
                    Positions = positions,
                    PositionsCount = positions.Count(p => p.Type == PositionType.Pos),
                    OperatorNIF = billTask.CashierTaxpayerId
                }
            };
        }

        /// <summary>
        /// Cash payments are labelled "cash". The card callback throws instead of returning a
        /// value, so if GetPaymentsList invokes it the whole transaction aborts with a message
        /// naming the payment system. Change is appended last.
        /// </summary>
        private List<Payment> GetPayments(ChequeTask chequeTask)
        {
            var payments = new List<Payment>();

            payments.AddRange(chequeTask.CashPayments.GetPaymentsList((param) => "cash", true));
            payments.AddRange(chequeTask.CardPayments.GetPaymentsList((paymentSystem) => throw new PaymentActionFailedException(
                string.Format(EfstaEsResources.PaymentRegisterIdRequired, paymentSystem), false), false));          
            AddChange(chequeTask, payments);

            return payments;
        }

        /// <summary>
        /// Change is what was paid minus the cheque result and minus donations, because donations
        /// are booked as a tip line. Example: cash 20.00, card 0, ResultSum 17.50, donations 0.50
        /// gives change 2.00, written as -2.00. When the order is gone, donations count as 0.
        /// </summary>
        private void AddChange(ChequeTask chequeTask, List<Payment> payments)
        {
            var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
            var change = chequeTask.CashPayments.Sum(p => p.Sum) + chequeTask.CardPayments.Sum(p => p.Sum) - chequeTask.ResultSum -
                (order?.Donations?.Sum(d => d.Sum) ?? 0);

            // No change line is added for exact or insufficient payment.
            if (change <= 0)
                return;

            payments.Add(new Payment
            {
                Amount = (-change).ToMoneyString(),
                Description = EfstaEsResources.Change,
                IsCash = true,
                PaymentGroup = "change"
            });
        }

        /// <summary>
        /// Both null and empty new values keep the old value.
        /// </summary>
        private static string ConfigurationValue(string newValue, string oldValue)
        {
            if (!string.IsNullOrEmpty(newValue))
                return newValue;

            return oldValue;
        }

        /// <summary>
        /// No details means no customer block. The trimmed code is validated only when it is
        /// non-null; a null code gives a customer with no VAT number.
        /// </summary>
        private CustomerData FillCustomerData(OrganizationDetailsInfo customerDetailsInfo)
        {
            if (customerDetailsInfo is null)
            {
                return null;
            }

            var nif = customerDetailsInfo.Code?.Trim();
            if (nif != null && !OrderManager.CheckTaxPayerNum(nif))
            {
                throw new PaymentActionFailedException(EfstaEsResources.InvalidNIF, false);
            }

            var customerData = new CustomerData
            {
                Address = customerDetailsInfo.Address,
                Postal = customerDetailsInfo.FullAddressIndex,
                City = customerDetailsInfo.FullAddressCity,
                Name = customerDetailsInfo.Name,
                VAT = nif,
                Country = customerDetailsInfo.FullAddressCountry
            };
            return customerData;
        }

        /// <summary>
        /// Looks up this device's tax mapping for the product's category. SingleOrDefault throws if
        /// the category is mapped more than once. No mapping gives an InvalidOperationException
        /// naming the category's VAT percent.
        /// </summary>
        private string GetTaxGroup(IProduct product)
        {
            Guid deviceId = _efstaFactory.DeviceId;

            var taxSetting = PluginContext
                .Operations
                .GetCashRegisterInfoById(deviceId)
                .TaxCategoryToFiscalRegisterTaxItems
                .Where(t => t.TaxCategoryId == product.TaxCategory?.Id).SingleOrDefault();

            if (taxSetting == null)
            {
                throw new InvalidOperationException(string.Format(EfstaEsResources.UnknownTaxRateFormat, product.TaxCategory?.VatPercent));
            }

            return taxSetting?.TaxId;
        }

        /// <summary>
        /// Positions are numbered 1-based per sale, and Mod lines reuse their sale's number.
        /// Example: sale A with a discount, then sale B, gives Pos 1, Mod 1, Pos 2.
        /// </summary>
        private List<PositionLine> GetPositionLines(BillTask billTask)
        {
            var result = new List<PositionLine>();
            var lineIndex = 0;

            foreach (var chequeSale in billTask.Sales)
            {
                lineIndex++;

                result.AddRange(GetOrderEntryLines(chequeSale, lineIndex));
            }

            return result;
        }

        /// <summary>
        /// An iterator, but AddRange enumerates it at once, so lookup and tax-group exceptions are
        /// raised inside GetPositionLines. Amount is the gross price × quantity, while ResultSum
        /// takes sale.Sum; only ResultSum feeds the tax array.
        /// </summary>
        private IEnumerable<PositionLine> GetOrderEntryLines(ChequeSale sale, int lineIndex)
        {
            var product = PluginContext.Operations.GetProductById(sale.ProductId);

            var line = new PositionLine
            {
                Type = PositionType.Pos,
                PositionNumber = lineIndex.ToString(),
                Description = sale.Name,
                Amount = (sale.Price * sale.Amount)?.ToMoneyString(),
                Quantity = sale.Amount?.ToQuantityString(),
                QuantityUnit = sale.MeasuringUnit.Name,
                Price = sale.Price?.ToMoneyString(),
                TaxGroup = GetTaxGroup(product),
                ResultSum = sale.Sum.Value
            };            

            yield return line;

            // Discounts are negated so their Mod line subtracts from Total. Increases keep their
            // sign.
            var discount = sale.DiscountSum;
            var increase = sale.IncreaseSum;
            if (discount != 0)
            {
                yield return CreateModLine(lineIndex, -discount.Value, -sale.Discount.Value);
            }

            if (increase != 0)
            {
                yield return CreateModLine(lineIndex, increase.Value, sale.Increase.Value);
            }
        }

        /// <summary>
        /// The description follows the sign: a positive sum is labelled Increase, while zero or
        /// negative is labelled Discount, e.g. -1.00 gives a Discount line of -1.00.
        /// </summary>
        private static PositionLine CreateModLine(int lineIndex, decimal sum, decimal percent)
        {
            return new PositionLine
            {
                Type = PositionType.Mod,
                PositionNumber = lineIndex.ToString(),
                Description = sum > 0 ? EfstaEsResources.Increase : EfstaEsResources.Discount,
                Amount = sum.ToMoneyString(),
                Percent = percent.ToMoneyString()
            };
        }

        /// <summary>
        /// The object returned is the stored TransactionData itself, modified in place. Each
        /// refunded sale borrows Price and TaxGroup from the first original line with the same
        /// description. Lines are then merged by description; for example, two "Coffee" sales of 1
        /// × 1.20 become one line with quantity 2 and amount 2.40.
        /// </summary>
        private static Transaction GetRefundTransactionFromOriginal(ChequeTask chequeTask, TransactionInfo transactionInfo)
        {
            var originalTransaction = transactionInfo.TransactionData ?? throw new InvalidOperationException();
            List<PositionLine> positions = new List<PositionLine>();

            foreach (var sale in chequeTask.Sales)
            {
                // A sale with no matching original description gets a null Price and TaxGroup.
                var line = originalTransaction.SimpleReceipt.Positions.FirstOrDefault(x => x.Description.Equals(sale.Name));
                positions.Add(new PositionLine
                {
                    Description = sale.Name,
                    Amount = sale.Sum.Value.ToMoneyString(),
                    Quantity = sale.Amount.Value.ToQuantityString(),
                    ResultSum = sale.Sum.Value,
                    Price = line?.Price,
                    TaxGroup = line?.TaxGroup
                });
            }
            
            var grouped = positions.GroupBy(p => p.Description);
            originalTransaction.SimpleReceipt.Positions = new List<PositionLine>();
            originalTransaction.SimpleReceipt.Positions.AddRange(grouped.Select(p => new PositionLine()
            {
                Description = p.Key,
                Amount = p.Sum(f => f.Amount.FromMoneyStringToDecimal()).ToMoneyString(),
                Quantity = p.Sum(f => f.Quantity.FromQuantityStringToDecimal()).ToQuantityString(),
                ResultSum = p.Sum(f => f.ResultSum),
                Price = p.First().Price,
                TaxGroup = p.First().TaxGroup,
            }));

            // The original tax breakdown is dropped; CreateRefundBill recomputes it from the new
            // positions.
            originalTransaction.SimpleReceipt.TaxArray = null;

            // Here the count covers every merged line, not only Pos lines as in
            // GetTransactionPrototype.
            originalTransaction.SimpleReceipt.PositionsCount = originalTransaction.SimpleReceipt.Positions.Count;
            originalTransaction.SimpleReceipt.DateTime = DateTime.Now.ToSortableString();

            return originalTransaction;
        }

        /// <summary>
        /// Groups Pos lines by tax group and takes each group's percent from
        /// SettingsHelpers.DefaultTaxItems. A group without a default item throws. Tip and Mod
        /// lines are left out, and ResultSum is used rather than Amount.
        /// </summary>
        private static List<Tax> GetTaxArray(List<PositionLine> positions)
        {
            var taxArray = new List<Tax>();

            taxArray.AddRange(positions.Where(p => p.Type == PositionType.Pos).GroupBy(p => p.TaxGroup)
                .Select(i =>
                {
                    var tax = SettingsHelpers.DefaultTaxItems.FirstOrDefault(t => t.TaxId == i.Key) ?? throw new Exception(EfstaEsResources.TaxNotSpecified);
                    var sum = i.Sum(pos => pos.ResultSum);
                    // The tax is extracted from a tax-inclusive sum: with 23 percent and 12.30, 23
                    // × 12.30 / 123 = 2.30 tax and 10.00 net. Math.Round here rounds midpoints to
                    // even.
                    var taxAmount = Math.Round(tax.TaxPercent * sum / (100 + tax.TaxPercent), 2);
                    return new Tax
                    {
                        Percent = tax.TaxPercent.ToString(),
                        TaxAmount = taxAmount.ToMoneyString(),
                        ExcludingTaxAmount = (sum - taxAmount).ToMoneyString(),
                        IncludingTaxAmount = sum.ToMoneyString(),
                        TaxGroup = i.Key
                    };
                }));

            return taxArray;
        }    
    }
}
