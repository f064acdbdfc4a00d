using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.EfstaEs.DAL;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Brarovo.Front.Api.EfstaEs.Resources;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

namespace Brarovo.Front.Api.EfstaEs.Services.EFRServices
{
    /// <summary>
    /// Represents the service for EFR API within the <see cref="PluginContext"/> 
    /// </summary>
    internal class EfstaAPIService: IEfstaAPIService
    {
        /// <summary>
        /// Query string for the "/find" call, passed as is. It is set as the whole query of the
        /// URL, so any change here changes what the service returns.
        /// </summary>
        private const string TakeTheLastTransactionFromTheLists = "RN=def&limit=1rows5000ms&_=Tra";

        private readonly IConfigService _configService;

        /// <summary>
        /// Creates an instance of <see cref="EfstaAPIService" />
        /// </summary>
        public EfstaAPIService(IConfigService configService)
        {
            _configService = configService;
        }

        /// <summary>
        /// Gets the full url address for the base url from settings plus given <paramref name="pathValue"/>
        /// </summary>
        private Uri GetFullUrl(string pathValue)
        {
            // Always plain HTTP. Host and port are read from config on every call, so an address
            // pushed from the main terminal takes effect on the next request.
            return new UriBuilder(Uri.UriSchemeHttp, _configService.Config.Host, _configService.Config.Port, pathValue).Uri;
        }

        /// <summary>
        /// Gets the full url address for the base url from settings plus given <paramref name="pathValue"/> and <paramref name="extraValue"/>
        /// </summary>
        private Uri GetFullUrl(string pathValue, string extraValue)
        {
            // The extra value is passed as the fragment/extra part of UriBuilder. Callers prefix
            // it with "?" so that it ends up as the query string.
            return new UriBuilder(Uri.UriSchemeHttp, _configService.Config.Host, _configService.Config.Port, pathValue, extraValue).Uri;
        }

        /// <inheritdoc />
        public RootTransactionCompletion Register(Transaction tra)
        {
            // The transaction is wrapped in an object with a "Tra" property, because the register
            // endpoint expects the message under that key.
            return Register<RootTransactionCompletion>(new { Tra = tra });
        }

        /// <summary>
        /// Sends request and gets response for "/render/text" EFR URL, which returns the EFR current configuration
        /// </summary>
        /// <returns>Text response of EFR current configuration</returns>
        public string Render()
        {
            // A GET with an empty body. PostRequest writes a body only for POST, so the empty
            // string is never sent.
            var request = PostRequest(GetFullUrl("/render/text"), string.Empty, "GET");
            return GetResponse(request);
        }

        /// <summary>
        /// Sends request and gets response for "find" EFR URL, which returns the EFR last transactions
        /// </summary>
        /// <returns>Text response of EFR last transactions</returns>
        public string LastTransactions()
        {
            var url = GetFullUrl("/find");
            // Replaces any query already on the URL with the fixed transaction filter.
            var builder = new UriBuilder(url) { Query = TakeTheLastTransactionFromTheLists };
            var request = PostRequest(builder.Uri, string.Empty, "GET");
            return GetResponse(request);
        }

        /// <summary>
        /// Gets the SAF-T report from EFR
        /// </summary>
        /// <param name="dateFrom">The begin of the period (inclusive)</param>
        /// <param name="dateTill">The end of the period (inclusive)</param>
        /// <param name="rn">Reporting node. Not required.</param>
        public byte[] GetSAFTReport(DateTime dateFrom, DateTime dateTill, string rn = null)
        {
           // Dates are formatted as yyyy-MM-dd, so the time of day is dropped. The rn parameter is
           // appended only when it is non-empty, and its value is inserted without escaping.
           var builder = new UriBuilder(
                Uri.UriSchemeHttp,
                _configService.Config.Host,
                _configService.Config.Port,
                "/control/export",
                $"?from={dateFrom:yyyy-MM-dd}&till={dateTill:yyyy-MM-dd}{(!string.IsNullOrEmpty(rn) ? $"&rn={rn}" : string.Empty)}"
            );
            // The body is read as raw bytes instead of text, because the export is binary. A
            // non-success status throws WebException here without the logging that GetResponse
            // adds.
            using (var resp = (HttpWebResponse)PostRequest(builder.Uri, string.Empty, "GET").GetResponse())
            using (Stream stream = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <inheritdoc />
        public RootAuditCompletion SendAudit(Audit audit)
        {
            // Audits go to the same register endpoint as transactions, wrapped under the "Aud"
            // key.
            return Register<RootAuditCompletion>(new { Aud = audit });
        }

        /// <summary>
        /// Calls POST "/register" EFR URL
        /// </summary>
        /// <typeparam name="TResponse">expected value</typeparam>
        /// <param name="requestDto">message to send</param>
        /// <returns>signed receipt</returns>
        private TResponse Register<TResponse>(object requestDto)
        {
            // The relative path has no leading slash. UriBuilder still produces "/register".
            return Call<TResponse>(requestDto, GetFullUrl("register"));
        }

        /// <inheritdoc />
        public RootTransactionCompletion RegisterVoid(TransactionCompletion tra)
        {
            // The completed transaction is wrapped in a voiding message and posted to the void
            // endpoint, not to the plain register endpoint.
            return Call<RootTransactionCompletion>(new VoidingTransaction(tra), GetFullUrl("register/void"));
        }

        /// <summary>
        /// Calls POST "/cfg" EFR URL
        /// </summary>
        /// <returns>Cfg message</returns>
        public Configuration GetCurrentConfiguration()
        {
            // This uses Newtonsoft directly, not JsonWrapper, so the response is not logged the
            // way Call logs it.
            var response = GetResponse(PostRequest(GetFullUrl("/cfg"), string.Empty, "GET"));
            return JsonConvert.DeserializeObject<Configuration>(response);
        }

        /// <inheritdoc />
        public ConfigurationCompletion Reconfigure(Configuration cfg)
        {
            // This costs two requests: one GET to decide which cfg URL applies, then the POST of
            // the new configuration. Full logging is turned off for that probe.
            return Call<ConfigurationCompletion>(new { Cfg = cfg }, GetEfrCfgUrl(cfg, false));
        }

        /// <summary>
        /// Retrieves <see cref="Uri"/> regarding different condition
        /// </summary>
        /// <param name="cfg">cfg of EFR</param>
        /// <param name="logFullInfo">log full information</param>
        /// <returns>the cfg URL of the terminal's reporting node, if the prefix-aware configurations are supported; otherwise the default cfg URL</returns>
        private Uri GetEfrCfgUrl(Configuration cfg, bool logFullInfo = true)
        {
            // A short 2 s timeout keeps the probe from stalling a reconfiguration when the service
            // is unreachable. A failure here throws, and the POST is never made.
            var rnDef = Call<ConfigurationCompletion>(null, GetFullUrl("cfg", "?RN=def"), "GET", timeout: 2000, logFullInfo: logFullInfo);
            // When RN_TT is set, the reporting node is
            // "<TransactionLocation>_<TransactionTerminal>", or just the terminal when there is no
            // location. For example, location "S1" and terminal "T2" give RN=S1_T2.
            if (rnDef.RN_TT)
                return GetFullUrl("cfg", $"?RN={(string.IsNullOrEmpty(cfg.Store.TransactionLocation) ? string.Empty : cfg.Store.TransactionLocation + "_")}{cfg.Terminal.TransactionTerminal}");
            return GetFullUrl("cfg", "?RN=def");
        }

        /// <summary>
        /// Retrieves the current state of the EFR
        /// </summary>
        /// <param name="logFullInfo">log full information</param>
        /// <returns>current state of the EFR</returns>
        public EfrState GetEfrState(bool logFullInfo = true)
        {
            // A short 2 s timeout so a state poll fails fast when the service is down.
            return Call<EfrState>(null, GetFullUrl("state"), "GET", timeout: 2000, logFullInfo: logFullInfo);
        }

        /// <summary>
        /// Checks the result of EFR Services Action
        /// </summary>
        /// <param name="result">result of the operation</param>
        public void CheckError(Result result)
        {
            // Any code other than OK is turned into a DeviceException.
            if (result.ResultCode != ResultCode.OK)
            {
                // The message is chosen in order. First UserMessage. Then the text after the last
                // '#' in the first debug line containing the error code. Then a generic resource
                // text.
                var deviceMessage = result?.UserMessage ?? result?.DebugMessage?.Where(x => result.ErrorCodeStr != null && x.Contains(result.ErrorCodeStr)).FirstOrDefault()?.Split('#').LastOrDefault() ?? EfstaEsResources.EfrDataExchangeError;
                PluginContext.Log.DebugError($"Error occured.{Environment.NewLine}" +
                    $"  ResultCode: {result.ResultCode}{Environment.NewLine}" +
                    $"  ErrorCode: {result.ErrorCodeStr}{Environment.NewLine}" +
                    $"  UserMessage: {result.UserMessage}{Environment.NewLine}" +
                    $"  DebugMessage:{Environment.NewLine}    {string.Join($"{Environment.NewLine}    ", result.DebugMessage ?? new List<string>())}");
                throw new DeviceException(deviceMessage);
            }

            // A successful result that still carries a code or a message is only logged as a
            // warning and does not throw.
            if (result.ErrorCodeStr != null || result.UserMessage != null || result.DebugMessage != null)
            {
                PluginContext.Log.DebugWarn($"Warning occured.{Environment.NewLine}" +
                    $"  ResultCode: {result.ResultCode}{Environment.NewLine}" +
                    $"  ErrorCode: {result.ErrorCodeStr}{Environment.NewLine}" +
                    $"  UserMessage: {result.UserMessage}{Environment.NewLine}" +
                    $"  DebugMessage:{Environment.NewLine}    {string.Join($"{Environment.NewLine}    ", result.DebugMessage ?? new List<string>())}");
            }
        }

        /// <summary>
        /// Calls <paramref name="httpMethod"/> method of EFR URL
        /// </summary>
        /// <typeparam name="TResponse">expected value</typeparam>
        /// <param name="requestDto">the body of the request</param>
        /// <param name="url">the resource path</param>
        /// <param name="httpMethod">the method to use in the request</param>
        /// <param name="callerName">the name of the member from which this method was called</param>
        /// <param name="timeout">timeout for the <seealso cref="HttpWebRequest"/> in milliseconds, see <seealso cref="WebRequest.Timeout"/></param>
        /// <param name="logFullInfo">log full information</param>
        /// <returns>the deserialized object from the JSON of the response body</returns>
        private static TResponse Call<TResponse>(object requestDto, Uri url, string httpMethod = "POST", [CallerMemberName] string callerName = null, int? timeout = null, bool logFullInfo = true)
        {
            PluginContext.Log.DebugInfo($"{nameof(EfstaAPIService)}.{callerName} {httpMethod} {url}");
            // requestDto is null for GET calls. PostRequest ignores the serialized text unless the
            // method is POST.
            var json = JsonWrapper.SerializeToJson(requestDto, logFullInfo);
            var request = PostRequest(url, json, httpMethod, timeout, logFullInfo);
            // A non-2xx reply with a body is returned as text rather than thrown, so the caller
            // deserializes the service's error payload.
            String response = GetResponse(request, logFullInfo);
            return JsonWrapper.DeserializeFromJson<TResponse>(response, logFullInfo);
        }

        /// <summary>
        /// Creates a <see cref="HttpWebRequest"/>
        /// </summary>
        /// <param name="url">the resource path</param>
        /// <param name="data">the data to use in the request</param>
        /// <param name="httpMethod">the method to use in the request</param>
        /// <param name="timeoutInMilliseconds">timeout for the <paramref name="httpMethod"/> in milliseconds, see <seealso cref="WebRequest.Timeout"/></param>
        /// <param name="logFullInfo">log full information</param>
        /// <returns>created <see cref="HttpWebRequest"/></returns>
        private static HttpWebRequest PostRequest(Uri url, string data, string httpMethod, int? timeoutInMilliseconds = null, bool logFullInfo = true)
        {
            HttpWebRequest request;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = httpMethod;
                if (timeoutInMilliseconds.HasValue)
                    request.Timeout = timeoutInMilliseconds.Value;
                // Only POST writes a body. GET requests must not open the request stream.
                if (httpMethod == "POST")
                {
                    request.ContentType = "application/json; encoding='utf-8'";
                    // ContentLength must match the UTF-8 byte count, not the string length, or
                    // non-ASCII text would be cut off.
                    var bytes = Encoding.UTF8.GetBytes(data);
                    request.ContentLength = bytes.Length;
                    using (var requestStream = request.GetRequestStream())
                        requestStream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                var message = $"{nameof(EfstaAPIService)}.{nameof(PostRequest)}.";
                if (logFullInfo)
                    PluginContext.Log.DebugError(message, ex);
                else
                    PluginContext.Log.DebugError($"{message} {ex.GetType().FullName}: {ex.Message}");
                // The exception is rethrown after logging, so the caller still sees the original
                // failure.
                throw;
            }
            return request;
        }

        /// <summary>
        /// Gets the response from the Web service
        /// </summary>
        /// <param name="request">request to EFR Web service</param>
        /// <param name="logFullInfo">log full information</param>
        /// <returns>the text response from the Web service</returns>
        private static string GetResponse(HttpWebRequest request, bool logFullInfo = true)
        {
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return GetResponse(response);
                }
            }
            catch (WebException we)
            {
                // Error statuses, such as 4xx or 5xx, arrive as WebException with a Response
                // attached. The body is still read and returned, so the caller can parse the
                // result's error details.
                if (we.Response != null)
                {
                    var wecResponse = (HttpWebResponse)we.Response;
                    var message = $"{nameof(EfstaAPIService)}.{nameof(GetResponse)}. " +
                        $"{nameof(WebExceptionStatus)}: {we.Status}, " +
                        $"{nameof(HttpStatusCode)}: ({(int)wecResponse.StatusCode}) {wecResponse.StatusCode}.";
                    if (logFullInfo)
                        PluginContext.Log.DebugError(message, we);
                    else
                        PluginContext.Log.DebugError($"{message} {we.GetType().FullName}: {we.Message}");
                    try
                    {
                        return GetResponse(wecResponse);
                    }
                    catch (Exception ex)
                    {
                        if (logFullInfo)
                            PluginContext.Log.DebugError($"{nameof(EfstaAPIService)}.{nameof(GetResponse)}.", ex);
                        else
                            PluginContext.Log.DebugError($"{nameof(EfstaAPIService)}.{nameof(GetResponse)}. {ex.GetType().FullName}: {ex.Message}");
                        throw;
                    }
                }
                else
                {
                    // There is no response at all, as with a timeout or a refused connection, so
                    // there is nothing to parse and the exception is rethrown.
                    var message = $"{nameof(EfstaAPIService)}.{nameof(GetResponse)}. " +
                        $"{nameof(WebExceptionStatus)}: {we.Status}.";
                    if (logFullInfo)
                        PluginContext.Log.DebugError(message, we);
                    else
                        PluginContext.Log.DebugError($"{message} {we.GetType().FullName}: {we.Message}");
                    throw;
                }
            }
            catch (Exception ex)
            {
                if (logFullInfo)
                    PluginContext.Log.DebugError($"{nameof(EfstaAPIService)}.{nameof(GetResponse)}.", ex);
                else
                    PluginContext.Log.DebugError($"{nameof(EfstaAPIService)}.{nameof(GetResponse)}. {ex.GetType().FullName}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Gets the response from the Web service
        /// </summary>
        /// <param name="response">response from EFR Web service</param>
        /// <returns>the text response from the Web service</returns>
        private static string GetResponse(HttpWebResponse response)
        {
            using (var sr = response.GetResponseStream())
            {
                using (var reader = new StreamReader(sr))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
