using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using System;
using Google.Apis.Auth.OAuth2;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Plugins.Timelines;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    ///     Defines a view model for the Add Google Calendar Timeline wizard.
    /// </summary>
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private UserCredential credential;
        private CancellationTokenSource cancellationTokenSource;
        private readonly string guid;

        /// <summary>
        /// Instantiates a new AddGoogleCalendarTimelineViewModel.
        /// </summary>
        /// <param name="timelineFactory">The timeline factory.</param>
        /// <param name="googleCalendarService">The google calendar service.</param>
        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current["Timeline/Name"];
            Title = Translation.Current["Timeline/Name"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(OnAuthorize);
            // The key names the credential and calendar list for a new timeline and becomes its
            // TimelineKey when the page completes.
            guid = Guid.NewGuid().ToString();
        }

        /// <summary>
        ///     Gets the AuthorizeCommand.
        /// </summary>
        public DelegateCommand AuthorizeCommand
        {
            get => authorizeCommand;
            private set => authorizeCommand = value;
        }

        /// <summary>
        ///     Gets or sets the title.
        /// </summary>
        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                    return;

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        ///     Gets or sets whether the authorization success or error 
        ///     and authorize button should be displayed.
        /// </summary>
        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                    return;

                connectionStatusVisible = value;
                // Only ErrorVisible and ConnectionSuccessful are raised, so bindings to
                // ConnectionStatusVisible itself are not refreshed.
                OnPropertyChanged("ErrorVisible");
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        /// <summary>
        ///     Gets or sets the error that occured during authorization.
        /// </summary>
        public Exception Error
        {
            get => error;
            set
            {
                // Setting the same exception instance again neither shows it nor raises a change.
                if (error == value)
                    return;

                error = value;
                // The error is shown as soon as it is set, so every assignment of a new exception
                // displays it.
                Finkit.ManicTime.Client.Main.Views.ViewHelper.ShowError(WindowHost, error);
                OnPropertyChanged("ErrorMessage");
            }
        }

        /// <summary>
        ///     Gets or sets google calendar list items to choose from.
        /// </summary>
        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                    return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        /// <summary>
        ///     Gets or sets calendar list visibility.
        /// </summary>
        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                    return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        /// <summary>
        ///     Gets if authorization was successful.
        /// </summary>
        public bool ConnectionSuccessful => State.EditedTimeline == null && credential == null ? false : Error == null;

        /// <summary>
        /// Called when the associated view is shown.
        /// </summary>
        /// <param name="isReloaded">True if the view is reloaded otherwise, false.</param>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var isNewTimeline = State.EditedTimeline == null;
            //Connecting to timeline if it is being changed
            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Timeline/Name"] : State.EditedTimeline.DisplayName;
                try
                {
                    await SetCalendarList();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // Only a new timeline can start sign-in; an edited timeline loads its calendars with
            // its stored key.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        /// <summary>
        /// Authorizes to the API.
        /// </summary>
        private async void OnAuthorize()
        {
            IsRefreshing = true;
            ShowCancelButton = true;
            cancellationTokenSource = new CancellationTokenSource();
            try
            {
                await RetrieveCredentialAsync(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                credential = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Clearing the source makes OnCancel a plain cancel again once sign-in ends.
                cancellationTokenSource = null;
            }

            try
            {
                // This still runs after a failed or cancelled sign-in, so any error it raises
                // replaces the sign-in error.
                await SetCalendarList();
            }
            catch (Exception ex)
            {
                Error = ex;
            }
            // ConnectionSuccessful depends on the credential and Error, which raise no change for
            // it themselves.
            OnPropertyChanged(nameof(ConnectionSuccessful));

            ConnectionStatusVisible = true;
        }

        private async Task<bool> RetrieveCredentialAsync(CancellationToken cancellationToken)
        {
            // The credential is stored under this page's key, which is also used below to fetch
            // the calendar list.
            credential = await googleCalendarService.GetCredentialsAsync(guid, cancellationToken);

            return credential != null;
        }

        /// <summary>
        /// Sets calendar list items.
        /// </summary>
        private async Task SetCalendarList()
        {
            // Throws InvalidCastException if the edited timeline is not a GoogleCalendarTimeline.
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;

            if (timeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(guid);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);
                // Calendars saved on the timeline are pre-checked; stored ids that are no longer
                // in the list are dropped when the page is saved.
                if (timeline.CalendarsToShow != null)
                    EnumerableHelper.Each(CalendarList, a => { if (timeline.CalendarsToShow.Contains(a.Id)) { a.IsChecked = true; } });
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// Checks the parameters of the timeline.
        /// </summary>
        /// <returns>True if the parameters meet requirements.</returns>
        private bool InternalCanMoveToNextPage()
        {
            // Hides the status area while the page is checked; it is only shown again by a new
            // sign-in.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;

            if (State.EditedTimeline == null)
            {
                // Without a credential a new timeline cannot be built, and no error is shown.
                if (credential == null)
                    return false;

                timeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.SourceTypeName, GoogleCalendarPlugin.TimelineTypeName);
                timeline.TimelineKey = guid;
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.SourceAddress = "";
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = !string.IsNullOrEmpty(Title)
                ? Title
                : Translation.Current["Timeline/Name/Default"];

            // Every timeline saved here is set to refresh once a minute, whether new or edited.
            timeline.UpdateInterval = TimeSpan.FromMinutes(1);

            // With no calendar list loaded, no calendar is checked.
            var calendars = (CalendarList ?? new GoogleCalendarListItem[0]).Where(c => c.IsChecked).ToArray();
            if (!calendars.Any())
            {
                // The message is a translation key passed as the exception text; setting Error
                // also shows it to the user.
                Error = new ArgumentException("Timeline/Edit/GoogleCalendar/NoneSelectedError");
                ConnectionStatusVisible = false;
                return false;
            }
            timeline.CalendarsToShow = calendars.Select(c => c.Id).ToArray();


            // Checked again rather than using a saved flag, because State.EditedTimeline is
            // unchanged between the two checks.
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
        ///     Returns the next page.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
        /// <summary>
        ///     Gets a value indicating whether this is the last page.
        /// </summary>
        public override bool IsLastPage => true;

        /// <summary>
        ///     Performs the actual move to the next page.
        /// </summary>
        /// <returns>True if the timeline can be changed otherwise, false.</returns>
        public override async Task<bool> CanMoveToNextPage()
        {
            // The check is moved off the calling thread so that the synchronous Dispatcher.Invoke
            // in GetCheckResult does not run on the dispatcher thread itself.
            return await Task.Factory.StartNew(() => { return GetCheckResult(); });
        }

        private bool GetCheckResult()
        {
            bool result = false;
            // InternalCanMoveToNextPage runs on the UI thread because it raises property changes,
            // shows errors and edits wizard state; the caller blocks its worker thread until it
            // returns.
            Application.Current.Dispatcher.Invoke(() => { result = InternalCanMoveToNextPage(); });
            return result;
        }

        /// <summary>
        /// Handles cancel button event.
        /// </summary>
        protected override void OnCancel()
        {
            // Cancel only acts while sign-in is running; it stops sign-in and asks to close the
            // wizard, otherwise it does nothing.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
