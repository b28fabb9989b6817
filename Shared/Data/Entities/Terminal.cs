/*
 * A terminal with code and name, tied to a document series and to a location, each by Id and
 * optional loaded object.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class Terminal : IEntity
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public Guid? LocationId { get; set; }
    public Location? Location { get; set; }
}
