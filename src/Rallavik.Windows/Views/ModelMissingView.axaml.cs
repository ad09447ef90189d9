using Avalonia.Controls;

namespace Rallavik.Windows.Views;

/// <summary>
/// UserControl shown in the HUD when the selected speech model is missing.
/// It shows a title and a detail line, an optional action button, a button
/// to switch to the cloud service, and a close button.
/// </summary>
public partial class ModelMissingView : UserControl
{
    public ModelMissingView()
    {
        // Loads the controls declared in the paired .axaml file; without it the view stays empty.
        InitializeComponent();
    }
}
