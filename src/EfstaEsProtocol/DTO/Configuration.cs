using Brarovo.Front.Api.EfstaEs.Helpers;

namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    using Newtonsoft.Json;

    /// <summary>
    /// Request body grouping the company, store and terminal settings under "Cmp", "Loc" and "Trm".
    /// </summary>
    internal sealed class Configuration
    {
        [JsonProperty("Cmp")] internal Company Company { get; set; }
        [JsonProperty("Loc")] internal Location Store { get; set; }
        [JsonProperty("Trm")] internal Terminal Terminal { get; set; }
    }

    /// <summary>
    /// Модель с данными о компании - основная часть настроек плагина
    /// </summary>
    internal sealed class Company
    {
        // [$ - optional] [String] Название компании/юр. лица
        [JsonProperty("Nam", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Name { get; set; }

        // [$ - optional] [String] Страна юр. лица (формат ISO 3166-1)
        [JsonProperty("Ctry", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Country { get; set; }

        // [$ - optional] [String] Юр. идентификатор
        [JsonProperty("TaxId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TaxId { get; set; }

        // [$ - optional] [String] Код ОКВЭД (французский)
        [JsonProperty("FR_NAF", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string CodeNaf { get; set; }

        // [$ - optional] [String] Название бренда (алиас)
        [JsonProperty("label", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Label { get; set; }

        // [$ - optional] [String] Адрес Юр. лица
        [JsonProperty("Adr", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Address { get; set; }

        // [$ - optional] [String] Город Юр. лица
        [JsonProperty("City", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string City { get; set; }

        // [$ - optional] [String] Индекс Юр. лица
        [JsonProperty("Zip", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Postcode { get; set; }

        // [$ - optional] [String] Доп. информация
        [JsonProperty("Info", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Info { get; set; }
    }

    /// <summary>
    /// Location and Company both use "Adr", "Zip", "City" and "label"; each class is serialised as
    /// its own nested object, so the names do not clash.
    /// </summary>
    internal sealed class Location  
    {
        // [$] [String] Уникальное имя TL - идентификатор ресторана
        [JsonProperty("TL", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TransactionLocation { get; set; }

        // [$ - optional] [String] Адрес ресторана
        [JsonProperty("Adr", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Address { get; set; }

        // [$ - optional] [String] Индекс ресторана
        [JsonProperty("Zip", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Postcode { get; set; }

        // [$ - optional] [String] Город ресторана
        [JsonProperty("City", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string City { get; set; }

        // [$ - optional] [String] Номер Сирен
        [JsonProperty("FR_SIR", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string NumberSiret { get; set; }

        // [$ - optional] [String] Название бренда (алиас)
        [JsonProperty("label", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Label { get; set; }
    }

    /// <summary>
    /// With DefaultValueHandling.Ignore, a null TT or SW is left out of the JSON rather than sent
    /// as null.
    /// </summary>
    internal sealed class Terminal
    {
        // [$] [String] Уникальное имя TT - идентификатор рабочей станции (ОС)
        [JsonProperty("TT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TransactionTerminal { get; set; }

        // [!] [String] ИС + версия
        [JsonProperty("SW", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string SoftwareAndVersion { get; set; }
    }
}
