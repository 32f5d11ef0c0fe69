// The program that does the host's part (the host itself is not here): it builds the container
// from the host stand-in's services and every IServiceConfigurator of the parts, creates every
// [Plugin] class, then runs one command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

public class HostProgram
{
    /// <summary>The parts the host loads, by assembly name.</summary>
    public static readonly string[] Parts =
    {
        "ClientPlugins.Timelines.ExchangeCalendar", "ClientPlugins.Timelines.GoogleCalendar", "ClientPlugins.Timelines.OutlookCalendar", "Plugins.CustomTitle", "Plugins.FileExplorer", "Plugins.MsProject", "Plugins.Visio"
    };

    public IServiceProvider Services { get; }
    public PluginRegistry Registry { get; }
    public GlobalAppSettings Settings { get; }
    public List<object> Plugins { get; } = new();

    private HostProgram(string dataDir, TimeSpan dayStartShift, bool jumpListsEnabled)
    {
        Settings = new GlobalAppSettings(dataDir, dayStartShift,
            new Dictionary<string, object> { [ConfigConstants.JUMP_LIST_RECENT_FILES_ENABLED] = jumpListsEnabled });
        Registry = new PluginRegistry();

        var services = new ServiceCollection();
        services.AddSingleton(Settings);
        services.AddSingleton(Registry);
        services.AddSingleton<ITimelineTypeRegistry>(Registry);
        services.AddSingleton<ISourceTypeRegistry>(Registry);
        services.AddSingleton<ITimelineFactory>(Registry);
        services.AddSingleton<ITimelineEntityFactory>(Registry);
        services.AddSingleton<TimelineTypeFactory>();
        services.AddSingleton<ITranslator, Translator>();
        services.AddSingleton<IPE>();
        services.AddSingleton<TimelinesMessageClient>();

        var assemblies = Parts.Select(Assembly.Load).ToArray();
        var contexts = assemblies.ToDictionary(a => a, a => CreateContext(dataDir, a.GetName().Name));
        var types = assemblies.ToDictionary(a => a, LoadableTypes);
        foreach (var assembly in assemblies)
        {
            foreach (var type in types[assembly].Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                ((IServiceConfigurator)Create(type, null, contexts[assembly])).ConfigureServices(services);
        }

        Services = services.BuildServiceProvider();
        foreach (var assembly in assemblies)
        {
            foreach (var type in types[assembly].Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                Plugins.Add(Create(type, Services, contexts[assembly]));
        }
    }

    public static HostProgram Start(string dataDir, TimeSpan dayStartShift, bool jumpListsEnabled)
    {
        return new HostProgram(dataDir, dayStartShift, jumpListsEnabled);
    }

    /// <summary>The views need WPF, which does not run here: their types are left out.</summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null).ToArray();
        }
    }

    private static PluginContext CreateContext(string dataDir, string name)
    {
        var assemblyDir = Path.Combine(dataDir, "Plugins", name);
        return new PluginContext(name, assemblyDir, Path.Combine(assemblyDir, "Content"));
    }

    /// <summary>Constructor parameters: the plug-in's context, a factory from the container for Func&lt;T&gt;, else a service.</summary>
    private static object Create(Type type, IServiceProvider services, PluginContext context)
    {
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        var arguments = constructor.GetParameters().Select(p =>
            p.ParameterType == typeof(PluginContext) ? context
            : p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                ? typeof(HostProgram).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(null, new object[] { services })
                : services.GetRequiredService(p.ParameterType)).ToArray();
        return constructor.Invoke(arguments);
    }

    private static Func<T> Factory<T>(IServiceProvider services) => () => services.GetRequiredService<T>();

    /// <summary>A timeline file: {"type": name, "displayName", "timelineKey", "properties": {...}}.</summary>
    public Timeline LoadTimeline(string json)
    {
        var file = JObject.Parse(json);
        var type = (string)file["type"];
        var timeline = Registry.Create(type, type);
        timeline.DisplayName = (string)file["displayName"];
        timeline.TimelineKey = (string)file["timelineKey"];
        foreach (var property in (JObject)file["properties"] ?? new JObject())
            timeline.Properties[property.Key] = property.Value is JValue value ? value.Value : property.Value;
        return timeline;
    }

    /// <summary>Calls the registered day-view loader and waits until it has reported the timeline.</summary>
    public (DayViewLoadResult Result, Exception Error) LoadDayView(Timeline timeline, DateTime from, DateTime to)
    {
        var done = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
        Action<Exception> failed = e => done.TrySetResult((null, e));
        ThreadHelper.WorkItemFailed += failed;
        try
        {
            Registry.DayViewLoaders[timeline.TimelineType.Name].BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp },
                from, to, (results, error) => done.TrySetResult((results.GetValueOrDefault(timeline), error)));
            return done.Task.Result;
        }
        finally
        {
            ThreadHelper.WorkItemFailed -= failed;
        }
    }

    /// <summary>The registered fetcher's activities; the host filters them by the query's text.</summary>
    public IEnumerable<Activity> Search(Timeline timeline, DateTime firstDay, DateTime lastDay, string query)
    {
        return Registry.ActivityFetchers[timeline.TimelineType.Name].Enumerate(timeline, firstDay.AsLocalDate(), lastDay.AsLocalDate(), query, false)
            .Where(a => string.IsNullOrEmpty(query) || a.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Asks every document retriever in call order; one that throws is reported and the next one is asked.</summary>
    public DocumentInfo GetDocument(ApplicationInfo application, TextWriter errors)
    {
        var retrievers = Services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
        foreach (var retriever in retrievers)
        {
            try
            {
                var document = retriever.GetDocument(application);
                if (document != null)
                    return document;
            }
            catch (Exception e)
            {
                errors.WriteLine($"{retriever.GetType().Name}: {e.GetBaseException().Message}");
            }
        }
        return null;
    }

    public static int Main(string[] args)
    {
        AuthenticationConstants.CalendarApiBaseAddress = Setting("HOST_OFFICE365_API", AuthenticationConstants.CalendarApiBaseAddress);
        GoogleCalendarService.BaseAddress = Setting("HOST_GOOGLE_API", GoogleCalendarService.BaseAddress);
        ExchangeCalendarService.ServiceAddress = new Uri(Setting("HOST_EXCHANGE_URL", ExchangeCalendarService.ServiceAddress.ToString()));
        try
        {
            return Run(args);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"failed: {e.GetBaseException().Message}");
            return 1;
        }
    }

    private static int Run(string[] args)
    {
        var host = Start(Setting("HOST_DATA_DIR", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimeTrackerHost")),
            TimeSpan.Parse(Setting("HOST_DAY_START_SHIFT", "00:00")), Setting("HOST_JUMP_LISTS", "false") == "true");
        switch (args.FirstOrDefault())
        {
            case "plugins":
                host.PrintPlugins();
                return 0;
            case "dayview" when args.Length == 4:
            {
                var (result, error) = host.LoadDayView(host.LoadTimeline(File.ReadAllText(args[1])), DateTime.Parse(args[2]), DateTime.Parse(args[3]));
                if (error != null)
                {
                    Console.Error.WriteLine($"failed: {error.GetBaseException().Message}");
                    return 1;
                }
                Print(result.Activities);
                return 0;
            }
            case "search" when args.Length is 4 or 5:
                Print(host.Search(host.LoadTimeline(File.ReadAllText(args[1])), DateTime.Parse(args[2]), DateTime.Parse(args[3]), args.ElementAtOrDefault(4)));
                return 0;
            case "document" when args.Length is >= 3 and <= 5:
            {
                var application = new ApplicationInfo
                {
                    ProcessName = args[1], WindowTitle = args[2], ProcessId = args.Length >= 4 ? int.Parse(args[3]) : null,
                    WindowHandle = args.Length == 5 ? nint.Parse(args[4]) : 0
                };
                var document = host.GetDocument(application, Console.Error);
                Console.WriteLine(document == null ? "no document" : $"{document.DocumentName}\t{document.DocumentGroupName}\t{document.DocumentType}");
                return 0;
            }
            default:
                Console.Error.WriteLine("usage: plugins | dayview <timeline.json> <from> <to> | search <timeline.json> <first-day> <last-day> [query] | document <process> <title> [process-id] [window-handle]");
                return 2;
        }
    }

    private static string Setting(string name, string defaultValue) => Environment.GetEnvironmentVariable(name) ?? defaultValue;

    private static void Print(IEnumerable<Activity> activities)
    {
        foreach (var activity in activities)
            Console.WriteLine($"{activity.Group?.DisplayName}\t{activity.DisplayName}\t{activity.StartTime:yyyy-MM-dd HH:mm zzz}\t{activity.EndTime:yyyy-MM-dd HH:mm zzz}");
    }

    private void PrintPlugins()
    {
        foreach (var plugin in Plugins)
            Console.WriteLine($"plug-in\t{plugin.GetType().FullName}");
        foreach (var timelineType in Registry.TimelineTypes)
            Console.WriteLine($"timeline type\t{timelineType.Name}");
        foreach (var sourceType in Registry.SourceTypes)
            Console.WriteLine($"source type\t{sourceType.Name}\t{sourceType.GetName()}");
        foreach (var (name, loader) in Registry.DayViewLoaders)
            Console.WriteLine($"day-view loader\t{name}\t{loader.GetType().FullName}");
        foreach (var (name, fetcher) in Registry.ActivityFetchers)
            Console.WriteLine($"activity fetcher\t{name}\t{fetcher.GetType().FullName}");
        foreach (var (name, viewModel) in Registry.AddTimelineViewModels)
            Console.WriteLine($"add-timeline view model\t{name}\t{viewModel.FullName}");
        foreach (var retriever in Services.GetServices<IDocumentRetreiver>())
            Console.WriteLine($"document retriever\t{retriever.GetType().FullName}");
    }
}
