using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Common = Finkit.ManicTime.Plugins;
using MColor = System.Windows.Media.Color;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;
        private bool _initialSetup;
        private DelegateCommand testConnectionCommand;
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;


        public DelegateCommand TestConnectionCommand
        {
            get => testConnectionCommand;
            set => testConnectionCommand = value;
        }

        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value)
                {
                    return;
                }
                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                {
                    return;
                }
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => isAuthSuccess;
            set
            {
                if (isAuthSuccess == value)
                {
                    return;
                }
                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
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
            _globalAppSettings = globalAppSettings;

            Name = Translation.Current["Exchange Calendar"];
            Title = Translation.Current["Exchange Calendar"];
            UpdateInterval = "5";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new(TestConnection) {CanExecute = true };
        }

        public override void OnViewLoaded(bool isReloaded) //This method will be executed as soon as page loads
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null) //Timeline is being edited
            {
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline; //Cast as our timeline
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["Timeline"]
                    : State.EditedTimeline.DisplayName;
                // The interval is shown in minutes, as it is entered and saved.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalMinutes.ToString();
                // Global credentials are only replaced when the stored timeline has a token, so
                // the connection test below can use them.
                if (timeline.AccessToken != null)
                {
                    _credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
 
                }

                // Set before TestConnection so that the automatic check on an edit passes false to
                // the silent refresh.
                _initialSetup = true;
                TestConnection();
            }
        
        }

        /// <summary>
        /// async void, so any failure must be caught here; an exception escaping this method would
        /// not reach the command that started it.
        /// </summary>
        private async void TestConnection()
        {
            try
            {
                Error = null;
                ConnectionStatusVisible = false;
                // On an edit, _initialSetup is true, so false is passed here; a user-pressed test
                // after a fresh add passes true. The call comes before the calendar fetch because
                // that fetch needs the refreshed sign-in.
                await _authentication.RefreshTokenSilentlyAsync(!_initialSetup).ConfigureAwait(false);
                // From and to are both today's midnight, so this only proves the mailbox answers;
                // the items it returns are not used.
                await _office365CalenderService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date, null);
                
                IsAuthSuccess = true;
                ConnectionStatusVisible = true;

            }
            catch (Exception exc)
            {
                Error = exc;
                IsAuthSuccess = false;
                ConnectionStatusVisible = true;
                ApplicationLog.WriteError(exc);
                
                
            }
        }


        public override Task<bool> CanMoveToNextPage()
        {
            // The check runs on a worker task but the body runs on the UI dispatcher, because it
            // reads and writes bound properties.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // Empty or non-numeric input is reset to "5" rather than rejected, so this check
                // alone never blocks the page.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                {
                    UpdateInterval = "5"; //Set to default
                }
                //Lets find out timeline is valid to continue...
                if (IsOkToSave())
                {
                    return true;
                }
                
                // Only reached when IsOkToSave fails; the status is shown so the user sees why the
                // page did not advance.
                ConnectionStatusVisible = true;
                return false;
            }));
        }




        /// <summary>
        /// False until a connection test succeeded; else the new or edited timeline gets the
        /// page's values and the signed-in credentials, and is added to or updated in the state.
        /// </summary>
        private bool IsOkToSave()
        {
            if (!IsAuthSuccess)
            {
                return false;
            }

            var timeline = (ExchangeCalendarTimeline)(State.EditedTimeline ?? _timelineFactory.Create(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName));
            timeline.DisplayName = Title;
            timeline.UpdateInterval = TimeSpan.FromMinutes(int.Parse(UpdateInterval));
            timeline.Color = ProcessColor();
            timeline.AccessToken = _credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache?.Select(item => (int)item).ToArray();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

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

        /// <summary>
        /// An edited timeline keeps its own colour; a new one gets the fixed RGB 54, 67, 144.
        /// </summary>
        private int ProcessColor()
        {
            if (State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline) State.EditedTimeline).Color;
            } 
            return ColorHelper.RgbValuesToColor(54, 67, 144);
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;



    }
}
