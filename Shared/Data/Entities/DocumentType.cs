/*
 * A document type with code, description and operation type; EXId and OPId name the seeded
 * shipment and production-order types for direct use.
 */
using Shared.Data.Common;
using Shared.Data.ValueObjects;

namespace Shared.Data.Entities;

public class DocumentType : IEntity
{
    public static readonly Guid EXId = new("00000010-0000-0000-0000-000000000002");
    public static readonly Guid OPId = new("00000010-0000-0000-0000-000000000009");

    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public OperationType OperationType { get; set; }
}
