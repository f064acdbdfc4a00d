/*
 * Generic entity base that gives subclasses a key-annotated Id of type TKey.
 */
using System.ComponentModel.DataAnnotations;

namespace Brarovo.Front.Api.EfstaEs.DAL.Entities
{
    internal class BaseEntity<TKey>
    {
        [Key]
        public TKey Id { get; set; }
    }
}
