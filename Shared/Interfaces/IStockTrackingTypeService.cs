/*
 * Service for StockTrackingType with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IStockTrackingTypeService : IEntityService<StockTrackingType>
{
}
