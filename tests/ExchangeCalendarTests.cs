using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Xunit;

[Collection("calendar services")]
public class ExchangeCalendarTests(CalendarServicesFixture fixture)
{
    private const string TypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
    private static readonly DateTime Day = new(2026, 12, 14);

    private static string Row(Activity a) => $"{a.DisplayName}|{a.StartTime:yyyy-MM-dd HH:mm zzz}|{a.EndTime:yyyy-MM-dd HH:mm zzz}|{a.IsActive}";

    private HostProgram Host => fixture.Host;

    [Fact]
    public void ThePluginRegistersTheTimelineLoaderFetcherAndWizard()
    {
        Assert.IsType<ExchangeCalendarTimeline>(Host.Registry.Create(TypeName, TypeName));
        Assert.IsType<ExchangeCalendarDayViewLoader>(Host.Registry.DayViewLoaders[TypeName]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(Host.Registry.ActivityFetchers[TypeName]);
        Assert.Equal("AddExchangeCalendarSourceTimelineViewModel", Host.Registry.AddTimelineViewModels[TypeName].Name);
    }

    [Fact]
    public void TheDayViewShowsTheDaysAppointmentsInTheMailboxZone()
    {
        var timeline = Host.LoadTimeline(File.ReadAllText(CalendarServicesFixture.Repo("stubs/samples/office365-timeline.json")));
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        var (result, error) = Host.LoadDayView(timeline, Day, Day.AddDays(1));
        CultureInfo.CurrentCulture = culture;

        Assert.Null(error);
        var allDay = new DateTimeOffset(Day).ToString("yyyy-MM-dd HH:mm zzz");
        var allDayEnd = new DateTimeOffset(Day.AddDays(1)).ToString("yyyy-MM-dd HH:mm zzz");
        Assert.Equal(new[]
        {
            "Standup (Room 2) [Blue, Red]|2026-12-14 09:00 +01:00|2026-12-14 09:30 +01:00|True",
            $"Offsite|{allDay}|{allDayEnd}|False",
            "Late call|2026-12-14 00:00 +01:00|2026-12-14 00:30 +01:00|True"
        }, result.Activities.Select(Row));
        Assert.All(result.Activities, a => Assert.Equal("Calendar", a.Group.DisplayName));
    }

    [Fact]
    public void SearchAddsOnlyTheNextDaysEarliestEndingAppointment()
    {
        var timeline = Host.LoadTimeline(File.ReadAllText(CalendarServicesFixture.Repo("stubs/samples/office365-timeline.json")));
        var found = Host.Search(timeline, Day, Day.AddDays(1), null).Select(a => a.DisplayName).ToArray();

        Assert.Equal(new[] { "Standup (Room 2) [Blue, Red]", "Offsite", "Late call", "Planning" }, found);
    }

    [Fact]
    public void APasswordAndAddressOnTheTimelineTakeTheLegacyPath()
    {
        var timeline = Host.LoadTimeline(File.ReadAllText(CalendarServicesFixture.Repo("stubs/samples/exchange-timeline.json")));
        var (result, error) = Host.LoadDayView(timeline, Day, Day.AddDays(1));

        Assert.Null(error);
        var budget = Assert.Single(result.Activities);
        Assert.Equal("Budget (Room 1) [Green]", budget.DisplayName);
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero), budget.StartTime);
    }

    [Fact]
    public void WithoutCredentialsOrTokenTheImportFails()
    {
        var timeline = Host.Registry.Create(TypeName, TypeName);
        var error = Assert.ThrowsAny<Exception>(() => Host.Search(timeline, Day, Day.AddDays(1), null).ToArray());
        Assert.Contains("enter username and password", error.Message);
    }
}
