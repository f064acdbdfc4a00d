/*
 * Reports no supported commands to the host, with false as the second result argument.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        public QueryInfoResult GetQueryInfo()
        {
            PluginLog.StartMethod(PluginContext.Log);

            return new QueryInfoResult(new List<SupportedCommand>(), false);
        }
    }
}
