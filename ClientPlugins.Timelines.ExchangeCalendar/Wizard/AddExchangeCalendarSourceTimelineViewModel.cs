/*
 * Drives the wizard page that adds or edits an Exchange calendar timeline signed in through Office
 * 365. On load it copies the edited timeline's title and interval into bindable properties, shares
 * its stored token as the global credentials when it holds one, and runs a connection test; the
 * same test backs the test command. The test refreshes the token and asks for today's calendar
 * items, reporting the outcome through IsAuthSuccess, Error and ConnectionStatusVisible. Moving on
 * normalizes the interval and calls CreateOrUpdateTimeline on the UI thread, and since this is the
 * last page, that ends the wizard.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Oblatix.ManicTime.Client.Main.Views;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    //---------------------------------------------------------------------------
    public partial class AddExchangeCalendarSourceTimelineViewModel
        : WizardModel<TimelineEditorWizardState>
    {
        #region fields

        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _appSettings;
        /// <summary>
        /// Passed to the token refresh in TestConnection; it becomes true in OnViewLoaded, before
        /// the first test runs.
        /// </summary>
        private bool _silentLoaded;
        private DelegateCommand _testConnectionCommand;
        /// <summary>
        /// Kept as text for the bound input; CanMoveToNextPage resets anything that is not a whole
        /// number to "5".
        /// </summary>
        private string _updateInterval;
        private string _title;
        private bool _connectionStatusVisible;
        private bool _isAuthSuccess;
        private Exception _error;

        #endregion fields

        //-----------------------------------------------------------------------
        #region properties

        public DelegateCommand TestConnectionCommand
        {
            get => _testConnectionCommand; 
            set => _testConnectionCommand = value; 
        }

        public string UpdateInterval
        {
            get { return _updateInterval; }

            set
            {
                // Equal values return early so bindings are not notified needlessly; each property
                // below uses the same guard.
                if( _updateInterval == value )
                    return;

                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get { return _title; }

            set
            {
                if (_title == value)
                    return;

                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        
        public bool ConnectionStatusVisible
        {
            get 
            {
                return _connectionStatusVisible; 
            }

            set 
            {
                if ( _connectionStatusVisible == value )
                    return;

                _connectionStatusVisible = value;
                OnPropertyChanged( nameof(ConnectionStatusVisible) );
            }
        }

        public bool IsAuthSuccess
        {
            get
            {
                return _isAuthSuccess;
            }

            set 
            {
                if( _isAuthSuccess == value)
                    return;

                _isAuthSuccess = value;
                OnPropertyChanged( nameof(IsAuthSuccess) );
            }
        }

        public Exception Error
        {
            get
            {
                return _error;
            }

            set
            {
                // Exceptions compare by reference, so a new exception object notifies even when it
                // carries the same message.
                if( _error == value)
                    return;

                _error = value;
                OnPropertyChanged( nameof(Error) );
            }
        }

        #endregion properties

        public
        AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService,
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _authentication = authentication;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _appSettings = globalAppSettings;
            Name = Translation.Current[Resources.AddExchangeFeedTitle];
            Title = Translation.Current[Resources.AddExchangeFeedTitle];
            // A new timeline starts with the interval text "5"; OnViewLoaded overwrites it when an
            // existing timeline is edited.
            UpdateInterval = "5";

            HelpTopic = WebTopics.HelpAddExchangeTimeline;

            IsAuthSuccess = false;
            // CanExecute is set to true here so the test button is usable at once.
            TestConnectionCommand = new DelegateCommand(TestConnection)
            {
                CanExecute = true
            };
        }

        //-----------------------------------------------------------------------
        #region methods

        public override
        void
        OnViewLoaded( bool isReloaded )
        {
            base.OnViewLoaded( isReloaded );
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[Resources.ExchangeCalendarTimeline] : State.EditedTimeline.DisplayName;

                // The stored TimeSpan is shown in seconds, so a five-minute interval appears as
                // "300".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

                var editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                // A timeline holding a token makes it the shared credentials, as the import does.
                if (editedTimeline.AccessToken != null)
                {
                    _credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
                }
            }
            _silentLoaded = true;
            // TestConnection is async void, so this call returns at its first await and the view
            // finishes loading while the test runs.
            TestConnection();
        }

        /// <summary>
        /// Failures are all caught and logged here because an async void method gives the caller no
        /// task to observe.
        /// </summary>
        private async void
        TestConnection()
        {
            try
            {
                Error = null;

                // The status area is hidden while a test runs and is shown again only by the catch
                // block.
                ConnectionStatusVisible = false;
                await _authentication.RefreshTokenSilentlyAsync(_silentLoaded);

                // A request for today's items serves as the probe: the result is discarded, and
                // only the absence of an exception counts as success.
                await _office365CalenderService.GetCalendarItems(Clock.Now.Invoke().Date, Clock.Now.Invoke().Date);
                IsAuthSuccess = true;
            }
            catch (Exception error)
            {
                Error = error;
                ApplicationLog.WriteError(error);

                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
            }
        }



        /// <summary>
        /// An edited timeline keeps its own color; a new one gets the fixed RGB value 19, 100, 200.
        /// </summary>
        private int GetColor()
        {
            if (State.EditedTimeline != null)
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            return ColorHelper.RgbValuesToColor(19, 100, 200);
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // Task.Run keeps the awaiting caller free, while Dispatcher.Invoke runs the body on
            // the UI thread, where the bound properties are changed.
            return await Task.Run(() =>
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    // Empty or non-integer text such as "abc" or "2.5" is replaced by "5" before
                    // the timeline is saved.
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    {
                        UpdateInterval = "5";
                    }

                    if (CreateOrUpdateTimeline())
                    {
                        return true;
                    }

                    // A failed create or update shows the status area and keeps the wizard on this
                    // page.
                    ConnectionStatusVisible = true;
                    return false;
                });
            });

        }

        /// <summary>
        /// No further page follows; IsLastPage below marks this page as the end of the wizard.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        #endregion methods
    }
}
