/*
 * Event record wrapping one updated entity of type T.
 */
namespace Shared.Events;

public record EntityUpdatedEvent<T>(T Entity);
