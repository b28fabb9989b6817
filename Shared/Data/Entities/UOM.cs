/*
 * A unit of measure with code, name and category; BaseUnitId is a fixed Id for code to compare
 * against.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class UOM : IEntity
{
    public static readonly Guid BaseUnitId = new("00000007-0000-0000-0000-000000000001");

    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Guid? CategoryId { get; set; }
}
