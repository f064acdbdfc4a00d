/*
 * Access to per-session cash register state, with the same three members as IStorage. Because it
 * is IDisposable, the caller that obtains it must dispose it.
 */
using System;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;

namespace Brarovo.Front.Api.EfstaEs.DAL.Operations.Interfaces
{
    /// <summary>
    /// Интерфейс оператора доступа к состоянию кассового аппарата, состоящих из ДС, выручки.
    /// </summary>
    internal interface ICashRegisterStateOperator : IDisposable
    {
        CashRegisterState GetLastCashRegisterState();
        CashRegisterState CreateOrUpdateCashRegisterState(Int32 sessionNumber, Decimal deltaCash, Decimal deltaTotalIncome);
        CashRegisterState GetCashRegisterState(Int32 sessionNumber);
    }
}
