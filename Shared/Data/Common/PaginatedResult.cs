/*
 * One page of items, with its page number and the total number of pages.
 */
namespace Shared.Data.Common;

public class PaginatedResult<T>
{
    public List<T> Items { get; set; } = [];

    public int CurrentPage { get; set; }

    public int TotalPages { get; set; }
}
