/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Rallavik.Windows.Views
{
    public partial class ProcessingPill : UserControl
    {
        public ProcessingPill()
        {
            InitializeComponent();
        }
    }
}
