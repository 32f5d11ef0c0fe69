using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private OutlookCalendarModelItem[] calendars;
        private bool useCategories;
        private Exception error;

        public OutlookCalendarModelItem[] Calendars
        {
            get => calendars;
            set
            {
                if (calendars == value)
                {
                    return;
                }
                calendars = value;
                OnPropertyChanged(nameof(Calendars));
            }
        }

        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories == value)
                {
                    return;
                }
                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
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

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
        {
            _timelineFactory = timelineFactory;
            Name = Translation.Current["Outlook Calendar"];
        }

        /// <summary>
        /// Lists Outlook's calendar folders; on an edit, the timeline's calendars come checked.
        /// </summary>
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            var timeline = (OutlookCalendarTimeline)State.EditedTimeline;
            try
            {
                Calendars = OutlookCalendarImporter.GetAllCalendarFolders()
                    .Select(folder => new OutlookCalendarModelItem
                    {
                        OutlookCalendarFolder = folder,
                        IsChecked = timeline != null && timeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
                    })
                    .ToArray();
            }
            catch (Exception exc)
            {
                Error = exc;
                ApplicationLog.WriteError(exc);
            }
            UseCategories = timeline?.UseCategories ?? false;
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // The body runs on the UI dispatcher, because it reads bound properties.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(IsOkToSave));
        }

        /// <summary>
        /// False, with the error shown, when no calendar is checked; else the timeline is saved.
        /// </summary>
        private bool IsOkToSave()
        {
            var checkedCalendars = (Calendars ?? Array.Empty<OutlookCalendarModelItem>()).Where(c => c.IsChecked).ToArray();
            if (!checkedCalendars.Any())
            {
                Error = new ArgumentException("Timeline/Edit/OutlookCalendar/NoneSelectedError");
                return false;
            }

            var timeline = (OutlookCalendarTimeline)(State.EditedTimeline
                ?? _timelineFactory.Create(OutlookCalendarPlugin.SourceTypeName, OutlookCalendarPlugin.TimelineTypeName));
            timeline.UseCategories = UseCategories;
            timeline.OutlookCalendars = checkedCalendars
                .Select(c => new OutlookCalendar
                {
                    Name = c.OutlookCalendarFolder.Name,
                    OutlookCalendarId = c.OutlookCalendarFolder.Id,
                    Color = RandomColorGenerator.GetRandomColor(c.OutlookCalendarFolder.Name)
                })
                .ToList();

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

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;
    }
}
