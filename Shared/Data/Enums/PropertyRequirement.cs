/*
 * Whether a property is hidden, shown but optional, or required; Hidden is the default value, 0.
 */
namespace Shared.Data.Enums;

public enum PropertyRequirement
{
    Hidden,
    OptionalVisible,
    Required,
}
