/*
 * Active/inactive status row; ActiveCode and ActiveId name the seeded active row so code can use
 * it directly.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class ActivityStatus : IEntity
{
    public const string ActiveCode = "active";
    public static readonly Guid ActiveId = new("00000005-0000-0000-0000-000000000001");

    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
