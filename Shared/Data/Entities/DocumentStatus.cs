/*
 * A document status row: its code, such as draft, and Portuguese description.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class DocumentStatus : IEntity
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
