/*
 * A row in the calendar list for one Google calendar. Only IsChecked raises PropertyChanged, and
 * only when its value actually changes, so bindings see checks but not later changes to the other
 * properties.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// A calendar in the wizard's list; checking it chooses it for the timeline.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public string Summary { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        public Brush BackgroundColor { get; set; }
    }
}
