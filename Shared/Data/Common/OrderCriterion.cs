/*
 * One sort key for T, kept as an expression so a query provider can translate it, together with
 * its direction.
 */
using System.Linq.Expressions;

namespace Shared.Data.Common;

public class OrderCriterion<T>(Expression<Func<T, object>> keySelector, SortDirection direction)
{
    public Expression<Func<T, object>> KeySelector { get; } = keySelector;

    public SortDirection Direction { get; } = direction;
}
