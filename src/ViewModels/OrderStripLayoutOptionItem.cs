/*
 * Pairs an OrderStripLayout value with the text shown for it in option lists.
 */
namespace DalveTro.ViewModels;

public class OrderStripLayoutOptionItem
{
    public string Description { get; set; } = string.Empty;
    public OrderStripLayout Value { get; set; }
}
