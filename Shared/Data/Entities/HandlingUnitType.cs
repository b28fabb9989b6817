/*
 * Kind of handling unit; PalletCode is the code of the seeded pallet type.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class HandlingUnitType : IEntity
{
    public const string PalletCode = "pallet";

    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
