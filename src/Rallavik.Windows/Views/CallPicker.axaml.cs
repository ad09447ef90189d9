using Avalonia.Controls;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Views
{
    public partial class CallPicker : UserControl
    {
        public CallPicker()
        {
            InitializeComponent();
            var s = this.FindControl<ContactSearch>("Search");
            if (s != null)
                s.Picked += (number, name) =>
                {
                    if (DataContext is AppState a) a.RequestCall(number, name);
                };
        }
    }
}
