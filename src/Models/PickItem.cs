/*
 * Outcome of a pick: a cancel flag and the chosen items, each with id, name, resource key and
 * parent id.
 */
namespace DalveTro.Models;

public class PickResult
{
    public bool Cancelled { get; set; }

    public List<PickItem> Items { get; set; } = new();
}

public class PickItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    public string ResourceKey { get; set; } = "";

    public string ParentId { get; set; } = "";

    /// <summary>
    /// Lists and text controls that show the item use its Name.
    /// </summary>
    public override string ToString() => Name;
}
