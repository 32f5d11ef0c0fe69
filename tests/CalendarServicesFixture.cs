using System;
using System.IO;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.GoogleCalendar;
using Xunit;

/// <summary>The calendar services' stand-ins on this machine, answering from stubs/Services/data.json, with the parts pointed at them.</summary>
public class CalendarServicesFixture : IDisposable
{
    public CalendarServices Services { get; } = CalendarServices.StartAsync(Repo("stubs/Services/data.json")).Result;
    public HostProgram Host { get; }

    /// <summary>The Google sample timeline's stored token, still valid, is laid where the part's data store reads it.</summary>
    public CalendarServicesFixture()
    {
        AuthenticationConstants.CalendarApiBaseAddress = Services.Office365Api;
        ExchangeCalendarService.ServiceAddress = new Uri(Services.ExchangeUrl);
        GoogleCalendarService.BaseAddress = Services.GoogleApi;
        var dataDir = Directory.CreateTempSubdirectory().FullName;
        var tokenFile = Path.Combine(dataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar", "Content", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-sample");
        Directory.CreateDirectory(Path.GetDirectoryName(tokenFile));
        File.WriteAllText(tokenFile, File.ReadAllText(Repo("stubs/samples/google-token.json")).Replace("2026-12-14T00:00:00Z", DateTime.UtcNow.ToString("o")));
        Host = HostProgram.Start(dataDir, default, false);
    }

    public static string Repo(string path) => Path.Combine(AppContext.BaseDirectory, "../../../..", path);

    public void Dispose() => Services.DisposeAsync().AsTask().Wait();
}

[CollectionDefinition("calendar services")]
public class CalendarServicesCollection : ICollectionFixture<CalendarServicesFixture>
{
}
