/*
 * Stands in for the front program's API: fiscal devices, their settings, the tasks the front
 * program gives them and what they answer.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Text;

namespace Brarovo.Front.Api
{
    /// <summary>
    /// The state of a device.
    /// </summary>
    public enum State
    {
        Starting,
        Working,
        Stopping,
        Stopped
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    /// <summary>
    /// A cash register as set up in the front program, with its tax and payment type mappings.
    /// </summary>
    public interface ICashRegisterInfo
    {
        Guid Id { get; }
        string Name { get; }
        int Number { get; }
        IReadOnlyList<TaxCategoryToFiscalRegisterTaxItem> TaxCategoryToFiscalRegisterTaxItems { get; }
        IReadOnlyList<PaymentTypeToFiscalRegisterPaymentTypeId> PaymentTypeToFiscalRegisterPaymentTypeIds { get; }
    }

    public sealed class TaxCategoryToFiscalRegisterTaxItem
    {
        public Guid TaxCategoryId { get; set; }
        public string TaxId { get; set; }
    }

    public sealed class PaymentTypeToFiscalRegisterPaymentTypeId
    {
        public IPaymentType PaymentType { get; set; }
        public string FiscalRegisterPaymentTypeId { get; set; }
    }

    /// <summary>
    /// A cash shift.
    /// </summary>
    public interface ICafeSession
    {
        int Number { get; }
        DateTime OpenTime { get; }
        ICashRegisterInfo CashRegister { get; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashBalance, decimal? cashlessBalance, int? fiscalDayNumber,
            string documentNumber, string cacheType, int? billNumber, int? saleNumber, string documentSign)
        {
            CashBalance = cashBalance;
            CashlessBalance = cashlessBalance;
            FiscalDayNumber = fiscalDayNumber;
            DocumentNumber = documentNumber;
            CacheType = cacheType;
            BillNumber = billNumber;
            SaleNumber = saleNumber;
            DocumentSign = documentSign;
        }

        public decimal? CashBalance { get; }
        public decimal? CashlessBalance { get; }
        public int? FiscalDayNumber { get; }
        public string DocumentNumber { get; set; }
        public string CacheType { get; }
        public int? BillNumber { get; set; }
        public int? SaleNumber { get; set; }
        public string DocumentSign { get; set; }
    }

    public class CashRegisterStatus
    {
    }

    public class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public Settings.DeviceSettings Settings { get; set; }
    }

    public class SupportedCommand
    {
    }

    public class QueryInfoResult
    {
        public QueryInfoResult(List<SupportedCommand> commands, bool isCancellationSupported)
        {
            Commands = commands;
            IsCancellationSupported = isCancellationSupported;
        }

        public List<SupportedCommand> Commands { get; }
        public bool IsCancellationSupported { get; }
    }

    /// <summary>
    /// A tax rate of the fiscal register.
    /// </summary>
    public class FiscalRegisterTaxItem
    {
        public FiscalRegisterTaxItem(string taxId, bool isEnabled, bool isDefault, decimal taxPercent, string taxName)
        {
            TaxId = taxId;
            TaxPercent = taxPercent;
            TaxName = taxName;
        }

        public string TaxId { get; }
        public decimal TaxPercent { get; }
        public string TaxName { get; }
    }

    /// <summary>
    /// A payment type of the fiscal register.
    /// </summary>
    public class FiscalRegisterPaymentType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class PostResult
    {
    }
}

namespace Brarovo.Front.Api.Data.Device.Settings
{
    public class DeviceSettings
    {
        public Guid? DeviceId { get; set; }
        public string FactoryCode { get; set; }
        public string Description { get; set; }
        public string FriendlyName { get; set; }
        public bool Autorun { get; set; }
    }

    public class CashRegisterSettings : DeviceSettings
    {
        public List<DeviceSetting> Settings { get; set; }
        public List<Results.FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; }
        public List<Results.FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; }
    }

    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
        public int MaxLength { get; set; }
    }

    public enum DeviceNumberSettingKind
    {
        Integer,
        Price
    }

    public class DeviceNumberSetting : DeviceSetting
    {
        public decimal? Value { get; set; }
        public decimal? MinValue { get; set; }
        public decimal? MaxValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }

    /// <summary>
    /// What the driver can do; the front program shapes its documents and tasks after it.
    /// </summary>
    public class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintLogo { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool IsBillTaskSupported { get; set; }
        public bool PrintNonFiscalPrepayCheque { get; set; }
        public bool IsCustomDuplicateCheckSupported { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    /// <summary>
    /// Registering a guest bill (or its cancellation, IsRefund) of an order.
    /// </summary>
    public class BillTask
    {
        public Guid OrderId { get; set; }
        public Guid CashierId { get; set; }
        public string CashierTaxpayerId { get; set; }
        public bool IsRefund { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
    }

    /// <summary>
    /// Registering a payment (or its refund, IsRefund) of an order.
    /// </summary>
    public class ChequeTask : BillTask
    {
        public Guid Id { get; set; }
        public int OrderNumber { get; set; }
        public decimal ResultSum { get; set; }
        /// <summary>The part of the cheque's sum paid in cash; CashPayments hold the cash handed over.</summary>
        public decimal CashPayment { get; set; }
        public List<ChequePayment> CashPayments { get; set; } = new List<ChequePayment>();
        public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();
        public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();
        public OrganizationDetailsInfo CustomerDetailsInfo { get; set; }
        public FormattedText TextAfterCheque { get; set; } = new FormattedText();
    }

    public class ChequeSale
    {
        public string Name { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Sum { get; set; }
    }

    public class ChequePayment
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
        /// <summary>The fiscal register's payment type id the payment type is mapped to.</summary>
        public string PaymentRegisterId { get; set; }
    }

    /// <summary>
    /// The customer's details asked for an invoice.
    /// </summary>
    public class OrganizationDetailsInfo
    {
        public string Name { get; set; }
        /// <summary>Tax payer number.</summary>
        public string Code { get; set; }
        public string Address { get; set; }
        public string FullAddressIndex { get; set; }
        public string FullAddressCity { get; set; }
        public string FullAddressCountry { get; set; }
    }

    public class OpenSessionTask
    {
    }

    public class PayInTask
    {
        public decimal Sum { get; set; }
    }

    public class PayOutTask
    {
        public decimal Sum { get; set; }
    }

    public class XReportTask
    {
    }

    public class ZReportTask
    {
    }

    public class GetCashRegisterStatusTask
    {
    }

    public class Ffd11CorrectionTask
    {
    }
}

namespace Brarovo.Front.Api.Data.Device.Payment
{
    /// <summary>
    /// What the front program knows of a cheque beyond its task.
    /// </summary>
    public class CashRegisterChequeExtensions
    {
        /// <summary>The paid order a refund reverses, when it belongs to a closed shift.</summary>
        public Guid? PastOrderId { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Printing
{
    /// <summary>
    /// A cheque task processor's change to the cheque before it is printed; null leaves it as it is.
    /// </summary>
    public class BeforeDoChequeActionResult
    {
    }
}
