namespace Shared.Common;

/// <summary>A choice in a list, shown by its text; the item may be null (e.g. "all").</summary>
public class Option<T>(T? item, string text)
{
    public T? Item { get; } = item;

    public string Text { get; } = text;
}
