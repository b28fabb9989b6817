/*
 * Tells whether a stock movement brings stock in or takes it out.
 */
namespace Data.Entities.Enums;

public enum StockMovementDirection
{
    Inbound,
    Outbound,
}
