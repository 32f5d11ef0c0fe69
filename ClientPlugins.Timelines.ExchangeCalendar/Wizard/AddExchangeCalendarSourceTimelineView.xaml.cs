/*
 * Code-behind for a XAML view that derives from ViewControl.
 */
using System.Windows.Controls;

using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineView : ViewControl
{
    public AddExchangeCalendarSourceTimelineView()
    {
        // Loads the paired XAML markup and creates its named controls.
        InitializeComponent();
    }
}
