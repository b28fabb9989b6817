/*
 * Declares the ProductHandlingUnitTypeMapping service: only the shared entity calls, nothing
 * added.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IProductHandlingUnitTypeMappingService : IEntityService<ProductHandlingUnitTypeMapping>
{
}
