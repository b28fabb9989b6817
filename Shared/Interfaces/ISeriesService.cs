/*
 * Service for Series with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ISeriesService : IEntityService<Series>
{
}
