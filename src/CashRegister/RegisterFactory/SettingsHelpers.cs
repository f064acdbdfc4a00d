/*
 * Builds the default device settings for the register and reads typed values back from a
 * CashRegisterSettings. CreateDefault puts the host, port, cash limit, logo paths, receipt
 * template and print timeout settings together with the tax and payment tables. Each Get extension
 * looks an entry up by the Name of its default object and falls back to that default when the
 * entry is absent. DumpToString uses the host and port readers to format a diagnostic block.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using System.Linq;
using Brarovo.Front.Api.EfstaEs.Resources;

namespace Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory
{
    internal static class SettingsHelpers
    {
        /// <summary>
        /// Used both as the Port setting's initial value and as the fallback when that setting has
        /// no value.
        /// </summary>
        internal const int DefaultPortNumber = 5618;

        /// <summary>
        /// In seconds; it seeds the GuestBillPrintTimeout setting and is the fallback when that
        /// setting's value is empty.
        /// </summary>
        internal const int DefaultGuestBillPrintTimeoutSecond = 5;

        /// <summary>
        /// The label becomes an empty string when the resource lookup yields null.
        /// </summary>
        private static readonly DeviceStringSetting DefaultPrintReceiptTemplateSettings = new DeviceStringSetting
        {
            Name = "PrintReceiptTemplate",
            Value = "Print",
            Label = EfstaEsResources.PrintReceiptTemplateLabel ?? ""
        };

        /// <summary>
        /// Whole numbers only, with a minimum of 0 and no maximum set.
        /// </summary>
        private static readonly DeviceNumberSetting DefaultGuestBillPrintTimeout = new DeviceNumberSetting()
        {
            Name = "GuestBillPrintTimeout",
            Label = EfstaEsResources.GuestBillPrintTimeout,
            Value = DefaultGuestBillPrintTimeoutSecond,
            MinValue = 0,
            SettingKind = DeviceNumberSettingKind.Integer
        };

        private static readonly DeviceStringSetting DefaultHeaderLogoPath = new DeviceStringSetting
        {
            Name = "HeaderLogoPath",
            Label = "Header Logo Path",
            Value = ""
        };

        private static readonly DeviceStringSetting DefaultFooterLogoPath = new DeviceStringSetting
        {
            Name = "FooterLogoPath",
            Label = "Footer Logo Path",
            Value = ""
        };

        /// <summary>
        /// Limited to 0 through 65535, the range of a TCP or UDP port number.
        /// </summary>
        private static readonly DeviceNumberSetting DefaultPort = new DeviceNumberSetting
        {
            Name = "Port",
            Label = "Port",
            Value = DefaultPortNumber,
            MaxValue = 65535,
            MinValue = 0,
            SettingKind = DeviceNumberSettingKind.Integer
        };


        /// <summary>
        /// Accepts host strings of up to 255 characters.
        /// </summary>
        private static readonly DeviceStringSetting DefaultHost = new DeviceStringSetting
        {
            Name = "Host",
            Label = "Host",
            Value = "localhost",
            MaxLength = 255
        };

        /// <summary>
        /// Fallback for GetMaxCachePaymentSum when the stored value is empty.
        /// </summary>
        internal const decimal DefaultMaxCachePaymentSum = 3000;

        /// <summary>
        /// Stored as a Price-kind number and read back as a decimal by GetMaxCachePaymentSum.
        /// </summary>
        private static DeviceNumberSetting MaxCachePaymentSum = new DeviceNumberSetting()
        {
            Name = "MaxCachePaymentSum",
            Label = "MaxCachePaymentSum",
            Value = DefaultMaxCachePaymentSum,
            SettingKind = DeviceNumberSettingKind.Price
        };


        /// <summary>
        /// Ten items, matching the initial capacity: four with single-letter ids and six whose ids
        /// end in 1. EfstaEsFactory exposes this list as TaxItems.
        /// </summary>
        internal static readonly List<FiscalRegisterTaxItem> DefaultTaxItems = new List<FiscalRegisterTaxItem>(10)
        {
            new FiscalRegisterTaxItem("A", true, false, 21, "Normal"),
            new FiscalRegisterTaxItem("B", true, false, 10, "Lower"),
            new FiscalRegisterTaxItem("E", true, false, 4, "Reduced"),
            new FiscalRegisterTaxItem("F", true, false, 0, "Exempt"),

            new FiscalRegisterTaxItem("A1", true, false,7,"General rate"),
            new FiscalRegisterTaxItem("B1", true, false,20,"Tobacco products, excluding cigars"),
            new FiscalRegisterTaxItem("C1", true, false,15,"Luxury goods, including cigars, jewelry, and perfumes"),
            new FiscalRegisterTaxItem("D1", true, false,9.5m,"Delivery of certain vehicles and means of transport"),
            new FiscalRegisterTaxItem("E1", true, false,3,"Reduced rate for specific industries, including mining, chemical, textile, land transport, and vehicle repair"),
            new FiscalRegisterTaxItem("F1", true, false,0,"Bread, milk, cheese, eggs, fruits, vegetables, books, newspapers, medicines")
        };

        /// <summary>
        /// Fourteen two-letter payment ids, exactly the initial capacity; EfstaEsFactory exposes
        /// this list as PaymentTypes.
        /// </summary>
        private static readonly List<FiscalRegisterPaymentType> PaymentGroups = new List<FiscalRegisterPaymentType>(14)
        {
            new FiscalRegisterPaymentType { Id = "CC", Name = "Credit card" },
            new FiscalRegisterPaymentType { Id = "CD", Name = "Debit card" },
            new FiscalRegisterPaymentType { Id = "CH", Name = "Bank cheque" },
            new FiscalRegisterPaymentType { Id = "CI", Name = "International Letter of Credit internacional" },
            new FiscalRegisterPaymentType { Id = "CO", Name = "Gift cheque or gift card" },
            new FiscalRegisterPaymentType { Id = "CS", Name = "Balance compensation in current account" },
            new FiscalRegisterPaymentType { Id = "DE", Name = "Electronic Money, for example, on fidelity or points cards" },
            new FiscalRegisterPaymentType { Id = "LC", Name = "Commercial Bill" },
            new FiscalRegisterPaymentType { Id = "MB", Name = "Payment references for ATM" },
            new FiscalRegisterPaymentType { Id = "NU", Name = "Cash" },
            new FiscalRegisterPaymentType { Id = "OU", Name = "Other means not mentioned" },
            new FiscalRegisterPaymentType { Id = "PR", Name = "Exchange of goods Permuta de bens" },
            new FiscalRegisterPaymentType { Id = "TB", Name = "Banking transfer or authorized direct debit" },
            new FiscalRegisterPaymentType { Id = "TR", Name = "Non-wage compensation titles" },
        };

        /// <summary>
        /// Creates a new CashRegisterSettings on each call, but its lists hold the same static
        /// setting, tax and payment objects every time. The order of Settings does not affect the
        /// readers, because they look entries up by name.
        /// </summary>
        internal static CashRegisterSettings CreateDefault()
        {
            return new CashRegisterSettings
            {
                FactoryCode = EfstaEsFactory.CodeName,
                Description = EfstaEsFactory.CodeName,
                Settings = new List<DeviceSetting>(7)
                {

                    DefaultHost,
                    DefaultPort,
                    MaxCachePaymentSum,
                    DefaultHeaderLogoPath,
                    DefaultFooterLogoPath,
                    DefaultPrintReceiptTemplateSettings,
                    DefaultGuestBillPrintTimeout
                },
                FiscalRegisterTaxItems = DefaultTaxItems,
                FiscalRegisterPaymentTypes = PaymentGroups,
            };
        }

        internal static string GetHost(this CashRegisterSettings settings)
        {
            // Returns the stored Host string, or "localhost" from the default when no entry named
            // Host exists.
            return settings.GetCustomSetting(DefaultHost).Value;
        }

        internal static int GetPort(this CashRegisterSettings settings)
        {
            // Example: a stored Port of 8080 returns 8080, and a Port entry with no value returns
            // 5618. A fractional value is truncated by the int cast.
            return (int)settings.GetCustomSetting(DefaultPort).Value.GetValueOrDefault(DefaultPortNumber);
        }

        internal static decimal GetMaxCachePaymentSum(this CashRegisterSettings settings)
        {
            // A missing entry or an empty value yields 3000.
            return settings.GetCustomSetting(MaxCachePaymentSum).Value.GetValueOrDefault(DefaultMaxCachePaymentSum);
        }

        internal static string GetHeaderLogoPath(this CashRegisterSettings settings)
        {
            // Without a stored entry this gives the default's empty string.
            return settings.GetCustomSetting(DefaultHeaderLogoPath).Value;
        }

        internal static string GetFooterLogoPath(this CashRegisterSettings settings)
        {
            return settings.GetCustomSetting(DefaultFooterLogoPath).Value;
        }

        internal static string GetPrintReceiptTemplateSettings(this CashRegisterSettings settings)
        {
            return settings.GetCustomSetting(DefaultPrintReceiptTemplateSettings).Value;
        }

        internal static int GetGuestBillPrintTimeout(this CashRegisterSettings settings)
        {
            // A missing or empty value yields 5 seconds; a fractional value is truncated to whole
            // seconds.
            return (int)settings.GetCustomSetting(DefaultGuestBillPrintTimeout).Value.GetValueOrDefault(DefaultGuestBillPrintTimeoutSecond);
        }

        private static TSetting GetCustomSetting<TSetting>(this CashRegisterSettings settings, TSetting defaultSetting)
            where TSetting : DeviceSetting
        {
            // Finds the entry with the default's Name. SingleOrDefault throws
            // InvalidOperationException if two entries share that name, and the cast throws if the
            // entry is of a different setting type.
            var value = (TSetting)settings.Settings.SingleOrDefault(x => x.Name == defaultSetting.Name);
            // When no entry exists, the caller receives the static default object itself.
            return value ?? defaultSetting;
        }

        internal static String DumpToString(this CashRegisterSettings settings)
        {
            // Each tax item becomes "TaxId: TaxName". The separator's newline and spaces put each
            // later item on its own line, lined up under the first item in the value column. For
            // example, items A Normal and B Lower give a TaxItems line ending in "A: Normal", then
            // an indented line "B: Lower".
            string taxItemsDescription = string.Join(Environment.NewLine + "                     ", settings.FiscalRegisterTaxItems.Select(t => t.TaxId + ": " + t.TaxName));
            // Framed by lines of stars. Host and Port come from GetHost and GetPort, so their
            // defaults appear when those entries are missing.
            return Environment.NewLine + "************************************************************" +
            $"{Environment.NewLine}DeviceId             {settings.DeviceId}" +
            $"{Environment.NewLine}Code                 {settings.FactoryCode}" +
            $"{Environment.NewLine}FriendlyName         {settings.FriendlyName}" +
            $"{Environment.NewLine}Autorun              {settings.Autorun}" +
            $"{Environment.NewLine}Host                 {settings.GetHost()}" +
            $"{Environment.NewLine}Port                 {settings.GetPort()}" +
            Environment.NewLine + "TaxItems             " + taxItemsDescription +
            Environment.NewLine + "************************************************************";
        }
    }
}
