/*
 * Event record wrapping one changed entity of type T.
 */
namespace Shared.Events;

public record EntityChangedEvent<T>(T Entity);
