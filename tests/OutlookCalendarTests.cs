using System;
using System.IO;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

public class OutlookCalendarTests
{
    private static readonly HostProgram Host = HostProgram.Start(Directory.CreateTempSubdirectory().FullName, default, false);
    private const string TypeName = OutlookCalendarPlugin.TimelineTypeName;

    [Fact]
    public void ThePluginAndConfiguratorRegisterTheTimelineLoaderFetcherAndWizard()
    {
        Assert.IsType<OutlookCalendarTimeline>(Host.Registry.Create(TypeName, TypeName));
        Assert.IsType<OutlookCalendarDayViewLoader>(Host.Registry.DayViewLoaders[TypeName]);
        Assert.IsType<OutlookCalendarActivityFetcher>(Host.Registry.ActivityFetchers[TypeName]);
        Assert.Equal("AddOutlookCalendarSourceTimelineViewModel", Host.Registry.AddTimelineViewModels[TypeName].Name);
        Assert.Contains(Host.Registry.SourceTypes, s => s.Name == OutlookCalendarPlugin.SourceTypeName);
    }

    [Fact]
    public void TheLoaderReportsAFailingTimelineWithANullResultAndItsException()
    {
        var timeline = Host.LoadTimeline(File.ReadAllText(CalendarServicesFixture.Repo("stubs/samples/outlook-timeline.json")));
        var (result, error) = Host.LoadDayView(timeline, new DateTime(2026, 12, 14), new DateTime(2026, 12, 15));
        Assert.Null(result);
        Assert.NotNull(error);
    }

    [Fact]
    public void GroupsTakeTheFirstCategoryAndFallBackToTheCurrentDefault()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Work" }, new Group { DisplayName = "Travel" } };
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));
        var first = new Group { DisplayName = "Calendar" };
        var second = new Group { DisplayName = "Shared" };
        groups.SetDefaultGroup(first);
        groups.SetDefaultGroup(second);

        Assert.DoesNotContain(first, groups);
        Assert.Equal("Travel", groups.GetGroup("Travel; Work").DisplayName);
        Assert.Same(second, groups.GetGroup("work"));
        Assert.Same(second, groups.GetGroup(""));
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(26)]
    public void AColourIndexOutsideTheOutlookRangeThrows(int index)
    {
        Assert.Equal(0xE57992, OutlookGroups.MapOutlookColorToColor(2));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(index));
    }
}
