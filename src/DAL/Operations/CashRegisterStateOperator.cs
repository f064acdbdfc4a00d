/*
 * Keeps one cash register row per session, creates a session's row the first time it is asked for,
 * and applies cash and income deltas to it.
 */
using System.Linq;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.DAL.Operations.Interfaces;

namespace Brarovo.Front.Api.EfstaEs.DAL.Operations
{
  internal class CashRegisterStateOperator : StorageOperator, ICashRegisterStateOperator
  {
    public CashRegisterState GetCashRegisterState(int sessionNumber)
    {
      var dto = Context.CashRegisterStates.FirstOrDefault(x => x.Session == sessionNumber);
      if (dto == null)
      {
        // A new session carries over the cash of the highest-numbered stored session but starts
        // TotalIncome at zero. For example, a previous Cache of 150 gives the new row Cache 150
        // and TotalIncome 0.
        var prev = GetLastCashRegisterState();

        dto = new CashRegisterState() {Session = sessionNumber, Cache = prev?.Cache ?? 0m};
        Context.CashRegisterStates.Add(dto);
        Context.SaveChanges();
      }

      return dto;
    }

    public CashRegisterState GetLastCashRegisterState()
    {
      var lastState = Context.CashRegisterStates.OrderByDescending(s => s.Session).FirstOrDefault();

      // With no rows stored, an unsaved zero state with Session 0 is returned instead of null, and
      // it is not added to the context.
      if (lastState == null)
      {
        lastState = new CashRegisterState()
        {
          Cache = 0,
          TotalIncome = 0
        };
      }

      return lastState;
    }

    public CashRegisterState CreateOrUpdateCashRegisterState(int sessionNumber, decimal deltaCash,
        decimal deltaTotalIncome)
    {
      // The row is fetched or created first, so the deltas always apply to a tracked row. For
      // example, Cache 100 with deltaCash -20 becomes 80.
      var dto = GetCashRegisterState(sessionNumber);
      dto.Cache += deltaCash;
      dto.TotalIncome += deltaTotalIncome;
      Context.SaveChanges();
      return dto;
    }
  }
}
