// Stand-in for ELROLIN.Core.Entity (company framework, served by no registry):
// the entity base class with its auto-increment key.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Core.Entity
{
    /// <summary>
    /// 实体基类
    /// </summary>
    public abstract class EntityBase
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long id { get; set; }
    }
}
