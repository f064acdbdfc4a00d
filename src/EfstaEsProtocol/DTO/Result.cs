using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    /// <summary>
    /// Result block returned inside every completion type.
    /// </summary>
    internal sealed class Result
    {
        [JsonProperty("RC")] internal ResultCode ResultCode { get; set; }

        /// <summary>
        /// Код ошибки. 
        /// Код числом - либо стандартный код HTTP, либо код из таблицы кодов возврата ниже
        /// Код массивом строк - от 2х и больше пар "код-значение"
        /// <para>11001: {DEBUG MESSAGE}       Debug message should be used during the verification phase but not presented to the user</para>
        /// <para>20008  inconsistent protocol messages - Incorrect Transaction number sequence</para>
        /// <para>20009  physical storage error - Data storage is damaged</para>
        /// <para>20014  inconsistent protocol messages - Connection restored, Connection Not Working, more than 24 hours</para>
        /// </summary>
        [JsonProperty("ErrorCode")]
        internal JToken ErrorCode { get; set; }

        /// <summary>
        /// ErrorCode can be null, a scalar or an array. An array is joined, so ["20008","x"] gives
        /// "20008, x", and a scalar is returned as a string.
        /// </summary>
        internal string ErrorCodeStr => ErrorCode == null ? null :
            ErrorCode.HasValues ?
                string.Join(", ", ErrorCode.ToObject<List<string>>()) :
                ErrorCode.ToObject<string>();

        /// <summary>
        /// Сообщение об ошибке. Показывается пользователю
        /// </summary>
        [JsonProperty] internal string UserMessage { get; set; }

        /// <summary>
        /// Сообщение об ошибке. Используется во время разработки
        /// </summary>
        [JsonProperty("Warning")]
        internal List<string> DebugMessage { get; set; }
    }
}
