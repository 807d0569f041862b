/*
 * Code-behind for the wizard view that adds this timeline; the constructor only loads the layout
 * declared in XAML.
 */
using System.Windows.Controls;
using Oblatix.ManicTime.Client.Main.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            InitializeComponent();
        }
    }
}
