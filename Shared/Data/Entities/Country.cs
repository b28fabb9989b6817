/*
 * A country row keyed by Id, with its two-letter ISO code and name.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class Country : IEntity
{
    public Guid? Id { get; set; }
    public string Iso2 { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
