/*
 * A handling unit, such as a pallet, with its identifier, a counter and its type.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class HandlingUnit : IEntity
{
    public Guid? Id { get; set; }
    public string HandlingUnitIdentifier { get; set; } = string.Empty;
    public int Counter { get; set; }
    public Guid? HandlingUnitTypeId { get; set; }
    public HandlingUnitType? HandlingUnitType { get; set; }
}
