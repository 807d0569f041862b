/*
 * Drives a one-page wizard that adds a Google Calendar timeline or edits an existing one. For a
 * new timeline, the Authorize command signs in under a fresh per-instance key and then loads the
 * calendar list. For an existing timeline, the list is loaded when the view loads, using the
 * timeline's stored key, and its saved calendars are pre-checked. On finish, CanMoveToNextPage
 * runs CreateOrUpdateTimeline on the UI thread; it builds or updates the timeline from the checked
 * calendars and passes it to the wizard state. Failures go to the Error property, and
 * ConnectionStatusVisible reveals the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Oblatix.ManicTime.Client.Main.Views;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// A new GUID for each view model; it is the key for sign-in and list loading, and it
        /// becomes the TimelineKey of a new timeline, so later loads for that timeline use the same
        /// key.
        /// </summary>
        private readonly string _userId = Guid.NewGuid().ToString();
        /// <summary>
        /// Non-null only while Authorize awaits sign-in; OnCancel uses this to tell whether a
        /// sign-in is pending.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private DelegateCommand _authorizeCommand;
        public DelegateCommand AuthorizeCommand
        {
            get { return _authorizeCommand; }
            private set { _authorizeCommand = value; }
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value) return;
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        private bool _connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value) return;
                _connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
                // ConnectionStatusHidden is raised too, so bindings on that name refresh along
                // with this one.
                OnPropertyChanged("ConnectionStatusHidden");
            }
        }

        private Exception _error;
        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value) return;
                _error = value;
                OnPropertyChanged("Error");
                // Each change is also passed to ShowError for the window host, so assigning Error
                // both stores and displays it.
                ViewHelper.ShowError(this.WindowHost, _error);
            }
        }

        private GoogleCalendarListItem[] _calendarList;
        public GoogleCalendarListItem[] CalendarList
        {
            get { return _calendarList; }
            set
            {
                if (_calendarList == value) return;
                _calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        private bool _calendarListVisible;
        public bool CalendarListVisible
        {
            get { return _calendarListVisible; }
            set
            {
                if (_calendarListVisible == value) return;
                _calendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }
        
        /// <summary>
        /// Set by a sign-in and reset to null when sign-in throws; for a new timeline,
        /// CreateOrUpdateTimeline refuses to build without it.
        /// </summary>
        private UserCredential _credential;

        /// <summary>
        /// True when a timeline is being edited or a credential exists, and no error is stored; for
        /// example, a new timeline whose sign-in worked but whose list load failed reports false.
        /// No setter notifies this, so Authorize raises it by hand.
        /// </summary>
        public bool ConnectionSuccessful
        {
            get
            {
                if (State.EditedTimeline == null && _credential == null)
                    return false;

                return Error == null;
            }
        }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current["Title_AddGoogleCalendarTimeline"];
            Title = Translation.Current["Title_AddGoogleCalendarTimeline"];

            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(Authorize);
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // EditedTimeline set by the wizard means edit mode; null means a new timeline.
            var isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Title_GoogleCalendarTimeline"] : State.EditedTimeline.DisplayName;
                // async void: a failed load (offline, expired token) is shown, not thrown.
                try
                {
                    await UpdateCalendarList();
                }
                catch (Exception ex)
                {
                    Error = ex;
                    ConnectionStatusVisible = true;
                }
            }

            // Editing reuses the timeline's existing sign-in, so only a new timeline can run the
            // command.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        private async void Authorize()
        {
            try
            {
                // An earlier failed sign-in's error is cleared, so a retry can succeed; the field is
                // set directly, since the setter would show the cleared error.
                _error = null;
                OnPropertyChanged("Error");
                IsRefreshing = true;
                ShowCancelButton = true;
                _cancellationTokenSource = new CancellationTokenSource();
                // The overload stores the credential in _credential; a cancel raises
                // OperationCanceledException, which is swallowed and leaves no error.
                await Authorize(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Authorization cancelled by the user.
            }
            catch (Exception ex)
            {
                _credential = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                _cancellationTokenSource = null;
            }

            // Runs only after a successful sign-in, since loading the list signs in again, with no
            // way to cancel; any error here is shown.
            try
            {
                if (_credential != null)
                    await UpdateCalendarList();
            } 
            catch (Exception ex)
            {
                Error = ex;
            }

            OnPropertyChanged("ConnectionSuccessful");
            // The status is shown whether sign-in succeeded, failed or was cancelled.
            ConnectionStatusVisible = true;
        }

        private async Task UpdateCalendarList()
        {
            // With no edited timeline the cast gives null, and the list is loaded for _userId, the
            // key just used for sign-in.
            var gcTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (gcTimeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(_userId);
            }
            else
            {
                // An edited timeline loads its list under its stored TimelineKey, not under this
                // instance's fresh key.
                CalendarList = await googleCalendarService.GetCalendarList(gcTimeline.TimelineKey);
                if (gcTimeline.CalendarsToShow != null)
                {
                    // Items whose ids are saved on the timeline are checked, and others keep their
                    // default; for saved ids {"a"} and a list a, b, only a becomes checked.
                    EnumerableHelper.Each(CalendarList, item =>
                    {
                        if (!gcTimeline.CalendarsToShow.Contains(item.Id))
                            return;
                        item.IsChecked = true;
                    });
                }
            }

            // The list is shown only after a load returns; a thrown load leaves it hidden.
            CalendarListVisible = true;
        }

        private async Task<bool> Authorize(CancellationToken cancellationToken)
        {
            _credential = await googleCalendarService.GetCredentialsAsync(_userId, cancellationToken);
            return _credential != null;
        }

        private bool CreateOrUpdateTimeline()
        {
            // The status is hidden first and is shown again only when the check for checked
            // calendars fails below.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // Creating new timeline
                if (_credential == null)
                    return false;

                timeline = (GoogleCalendarTimeline)_timelineFactory.Create(GoogleCalendarPlugin.SourceTypeName, "");
                // The key the credential was stored under, so reloading this timeline finds the
                // same sign-in.
                timeline.TimelineKey = _userId;
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.SourceAddress = "";
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Timeline_GoogleCalendarTimeline"] : Title;
            // A one-minute interval is applied to new and edited timelines alike, replacing any
            // earlier value.
            timeline.UpdateInterval = TimeSpan.FromMinutes(1);

            // CalendarList is only filled after a list load; for a new timeline that happens in
            // Authorize. With no list loaded, no calendar is checked.
            var checkedCalendars = (CalendarList ?? new GoogleCalendarListItem[0]).Where(a => a.IsChecked).ToArray();
            if (!checkedCalendars.Any())
            {
                // The resource key is the exception message; the Error setter displays it at once.
                Error = new ArgumentException("TimelineError_NoCalendarChecked");
                ConnectionStatusVisible = true;
                return false;
            }

            // Only the calendar ids are stored on the timeline, not the list items.
            timeline.CalendarsToShow = checkedCalendars.Select(a => a.Id).ToArray();

            if (State.EditedTimeline == null)
            {
                // Which state call runs depends on edit mode, matching the branch that picked the
                // timeline object above.
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }

        private bool CreateOrUpdateTimelineOnDispatcher()
        {
            // CreateOrUpdateTimeline sets bound properties and may show an error dialog, so it runs on
            // the UI thread even when called from a worker.
            return Application.Current.Dispatcher.Invoke(() => CreateOrUpdateTimeline());
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // No page follows; together with IsLastPage this makes finishing go through
            // CanMoveToNextPage.
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }

        protected override void OnCancel()
        {
            // Only a pending sign-in is cancelled and followed by a close request; with none
            // pending, this override does nothing.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// False keeps the wizard open; this happens when a new timeline has no credential or no
        /// calendar is checked.
        /// </summary>
        public override async Task<bool> CanMoveToNextPage()
        {
            // Runs on a worker thread that then blocks on the dispatcher, so the caller awaits
            // without calling CreateOrUpdateTimeline directly.
            return await Task.Factory.StartNew(CreateOrUpdateTimelineOnDispatcher);
        }
    }
}
