/*
 * Ids restricts DocumentService.GetAllAsync to those documents; null means no restriction, an
 * empty list matches none.
 */
namespace Shared.Data.Filters;

public class DocumentFilter
{
    public List<Guid>? Ids { get; set; }
}
