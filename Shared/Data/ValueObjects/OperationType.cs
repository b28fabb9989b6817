/*
 * Picks, in DocumentService, which stock side each allocation moves; Incoming only adds, Outgoing
 * only removes.
 */
namespace Shared.Data.ValueObjects;

public enum OperationType
{
    Incoming,
    Outgoing,
    Internal,
    Hatchery,
    ProductionIn,
}
