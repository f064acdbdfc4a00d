namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    using Newtonsoft.Json;

    /// <summary>
    /// Модель ответа на запрос с конфигурацией EFR - НЕ ДОКУМЕНТИРОВАНО В DEV МАНУАЛЕ
    /// </summary>
    internal sealed class ConfigurationCompletion
    {
        /// <summary>
        /// Read back as a bool; any meaning beyond what the service returns is not set here.
        /// </summary>
        [JsonProperty("RN_TT")]
        internal bool RN_TT { get; set; }
        /// <summary>
        /// Nested Result gives the code and messages for the configuration call.
        /// </summary>
        [JsonProperty("Result")]
        internal Result Result { get; set; }
    }
}
