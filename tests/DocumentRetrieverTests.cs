using System.IO;
using System.Linq;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public class DocumentRetrieverTests
{
    private static readonly HostProgram Host = HostProgram.Start(Directory.CreateTempSubdirectory().FullName, default, false);

    [Theory]
    [InlineData("Plugins.FileExplorer.FileExplorerRetriever")]
    [InlineData("Plugins.MsProject.MsProjectRetriever")]
    [InlineData("Plugins.Visio.VisioRetriever")]
    public void EachConfiguratorRegistersItsRetriever(string retriever)
    {
        Assert.Contains(retriever, Host.Services.GetServices<IDocumentRetreiver>().Select(r => r.GetType().FullName));
    }

    [Theory]
    [InlineData("Plugins.FileExplorer.FileExplorerRetriever")]
    [InlineData("Plugins.MsProject.MsProjectRetriever")]
    public void AProcessTheRetrieverIsNotForGetsNoDocument(string retriever)
    {
        var application = new ApplicationInfo { ProcessName = "notepad", WindowTitle = "a.txt - Notepad", ProcessId = 1 };
        Assert.Null(Host.Services.GetServices<IDocumentRetreiver>().Single(r => r.GetType().FullName == retriever).GetDocument(application));
    }
}
