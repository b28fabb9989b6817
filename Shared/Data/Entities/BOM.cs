/*
 * A named set of component lines for one product; deleting it deletes its lines.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class BOM : IEntity
{
    public Guid? Id { get; set; }
    public Guid? ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<BOMLine>? Lines { get; set; } = [];
}
