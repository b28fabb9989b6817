/*
 * Event record wrapping a value of type T; as a record, equal values give equal events.
 */
namespace Shared.Events;

public record EntitiesChangedEvent<T>(T Entity);
