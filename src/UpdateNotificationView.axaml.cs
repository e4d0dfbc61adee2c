/*
 * Loads the control's Avalonia markup and, only inside the designer previewer, fills it with
 * sample update text.
 */
using Avalonia.Controls;

namespace DalveTro;

public partial class UpdateNotificationView : UserControl
{
    public UpdateNotificationView()
    {
        this.InitializeComponent();

        if (Avalonia.Controls.Design.IsDesignMode)
        {
            // At runtime this branch is skipped, so the caller must set DataContext; the empty
            // callbacks make these preview buttons do nothing.
            this.DataContext = new ViewModels.UpdateNotificationViewModel(
                "New update found",
                "Version 2.5.6 is available. Do you want to download & install it now?",
                "Install",
                () => { },
                "Remind later",
                () => { }
            );
        }
    }
}
