/*
 * Stores one row per session, keyed by session number, with the cash sum and the total income from
 * start.
 */
using System.ComponentModel.DataAnnotations;

namespace Brarovo.Front.Api.EfstaEs.DAL.Entities
{
    internal class CashRegisterState
    {
        [Key]
        public int SessionNumber { get; set; }

        public decimal CashSum { get; set; }

        public decimal TotalIncomeFromStart { get; set; }
    }
}
