/*
 * Fixed carrier choices by code and display name; List builds a new list on each call.
 */
namespace Shared.Data.ValueObjects;

public record CarrierType(string Code, string Name)
{
    public static List<CarrierType> List() => [new("own", "Frota própria"), new("thirdparty", "Transportadora externa")];
}
