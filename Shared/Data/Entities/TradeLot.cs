/*
 * A code shared by lots; SaveLotAsync finds or creates one per lot code.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class TradeLot : IEntity
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
}
