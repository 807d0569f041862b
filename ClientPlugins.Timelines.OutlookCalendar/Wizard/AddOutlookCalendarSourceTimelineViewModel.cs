/*
 * This wizard page lets the user pick Outlook calendar folders, a title, an update interval in
 * seconds and whether to use categories, then creates or updates an Outlook calendar timeline.
 * OnViewLoaded fills the folder list from OutlookCalendarImporter. When State.EditedTimeline is
 * set, it also preselects that timeline's folders and copies its settings. CanMoveToNextPage
 * normalizes the interval and calls TrySave on the UI dispatcher. TrySave turns the checked
 * folders into OutlookCalendar entries, asks the importer for a week of events using entity
 * factories bound to the timeline, and then adds or updates the timeline in the wizard state.
 * Failures land in Error and make ConnectionStatusVisible true, and this page is the wizard's
 * last.
 */
#pragma warning disable CA1416
using Oblatix.ManicTime.Client.Main.Views;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Pairs one calendar folder with a check state for list binding; both setters raise
    /// PropertyChanged only when the value actually changes.
    /// </summary>
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        private OutlookCalendarFolder _outlookCalendarFolder;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get { return _outlookCalendarFolder; }
            set
            {
                if (_outlookCalendarFolder != value)
                {
                    _outlookCalendarFolder = value;
                    OnPropertyChanged(nameof(OutlookCalendarFolder));
                }
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Starts with an empty handler so OnPropertyChanged can invoke the event without a null
        /// check when nothing is subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (sender, e) =>
        {
        };
    }
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;
        /// <summary>
        /// Kept as a string so it can bind to a text box; TrySave parses it as whole seconds.
        /// </summary>
        private string _updateInterval;
        private string _title;
        private List<OutlookCalendarModelItem> _outlookCalendars;
        private bool _connectionStatusVisible;
        private Exception _error;
        private bool _useCategories;


        public string UpdateInterval
        {
            get { return _updateInterval; }
            set
            {
                if (_updateInterval != value)
                {
                    _updateInterval = value;
                    OnPropertyChanged(nameof(UpdateInterval));
                }
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }
        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get { return _outlookCalendars; }
            set
            {
                if (_outlookCalendars != value)
                {
                    _outlookCalendars = value;
                    OnPropertyChanged(nameof(OutlookCalendars));
                }
            }
        }
        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible != value)
                {
                    _connectionStatusVisible = value;
                    OnPropertyChanged(nameof(ConnectionStatusVisible));
                }
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error != value)
                {
                    _error = value;
                    OnPropertyChanged(nameof(Error));
                }
            }
        }

        /// <summary>
        /// True only for two or more folders. It is computed, so assigning OutlookCalendars does
        /// not notify it; OnViewLoaded raises its change explicitly.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

        public bool UseCategories
        {
            get => _useCategories;
            set
            {
                if (_useCategories != value)
                {
                    _useCategories = value;
                    OnPropertyChanged(nameof(UseCategories));
                }
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
            Name = Translation.Current[Translations.Timelines.OutlookCalendarSourceDefaultTitle];
            Title = Translation.Current[Translations.Timelines.OutlookCalendarSourceDefaultTitle];
            // Defaults to 3600 seconds, one hour, for a new timeline.
            UpdateInterval =
                (60 *
                 60).ToString();
            HelpTopic = WebTopics.HelpAddOutlookTimeline;

            UseCategories = true;
        }
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Folders are reread on every load, including reloads, so new items replace any
            // earlier check states.
            var outlookCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
            OutlookCalendars = outlookCalendarFolders.Select(a => new OutlookCalendarModelItem() { OutlookCalendarFolder = a }).ToList();
            // With exactly one folder it is checked automatically, so TrySave does not reject the
            // page for an empty selection.
            if (OutlookCalendars.Count() == 1)
            {
                OutlookCalendars[0].IsChecked = true;
            }
            // Edit mode assumes EditedTimeline is an OutlookCalendarTimeline; any other type makes
            // these casts throw InvalidCastException.
            if (State.EditedTimeline != null)
            {
                // Folders are matched to saved calendars by Id. A saved calendar whose folder is
                // no longer returned gets no item, so it is absent from what TrySave writes back.
                OutlookCalendars.Where(a => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(x => x.OutlookCalendarId == a.OutlookCalendarFolder.Id)).Each(
                    a => a.IsChecked = true);
                Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? State.EditedTimeline.DisplayName
                    : Translation.Current[Translations.Timelines.OutlookCalendarSourceDefaultTitle];
                // TotalSeconds is a double, e.g. 90 minutes gives "5400"; a fractional value would
                // fail int.TryParse later and be reset to "900".
                UpdateInterval = ((OutlookCalendarTimeline)State.EditedTimeline).UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;

            }
            OnPropertyChanged(nameof(MultipleCalendars));
        }
        /// <summary>
        /// Task.Run only supplies the awaitable; Dispatcher.Invoke moves the work back to the UI
        /// thread because it reads and writes bound properties.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
            => Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // An empty or non-integer interval, e.g. "abc" or "1.5", becomes "900" (15
                // minutes), so int.Parse in TrySave gets a valid number.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                {
                    UpdateInterval = "900";
                }
                if (TrySave())
                {
                    return true;
                }
                // Reached when nothing is checked or TrySave caught an exception; the page stays
                // and shows the connection status.
                ConnectionStatusVisible = true;
                return false;
            }));

        /// <summary>
        /// When editing, it keeps the color stored for the calendar with the same Id; otherwise it
        /// uses the RGB default (72, 139, 211). Duplicate Ids make SingleOrDefault throw, which
        /// TrySave catches into Error.
        /// </summary>
        private int GetColor(string id)
        {
            if (State.EditedTimeline != null)
            {
                var calendar =
                    ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(
                        a => a.OutlookCalendarId == id);
                if (calendar != null)
                    return calendar.Color;
            }
            return ColorHelper.RgbValuesToColor(72, 139, 211);
        }

        private bool TrySave()
        {
            try
            {
                // Each checked folder gets a fresh OutlookCalendar, so the stored list is replaced
                // rather than edited; only Color is carried over, through GetColor.
                var outlookCalendars = OutlookCalendars.Where(a => a.IsChecked).Select(a => new OutlookCalendar()
                {
                    Name = a.OutlookCalendarFolder.Name,
                    OutlookCalendarId = a.OutlookCalendarFolder.Id,
                    Color = GetColor(a.OutlookCalendarFolder.Id)
                }).ToList();
                // An empty selection fails without setting Error.
                if (outlookCalendars.Count() == 0)
                    return false;

                OutlookCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    // The factory receives the source type name for both arguments, and
                    // SourceTypeName is then assigned on the result as well.
                    timeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.SourceTypeName, OutlookCalendarPlugin.SourceTypeName);
                    timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                {
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }
                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[Translations.Timelines.OutlookCalendarSourceDefaultTitle] : Title;
                // The value is whole seconds, e.g. "1800" gives 30 minutes; a non-numeric string
                // makes int.Parse throw into the catch below.
                timeline.UpdateInterval =
                    TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
                timeline.SourceAddress = "";
                timeline.UseCategories = UseCategories;

                // Requests events from today's midnight to midnight seven days later, applying the
                // day-start shift from a settings snapshot. If this throws, State is left
                // unchanged. An edited timeline has already received its new DisplayName,
                // UpdateInterval, SourceAddress and UseCategories, because it is the same object.
                OutlookCalendarImporter.GetEvents(outlookCalendars, UseCategories, ()
                    => _timelineEntityFactory.Create<Group>(timeline), ()
                    => _timelineEntityFactory.Create<Activity>(timeline), Clock.Now().Date, Clock.Now().AddDays(7).Date,
                    _globalAppSettings.GetSnapshot().GetDayStartShift());
                // Assigned only after GetEvents succeeds, so a failed import leaves the previous
                // calendar list on an edited timeline.
                timeline.OutlookCalendars = outlookCalendars;

                // The choice between adding and updating follows the same EditedTimeline check
                // used when the timeline was obtained.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception, including cast, parse and importer failures, is kept in Error for
                // the view to show.
                Error = e;
                return false;
            }
        }

        /// <summary>
        /// No next page together with IsLastPage being true makes this page finish the wizard.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState>? GetNextPage() => null;

        public override bool IsLastPage => true;
    }
}
