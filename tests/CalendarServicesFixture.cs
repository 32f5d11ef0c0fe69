using System;
using System.IO;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Xunit;

/// <summary>The calendar services' stand-ins on this machine, answering from stubs/Services/data.json, with the parts pointed at them.</summary>
public class CalendarServicesFixture : IDisposable
{
    public CalendarServices Services { get; } = CalendarServices.StartAsync(Repo("stubs/Services/data.json")).Result;
    public HostProgram Host { get; } = HostProgram.Start(Directory.CreateTempSubdirectory().FullName, default, false);

    public CalendarServicesFixture()
    {
        AuthenticationConstants.CalendarApiBaseAddress = Services.Office365Api;
        ExchangeCalendarService.ServiceAddress = new Uri(Services.ExchangeUrl);
    }

    public static string Repo(string path) => Path.Combine(AppContext.BaseDirectory, "../../../..", path);

    public void Dispose() => Services.DisposeAsync().AsTask().Wait();
}

[CollectionDefinition("calendar services")]
public class CalendarServicesCollection : ICollectionFixture<CalendarServicesFixture>
{
}
