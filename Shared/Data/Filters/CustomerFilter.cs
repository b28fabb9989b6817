/*
 * CustomerService filters by Active when it has a value; null leaves every customer in.
 */
namespace Shared.Data.Filters;

public class CustomerFilter
{
    public bool? Active { get; set; }
}
