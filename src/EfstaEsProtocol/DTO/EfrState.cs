namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    using Newtonsoft.Json;

    /// <summary>
    /// Модель с информацией о состоянии EFR - НЕ ДОКУМЕНТИРОВАНО В DEV МАНУАЛЕ
    /// </summary>
    internal sealed class EfrState
    {
        /// <summary>
        /// Has no JsonProperty, so it binds by the name "Version", which Json.NET matches
        /// case-insensitively.
        /// </summary>
        internal string Version { get; set; }
        // [$ - optional] [String] Информация о том, что EFR инициализирован
        [JsonProperty("RN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RN { get; set; }
    }
}
