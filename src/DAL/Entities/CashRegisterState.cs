/*
 * Cash register totals for each session: the cash held and the total income, keyed by session
 * number.
 */
using System.ComponentModel.DataAnnotations;

namespace Brarovo.Front.Api.EfstaEs.DAL.Entities
{
  internal class CashRegisterState
  {
    public CashRegisterState()
    { }
    [Key]
    public int Session { get; set; }
    [Required]
    public decimal Cache { get; set; }
    [Required]
    public decimal TotalIncome { get; set; }
  }
}
