/*
 * Maps each FontAwesomeIcon enum field to the Unicode text given in its IconAttribute, read
 * through reflection.
 */
using Shared.Wpf.Enums;

namespace Shared.Wpf.Attributes;

[AttributeUsage(
    AttributeTargets.Field,
    Inherited = false,
    AllowMultiple = false)]
public sealed class IconAttribute(string unicode) : Attribute
{
    // https://fontawesome.com/v7/cheatsheet/free/solid

    public string Unicode { get; } = unicode;

    public static string GetIconUnicode(FontAwesomeIcon icon)
    {
        // Looks up the enum field by its name; a value with no named field, or a field without the
        // attribute, gives an empty string.
        var members = icon.GetType().GetMember(icon.ToString());

        if (members is not null && members.Length > 0)
        {
            var attributes = members[0].GetCustomAttributes(
                typeof(IconAttribute),
                inherit: false);

            if (attributes.Length > 0)
            {
                return ((IconAttribute)attributes[0]).Unicode;
            }
        }

        return string.Empty;
    }
}
