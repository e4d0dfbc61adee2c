/*
 * Shows a photo-confirmation message box as an Avalonia control. The parameterless constructor
 * builds the visual tree, and the other chains to it before binding the supplied view model.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using System;

namespace DalveTro;

public partial class MessageBoxPhotoConfirmView : UserControl
{
  public MessageBoxPhotoConfirmView()
  {
    InitializeComponent();
    // Sample values only appear in the designer preview, never at runtime.
    if (Design.IsDesignMode)
    {
      DataContext = new ConfirmPhotoViewModel(
          title: "Photos Already Exist",
          message: "1420 photos already exist for this event. The following values may change to match the values in the folder.",
          acceptText: "Yes, add this card",
          rejectText: "No",
          photographer: "1531",
          photoDate: "250810",
          startNumber: "1421",
          NotificationType.Warning
      );
    }
  }

  public MessageBoxPhotoConfirmView(ConfirmPhotoViewModel vm) : this()
  {
    // Replaces any design-time context set by the chained constructor; null throws.
    DataContext = vm ?? throw new ArgumentNullException(nameof(vm));
  }
}
