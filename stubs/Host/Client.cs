// Stand-in for the host program's client side: source types, day view, wizards and the registry
// that keeps what the plug-ins register. View-model bases are plain classes, so no WPF type loads.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

[assembly: XmlnsDefinition("http://oblatix.lt/presentation/delta", "Finkit.ManicTime.Client.Main.Converters")]

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object tag)
    {
        public Activity[] Activities => activities;
        public Folder[] Folders => folders;
        public object Tag => tag;
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    /// <summary>Gives the activities of a range of host day numbers, for searching.</summary>
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAll);
    }

    /// <summary>Keeps everything the plug-ins register, and creates timelines and entities through it.</summary>
    public class PluginRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public List<TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, Type> AddTimelineViewModels { get; } = new();
        public List<SourceType> SourceTypes { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);
        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline) => TimelineFactories[timelineTypeName] = createTimeline;
        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity) => EntityFactories[timelineTypeName] = createActivity;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;
        public void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> createViewModel) => AddTimelineViewModels[sourceTypeName] = typeof(T);
        public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType);

        public Timeline Create(string typeName, string genericTypeName)
        {
            if (!TimelineFactories.TryGetValue(genericTypeName, out var create))
                throw new InvalidOperationException($"No timeline factory is registered for {genericTypeName}");
            return create();
        }

        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Group))
                return (T)(object)new Group();
            return (T)(object)(EntityFactories.TryGetValue(timeline.TimelineType.Name, out var create) ? create() : new Activity());
        }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ISourceTypeRegistry
    {
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> createViewModel);
        void RegisterSourceType(SourceType sourceType);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }

    /// <summary>A kind of source a user can add a timeline for.</summary>
    public class SourceType(string name, Func<string> getName, int sortOrder = 0)
    {
        public string Name => name;
        public Func<string> GetName => getName;
        public int SortOrder => sortOrder;
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    /// <summary>The timeline being edited, or null for a new one, and what the wizard saves.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();
        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);
        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>One page of a wizard.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public abstract bool IsLastPage { get; }

        public abstract WizardModel<TState> GetNextPage();

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons button) => CloseRequested?.Invoke(button);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public class ViewControl : UserControl
    {
    }

    public static class ViewHelper
    {
        public static void ShowError(object windowHost, Exception error)
        {
            if (error != null)
                Shared.Logging.ApplicationLog.WriteError(error);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Converters
{
    public class BooleanNegatedConverter : MarkupExtension, IValueConverter
    {
        public override object ProvideValue(IServiceProvider serviceProvider) => this;
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(bool)value;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(bool)value;
    }

    public class BooleanToVisibilityConverter : MarkupExtension, IValueConverter
    {
        public bool Invert { get; set; }
        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => (bool)value != Invert ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => (System.Windows.Visibility)value == System.Windows.Visibility.Visible != Invert;
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class SaveTimelineResponse
    {
        public long Timestamp { get; set; }
    }

    /// <summary>Saves a timeline on the host's server; this stand-in keeps it and answers the next Timestamp.</summary>
    public class TimelinesMessageClient
    {
        public List<Timeline> SavedTimelines { get; } = new();

        public Task<SaveTimelineResponse> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            SavedTimelines.Add(timeline);
            return Task.FromResult(new SaveTimelineResponse { Timestamp = timeline.Timestamp + 1 });
        }
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The stand-in has no translations: a key is its own text.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
    }

    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    public static class DateTimeHelper
    {
        public static DateTime FromUnshiftedDateTime(DateTime dateTime) => dateTime.Date;
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();
        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : ICommand
    {
        private bool canExecute;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => canExecute;
        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Encrypts passwords kept on timelines; decrypts what its own Encrypt made.</summary>
    public class IPE
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("host stand-in password key"));

        public string Encrypt(string text)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), new byte[16]));
        }

        public string Decrypt(string encrypted)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(encrypted), new byte[16]));
        }
    }
}
