/*
 * Holds one auto-print order row for binding; the generated observable properties notify the
 * derived flags, so they refresh whenever the key or status changes. The key's prefix, "tpl:" or
 * "gf:", decides which identifier the row can parse.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DalveTro.Services;

namespace DalveTro.ViewModels;

public partial class AutoPrintOrderStatusRow : ViewModelBase
{
    public const string CancelledStatus = "Order cancelled";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTemplifiedOrder))]
    [NotifyPropertyChangedFor(nameof(IsGfOrder))]
    [NotifyPropertyChangedFor(nameof(CanReplayOrder))]
    private string orderKey = string.Empty;

    [ObservableProperty]
    private string order = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanReplayOrder))]
    private string status = string.Empty;

    [ObservableProperty]
    private string? statusToolTip;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanReplayOrder))]
    private string time = string.Empty;

    [ObservableProperty]
    private bool canCancelOrder;

    public DateTimeOffset LastUpdatedAt { get; set; }

    public bool IsTemplifiedOrder => OrderKey.StartsWith("tpl:", StringComparison.OrdinalIgnoreCase);

    public bool IsGfOrder => OrderKey.StartsWith("gf:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replay is offered only for prefixed keys whose status matches Skipped, Failed or the
    /// cancelled text, ignoring case.
    /// </summary>
    public bool CanReplayOrder =>
        (IsTemplifiedOrder || IsGfOrder)
        && (string.Equals(Status, "Skipped", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Status, "Failed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Status, CancelledStatus, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For "tpl:123" this returns "123"; a bare "tpl:" returns empty.
    /// </summary>
    public string TemplifiedPrintId => IsTemplifiedOrder && OrderKey.Length > 4 ? OrderKey[4..] : string.Empty;

    public string GfMainEventId
    {
        get
        {
            if (!IsGfOrder)
            {
                return string.Empty;
            }

            // The search starts after "gf:", so "gf:77:5" finds index 5 and yields "77".
            int separatorIndex = OrderKey.IndexOf(':', 3);
            // A missing second colon gives -1, and "gf::" gives 3, which would be an empty id.
            if (separatorIndex <= 3)
            {
                return string.Empty;
            }

            return OrderKey[3..separatorIndex];
        }
    }
}
