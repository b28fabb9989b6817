/*
 * Marks a class the database context maps as an entity, keyed by Id.
 */
namespace Shared.Data.Common;

public interface IEntity
{
    Guid? Id { get; set; }
}
