using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[Collection("calendar services")]
public class GoogleCalendarTests(CalendarServicesFixture fixture)
{
    private const string TypeName = GoogleCalendarPlugin.TimelineTypeName;
    private static readonly DateTime Day = new(2026, 12, 14);

    private HostProgram Host => fixture.Host;

    private Timeline SampleTimeline() => Host.LoadTimeline(File.ReadAllText(CalendarServicesFixture.Repo("stubs/samples/google-timeline.json")));

    private static string Row(Activity a) => $"{a.Group.DisplayName}|{a.DisplayName}|{a.StartTime.DateTime:yyyy-MM-dd HH:mm}|{a.EndTime.DateTime:yyyy-MM-dd HH:mm}";

    [Fact]
    public void ThePluginRegistersTheTimelineLoaderFetcherAndWizard()
    {
        Assert.IsType<GoogleCalendarTimeline>(Host.Registry.Create(TypeName, TypeName));
        Assert.IsType<GoogleCalendarDayViewLoader>(Host.Registry.DayViewLoaders[TypeName]);
        Assert.IsType<GoogleCalendarActivityFetcher>(Host.Registry.ActivityFetchers[TypeName]);
        Assert.Equal("AddGoogleCalendarTimelineViewModel", Host.Registry.AddTimelineViewModels[TypeName].Name);
    }

    [Fact]
    public void TheDayViewGivesAGroupPerCalendarWithTheDaysEvents()
    {
        var (result, error) = Host.LoadDayView(SampleTimeline(), Day, Day.AddDays(1));

        // Trip (the 13th only) does not cover the day; Dentist is read in its own zone, its calendar's is unknown.
        Assert.Null(error);
        Assert.Equal(new[]
        {
            "Work|Design (Room 3)|2026-12-14 09:00|2026-12-14 10:00",
            "Work|Holiday|2026-12-14 00:00|2026-12-15 00:00",
            "Work|Night shift|2026-12-14 00:00|2026-12-14 01:00",
            "Home|Dentist|2026-12-14 17:00|2026-12-14 18:00"
        }, result.Activities.Select(Row));
        Assert.Equal(new[] { 0x9fe1e7, 0xf83a22 }, result.Activities.Select(a => a.Group.Color).Distinct());
        Assert.False(result.Activities.Single(a => a.DisplayName == "Holiday").IsActive);
    }

    [Fact]
    public void SearchGoesThroughTheDaysNewestFirst()
    {
        var found = Host.Search(SampleTimeline(), Day.AddDays(-1), Day, null).Select(Row).ToArray();

        Assert.Equal("Work|Holiday|2026-12-14 00:00|2026-12-15 00:00", found[0]);
        Assert.Equal("Work|Night shift|2026-12-13 23:00|2026-12-14 00:00", found.Last());
    }

    [Fact]
    public void AnAllDayEventShowsOnEachDayItCovers()
    {
        var allDay = Host.Search(SampleTimeline(), Day.AddDays(-2), Day.AddDays(2), null).Where(a => !a.IsActive).Select(Row);

        Assert.Equal(new[]
        {
            "Work|Holiday|2026-12-15 00:00|2026-12-16 00:00",
            "Work|Holiday|2026-12-14 00:00|2026-12-15 00:00",
            "Work|Trip|2026-12-13 00:00|2026-12-14 00:00"
        }, allDay);
    }

    [Fact]
    public void ThePrimaryCalendarComesChecked()
    {
        var calendars = Host.Services.GetRequiredService<GoogleCalendarService>().GetCalendarList("sample").Result;

        Assert.Equal(new[] { "work" }, calendars.Where(c => c.IsChecked).Select(c => c.Id));
    }

    [Fact]
    public void AFailingTimelineIsReportedWhileTheOthersStillLoad()
    {
        var good = SampleTimeline();
        var failing = SampleTimeline();
        failing.Properties["CalendarsToShow"] = new[] { "missing" };
        var reports = new ConcurrentDictionary<Timeline, (DayViewLoadResult Result, Exception Error)>();
        using var done = new CountdownEvent(2);

        Host.Registry.DayViewLoaders[TypeName].BeginLoad(new Dictionary<Timeline, object> { [failing] = 0L, [good] = 0L }, Day, Day.AddDays(1),
            (results, error) =>
            {
                foreach (var (timeline, result) in results)
                    reports[timeline] = (result, error);
                done.Signal(results.Count);
            });

        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        Assert.Null(reports[failing].Result);
        Assert.NotNull(reports[failing].Error);
        Assert.Null(reports[good].Error);
        Assert.Equal(4, reports[good].Result.Activities.Length);
    }
}
