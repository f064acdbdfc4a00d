/*
 * Factory through which the Front API creates the EFSTA cash register. It builds the default
 * settings when constructed, and each Create call makes a new EfstaEsCashRegister and records its
 * device id. Other services reach that state through IEfstaFactory: Register, DeviceId, TaxItems
 * and PaymentTypes.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.EfstaEs.Resources;

namespace Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory
{
    internal interface IEfstaFactory : ICashRegisterFactory
    {
        event Action<EfstaSettings> OnSettingsChanged;
        Guid DeviceId { get; }
        IEnumerable<FiscalRegisterTaxItem> TaxItems { get; }
        IEnumerable<FiscalRegisterPaymentType> PaymentTypes { get; }

        EfstaEsCashRegister Register { get; }
    }

    internal sealed class EfstaEsFactory : IEfstaFactory
    {
        internal const string CodeName = "EFSTA [ES]";
        private EfstaEsCashRegister _registerInstance;
        private readonly IServiceProvider serviceProvider;
        private Guid _deviceId;

        /// <summary>
        /// Throws ArgumentNullException with a resource message until Create has run at least once.
        /// </summary>
        public EfstaEsCashRegister Register => _registerInstance ?? throw new ArgumentNullException(
                                                  nameof(_registerInstance),
                                                  EfstaEsResources.RegisterNotAvailable);

        public DeviceSettings DefaultDeviceSettings { get; }
        public event Action<EfstaSettings> OnSettingsChanged;
        public Guid DeviceId => _deviceId;

        /// <summary>
        /// The cast holds because CreateDefault always returns a CashRegisterSettings. Both lists
        /// come from the defaults, not from the settings passed to Create.
        /// </summary>
        public IEnumerable<FiscalRegisterTaxItem> TaxItems => ((CashRegisterSettings)DefaultDeviceSettings).FiscalRegisterTaxItems;

        public IEnumerable<FiscalRegisterPaymentType> PaymentTypes => ((CashRegisterSettings)DefaultDeviceSettings).FiscalRegisterPaymentTypes;


        public EfstaEsFactory(IServiceProvider serviceProvider)
        {
            DefaultDeviceSettings = SettingsHelpers.CreateDefault();
            this.serviceProvider = serviceProvider;
        }

        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            // Checked first, so a null argument leaves the previous register and device id
            // unchanged.
            if (settings is null) throw new ArgumentNullException(nameof(settings));

            // Each call replaces the held register, so later reads of Register return the newest
            // one.
            _registerInstance = new EfstaEsCashRegister(deviceId, settings, serviceProvider);
            _deviceId = deviceId;
            return Register;
        }

        public string FactoryCode => CodeName;
        public string Description => CodeName;
    }
}
