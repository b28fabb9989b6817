/*
 * A product type with code, name and the lot type its products' lots take; DocumentService falls
 * back on this LotTypeId when a new lot comes without a lot type.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class ProductType : IEntity
{
    /// <summary>
    /// Fixed Ids of known product types, for code to compare against.
    /// </summary>
    public static readonly Guid RawEggId = new("00000004-0000-0000-0000-000000000001");
    public static readonly Guid GradedEggId = new("00000004-0000-0000-0000-000000000002");
    public static readonly Guid ConsumableId = new("00000004-0000-0000-0000-000000000004");
    public static readonly Guid PackingMaterialId = new("00000004-0000-0000-0000-000000000005");

    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Guid? LotTypeId { get; set; }
    public LotType? LotType { get; set; }
}
