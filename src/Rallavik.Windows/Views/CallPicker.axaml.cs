/*
 * Relays each contact picked in the embedded search control to the bound application state as a
 * call request, passing the number and name.
 */
using Avalonia.Controls;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Views
{
    public partial class CallPicker : UserControl
    {
        public CallPicker()
        {
            InitializeComponent();
            var search = this.FindControl<ContactSearch>("Search");
            if (search != null)
                search.Picked += (number, name) =>
                {
                    // The DataContext is checked at pick time, so an AppState assigned after
                    // construction still gets the call; any other context ignores the pick.
                    if (DataContext is AppState appState) appState.RequestCall(number, name);
                };
        }
    }
}
