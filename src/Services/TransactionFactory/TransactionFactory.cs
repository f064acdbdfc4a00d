/*
 * Builds the transaction objects sent to the fiscal register: audit records, the register
 * configuration, shift open and close, cash deposit, order receipts, refund receipts, bills and
 * custom documents. Order receipts start from a prototype made from the order's position lines,
 * then get payments (cash from the order, cards from the cheque task, plus a negative change line)
 * and customer data. A refund uses the order if it can still be found, or otherwise rebuilds its
 * lines from the stored original transaction, then inverts the result and recomputes its tax
 * array. A refund bill reads the stored bill transaction from storage and hands its completion
 * data back through an out parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.DAL;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Brarovo.Front.Api.EfstaEs.Resources;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.Exceptions;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaEs.Services.TransactionFactory
{
	/// <summary>
	/// Holds no mutable state of its own; every timestamp comes from DateTime.Now at call time, and
	/// orders are looked up through PluginContext on each call.
	/// </summary>
	internal sealed class TransactionFactory : ITransactionFactory
	{
		#region Constructors

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="storage">Хранилище.</param>
		/// <param name="configService">Сервис конфигураций.</param>
		/// <param name="positionLineFactory">Фабрика строк чека.</param>
		public TransactionFactory(
			IStorage storage,
			IConfigService configService,
			IPositionLineFactory positionLineFactory)
		{
			_storage = storage;
			_configService = configService;
			_positionLineFactory = positionLineFactory;
		}

		#endregion

		#region ITransactionFactory Members

		/// <summary>
		/// Создает объект <see cref="Audit"/> на основе переданных параметров.
		/// </summary>
		/// <param name="auditEvent">Событие аудита</param>
		/// <param name="user">Пользователь.</param>
		/// <param name="descriptionParams">Параметры описания.</param>
		public Audit CreateAudit(
			AuditEvent auditEvent,
			IUser user,
			params object[] descriptionParams)
		{
			// The description template is filled with String.Format, so the template's
			// placeholders must not go past the count of descriptionParams or a FormatException
			// follows; a null user leaves both operator fields null.
			return new Audit
			{
				Code = auditEvent.Code,
				Title = auditEvent.Title,
				Dsc = String.Format(auditEvent.Description, descriptionParams),
				DateTime = auditEvent.DateTime,
				OperatorId = user?.Code,
				OperatorName = user?.Name
			};
		}

		/// <summary>
		/// Создает объект <see cref="Configuration"/> на основе текущей конфигурации.
		/// </summary>
		/// <param name="currentConfiguration">Текущая конфигурация.</param>
		public Configuration CreateConfiguration(Configuration currentConfiguration)
		{
			// Each value is taken from the current restaurant data when it is non-empty, else kept
			// from currentConfiguration, which, with its Company, Store and Terminal parts, must
			// not be null. The company address, city and postcode fall back to the Store values of
			// the old configuration. TaxId loses every "PT" after the fallback, so "PT123456789"
			// becomes "123456789", and a null stays null. Labels and Info are always copied
			// unchanged.
			return new Configuration
			{
				Company = new Company
				{
					// Comp1
					Name = ConfigurationValue(RestaurantInfoManager.GetCompanyName(), currentConfiguration.Company.Name),
					// Comp5
					Country = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddressDetailed?.Country,
						currentConfiguration.Company.Country),
					// Comp3
					TaxId = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.TaxId, currentConfiguration.Company.TaxId)
						?.Replace("PT", String.Empty),
					// Comp6
					CodeNaf = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.AccountingReasonCode,
						currentConfiguration.Company.CodeNaf),
					Label = currentConfiguration.Company.Label,
					// Comp7
					Address = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddress,
						currentConfiguration.Store.Address),
					// Comp8
					City = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddressDetailed?.City,
						currentConfiguration.Store.City),
					// Comp9
					Postcode = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddressDetailed?.ZipCode,
						currentConfiguration.Store.Postcode),
					Info = currentConfiguration.Company.Info
				},
				Store = new Location
				{
					TransactionLocation = ConfigurationValue(RestaurantInfoManager.TransactionLocation,
						currentConfiguration.Store.TransactionLocation),
					Address = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddress,
						currentConfiguration.Store.Address),
					Postcode = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddressDetailed?.ZipCode,
						currentConfiguration.Store.Postcode),
					City = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.LegalAddressDetailed?.City,
						currentConfiguration.Store.City),
					NumberSiret = ConfigurationValue(RestaurantInfoManager.CurrentRestaurant.RegistrationNumber,
						currentConfiguration.Store.NumberSiret),
					Label = currentConfiguration.Store.Label
				},
				Terminal = new Terminal
				{
					TransactionTerminal = ConfigurationValue(RestaurantInfoManager.TransactionTerminal,
						currentConfiguration.Terminal.TransactionTerminal),
					SoftwareAndVersion = "TalrodexPOS v. " + _configService.Config.LastAppVersion
				}
			};
		}

		/// <summary>
		///     Формирует транзакцию открытия смены.
		/// </summary>
		/// <param name="cashier">Кассир.</param>
		public Transaction CreateCafeSessionOpenedTransaction(IUser cashier)
		{
			// Start-of-shift receipt; a null cashier leaves all three operator fields null.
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
		/// Формирует транзакцию закрытия смены.
		/// </summary>
		public Transaction CreateCafeSessionClosedTransaction()
		{
			// The closing receipt carries only its marker, with no time or operator.
			return new Transaction
			{
				SimpleReceipt = new SimpleReceipt
				{
					NonFiscal = "Z"
				}
			};
		}

		/// <summary>
		/// Формирует транзакцию "Принята сумма наличности" (невального, если в кассу вносятся наличные)
		/// </summary>
		/// <param name="paymentAmount">Сумма, вносимая в кассу</param>
		public Transaction CreatePaymentTransaction(decimal paymentAmount)
		{
			// One cash payment line whose amount is the deposited sum formatted as money.
			return new Transaction
			{
				SimpleReceipt = new SimpleReceipt
				{
					NonFiscal = "Pay",
					Payments = new List<Payment>(1)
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
		/// Формирует транзакцию чека заказа.
		/// </summary>
		/// <param name="chequeTask">Задание для печати чека.</param>
		/// <param name="order">текущий заказ.</param>
		/// <param name="settings">Настройки регистратора.</param>
		/// <returns>Формирует транзакцию чека заказа.</returns>
		public Transaction CreateOrderTransaction(
			ChequeTask chequeTask,
			IOrder order,
			CashRegisterSettings settings)
		{
			// The prototype fixes Total from the position lines before payments are added.
			// Customer data is filled last, so an invalid customer NIF throws only after the
			// payments have been built.
			Transaction transaction = GetTransactionPrototype(order, chequeTask);
			transaction.SimpleReceipt.Payments = GetPayments(chequeTask);
			transaction.SimpleReceipt.CustomerData = FillCustomerData(chequeTask?.CustomerDetailsInfo);
			return transaction;
		}

		/// <summary>
		///     Создает чек возврата.
		/// </summary>
		/// <param name="chequeTask">Задача печати чека.</param>
		/// <param name="transactionInfo">Исходная транзакция фиск. пристройства.</param>
		/// <param name="reason">Причина возврата.</param>
		public Transaction CreateRefundBill(
			ChequeTask chequeTask,
			TransactionInfo transactionInfo,
			string reason)
		{
			// A null result means the order is no longer available, and the lines are then rebuilt
			// from the stored original transaction instead.
			IOrder originalOrder = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
			Transaction result;
			if (originalOrder != null)
			{
				result = GetTransactionPrototype(originalOrder, chequeTask);
			}
			else
			{
				result = GetRefundTransactionFromOriginal(chequeTask, transactionInfo);
			}

			result.SimpleReceipt.Payments = GetPayments(chequeTask);
			// Customer data is copied from the original transaction, not from the cheque task.
			result.SimpleReceipt.CustomerData = transactionInfo.CustomerData;
			if (originalOrder != null)
			{
				// With a live order the total becomes the order's ResultSum in place of the sum of
				// line amounts; the fallback path keeps the total found in the stored data.
				result.SimpleReceipt.Total = originalOrder.ResultSum.ToMoneyString();
			}
			// Runs after payments, customer data and total are set, so it acts on the finished
			// receipt.
			result.InvertTransaction(transactionInfo, reason, false);
			// The tax array is built from the positions as they stand after inversion; this also
			// replaces the null left by the fallback path.
			result.SimpleReceipt.TaxArray = GetTaxArray(result.SimpleReceipt.Positions);
			return result;
		}

		/// <summary>
		///     Формирует транзакцию Предварительного Счета или Закрытия Счета.
		/// </summary>
		/// <param name="billTask">Задание для печати чека</param>
		/// <param name="transactionCompletion">Данные транзакции продажи для оформления возврата.</param>
		public Transaction CreateOrderBill(BillTask billTask, out TransactionCompletion transactionCompletion)
		{
			// Unlike the refund receipt, this lookup gives no fallback for a missing order.
			IOrder order = PluginContext.Operations.GetOrderById(billTask.OrderId);
			Transaction result = GetTransactionPrototype(order, billTask);
			transactionCompletion = null;

			// A plain bill returns the prototype without payments, and transactionCompletion stays
			// null.
			if (!billTask.IsRefund)
			{
				return result; 
			}

			// A refund bill needs the bill transaction stored for this order; without it
			// TransactionNotFoundException is thrown before any completion data is set.
			TransactionInfo transactionInfo = (_storage.GetBillTransaction(billTask.OrderId)
				?? throw new TransactionNotFoundException(billTask.OrderId))
				.TransactionInfo
				.DeserializeFromJson<TransactionInfo>(true);

			// The completion comes from the register's response, while its positions are then
			// taken from the request data that was sent.
			transactionCompletion = transactionInfo.TransactionResponseData.TraC;

			// позиции в ФР отличаются от позиций, полученных при возврате
			// компенсируем разницу
			transactionCompletion.SimpleReceipt.Positions = transactionInfo.TransactionData.SimpleReceipt.Positions;
			transactionCompletion.SimpleReceipt.Reason =
				EfstaEsResources.DefaultReason;

			return result;
		}

		/// <summary>
		/// Создает транзакцию для печати произвольного документа.
		/// </summary>
		/// <param name="cashier">Кассир.</param>
		public Transaction PrintCustomDocumentTransaction(IUser cashier)
		{
			// Same shape as the start-of-shift receipt but without the operator NIF.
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

		#endregion

		#region Private Members

		/// <summary>
		/// Storage is read only for stored bill transactions, the config service only for the
		/// application version, and the position factory only for order lines.
		/// </summary>
		private readonly IStorage _storage;
		private readonly IConfigService _configService;
		private readonly IPositionLineFactory _positionLineFactory;

		/// <summary>
		/// Фабричный метод прототипа транзакции.
		/// </summary>
		private Transaction GetTransactionPrototype(IOrder order, BillTask billTask)
		{
			IEnumerable<PositionLine> positions = _positionLineFactory.GetPositionLines(order);
			// The transaction point is the order's friendly name and its number separated by one
			// space.
			return GetTransactionPrototype(positions, $"{order.GetFriendlyName()} {order.Number}", billTask);
		}

		/// <summary>
		/// Фабричный метод прототипа транзакции.
		/// </summary>
		private Transaction GetTransactionPrototype(
			IEnumerable<PositionLine> positions,
			string transactionPoint,
			BillTask billTask)
		{
			// Total sums the amounts of all lines, while PositionsCount counts only Pos lines:
			// lines of 3.00 and 2.50 plus a non-Pos line of -1.00 give Total 4.50 and a count of
			// 2. The sequence is enumerated three times.
			return new Transaction
			{
				SimpleReceipt = new SimpleReceipt
				{
					DateTime = DateTime.Now.ToSortableString(),
					Total = positions.Sum(p => p.Amount.FromMoneyStringToDecimal()).ToMoneyString(),
					TransactionPoint = transactionPoint,
					Positions = new List<PositionLine>(positions),
					PositionsCount = positions.Count(p => p.Type == PositionType.Pos),
					OperatorNIF = billTask.CashierTaxpayerId
				}
			};
		}

		/// <summary>
		/// Cash payments come from the order with every description set to "cash"; card payments
		/// come from the cheque task, and their selector throws PaymentActionFailedException with
		/// the formatted parameter whenever GetPaymentsList calls it. The change line is appended
		/// last.
		/// </summary>
		private List<Payment> GetPayments(ChequeTask chequeTask)
		{
			var order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);
			var list = new List<Payment>();
			list.AddRange(order.Payments.GetPaymentsList(_ => "cash", true));
			list.AddRange(chequeTask.CardPayments.GetPaymentsList(
				param => throw new PaymentActionFailedException(
					String.Format(EfstaEsResources.PaymentRegisterIdRequired, param), false),
				false));
			AddChange(chequeTask, list);

			return list;
		}

		/// <summary>
		///     Добавляет сдачу (если требуется).
		/// </summary>
		/// <param name="chequeTask">Чек.</param>
		/// <param name="payments">Список платежей.</param>
		private void AddChange(ChequeTask chequeTask, List<Payment> payments)
		{
			var order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);

			// Overpayment is the cash and card sums less the receipt sum; donations on the order
			// are then taken from it. Cash 20.00, result 15.50 and donations 2.00 give 4.50 paid
			// over and a change of 2.50.
			decimal paidSum = chequeTask.CashPayments.Sum(p => p.Sum) + chequeTask.CardPayments.Sum(p => p.Sum) - chequeTask.ResultSum;
			// An order with no donation list counts as zero donations.
			decimal donationsSum = order.Donations?.Sum(d => d.Sum) ?? 0;
			decimal change = paidSum - donationsSum;

			// Nothing is added when there is no overpayment or the donations absorb all of it.
			if (change <= 0)
			{
				return;
			}

			// The change is stored as a negative amount, here -2.50, so it offsets the surplus in
			// the payment list.
			payments.Add(new Payment
			{
				Amount = (-change).ToMoneyString(),
				Description = EfstaEsResources.Change,
				IsCash = true,
				PaymentGroup = "change"
			});
		}

		/// <summary>
		/// Возвращает значение конфигурации.
		/// </summary>
		/// <param name="newValue">Новое значение.</param>
		/// <param name="oldValue">Старое значение.</param>
		private static string ConfigurationValue(string newValue, string oldValue)
		{
			// An empty new value counts as missing, just like null.
			if (!String.IsNullOrEmpty(newValue))
			{
				return newValue;
			}

			return oldValue;
		}

		private CustomerData FillCustomerData(OrganizationDetailsInfo customerDetailsInfo)
		{
			if (customerDetailsInfo == null)
			{
				return null;
			}

			// A customer with no code gets no NIF check and a null VAT field.
			string vat = customerDetailsInfo?.Code?.Trim();
			if (vat != null && !OrderManager.CheckTaxPayerNum(vat))
			{
				// A code that fails the taxpayer number check stops the receipt with a
				// non-retryable payment error.
				throw new PaymentActionFailedException(EfstaEsResources.InvalidNIF, false);
			}

			return new CustomerData
			{
				Address = customerDetailsInfo.Address,
				Postal = customerDetailsInfo.FullAddressIndex,
				City = customerDetailsInfo.FullAddressCity,
				Name = customerDetailsInfo.Name,
				VAT = vat,
				Country = customerDetailsInfo.FullAddressCountry
			};
		}

		private static Transaction GetRefundTransactionFromOriginal(ChequeTask chequeTask, TransactionInfo transactionInfo)
		{
			// The stored transaction data object itself becomes the result and is changed in
			// place; missing data throws InvalidOperationException.
			var result = transactionInfo.TransactionData ?? throw new InvalidOperationException();
			var positions = new List<PositionLine>();
			foreach (ChequeSale sale in chequeTask.Sales)
			{
				// A sale is matched to the original line by exact description, and the first match
				// gives its price and tax group. If no line matches, the line has no tax group and
				// the tax array refuses it.
				PositionLine position = result.SimpleReceipt.Positions.FirstOrDefault(x => x.Description.Equals(sale.Name));
				// Sale sum and quantity are read through Value, so a sale without either throws
				// InvalidOperationException.
				positions.Add(new PositionLine
				{
					Description = sale.Name,
					Amount = sale.Sum.Value.ToMoneyString(),
					Quantity = sale.Amount.Value.ToQuantityString(),
					ResultSum = sale.Sum.Value,
					Price = position?.Price,
					TaxGroup = position?.TaxGroup
				});
			}

			// Sales with the same name merge into one line: sales of 1 × 1.50 and 2 × 3.00 under
			// one name give amount 4.50 and quantity 3, with price and tax group taken from the
			// first.
			var groupedPositions = positions.GroupBy(p => p.Description);
			result.SimpleReceipt.Positions = new List<PositionLine>(
				groupedPositions.Select(p => new PositionLine
				{
					Description = p.Key,
					Amount = p.Sum(f => f.Amount.FromMoneyStringToDecimal()).ToMoneyString(),
					Quantity = p.Sum(f => f.Quantity.FromQuantityStringToDecimal()).ToQuantityString(),
					ResultSum = p.Sum(f => f.ResultSum),
					Price = p.First().Price,
					TaxGroup = p.First().TaxGroup
				}));
			// Cleared here because the caller rebuilds it from the final positions.
			result.SimpleReceipt.TaxArray = null;
			// This counts the merged lines that are sent.
			result.SimpleReceipt.PositionsCount = result.SimpleReceipt.Positions.Count;
			// The refund is stamped with the current time, not the original sale time.
			result.SimpleReceipt.DateTime = DateTime.Now.ToSortableString();
			return result;
		}

		/// <summary>
		///     Формирует список TaxArray.
		/// </summary>
		private static List<Tax> GetTaxArray(List<PositionLine> positions)
		{
			// Only Pos lines are taxed, one Tax entry per tax group, and a group missing from the
			// default tax items throws.
			return positions.Where(p => p.Type == PositionType.Pos).GroupBy(p => p.TaxGroup).Select(taxGroup =>
			{
				FiscalRegisterTaxItem taxItem = SettingsHelpers.DefaultTaxItems.FirstOrDefault(t => t.TaxId == taxGroup.Key)
					?? throw new Exception(EfstaEsResources.TaxNotSpecified);

				decimal groupSum = taxGroup.Sum(pos => pos.ResultSum);
				// The tax is extracted from a gross sum: at 23% a group of 12.30 gives 23 × 12.30
				// / 123 = 2.30 tax and 10.00 without tax, rounded to two places.
				decimal groupTax = Math.Round(taxItem.TaxPercent * groupSum / (100 + taxItem.TaxPercent), 2);

				return new Tax
				{
					Percent = taxItem.TaxPercent.ToString(),
					TaxAmount = groupTax.ToMoneyString(),
					ExcludingTaxAmount = (groupSum - groupTax).ToMoneyString(),
					IncludingTaxAmount = groupSum.ToMoneyString(),
					TaxGroup = taxGroup.Key
				};
			}).ToList();
		}

		#endregion
	}
}
