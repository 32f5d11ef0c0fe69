using System;
using System.IO;
using System.Text;
using System.Threading;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

[Collection("environment")]
public class CustomTitleTests
{
    private readonly string dataDir = Directory.CreateTempSubdirectory().FullName;
    private string RulesFile => Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle", "Content", "Plugins-CustomTitle.local-rules.xml");

    private HostProgram Start(bool jumpLists = false, params string[] rules)
    {
        if (rules.Length > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RulesFile));
            File.WriteAllText(RulesFile, string.Join(Environment.NewLine, rules));
        }
        return HostProgram.Start(dataDir, default, jumpLists);
    }

    private static DocumentInfo Document(HostProgram host, string process, string title, nint window = 1)
        => host.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = 7, WindowHandle = window }, TextWriter.Null);

    [Fact]
    public void StartSeedsTheDefaultRulesFileWhenNoneExists()
    {
        Start();
        Assert.StartsWith("#", File.ReadAllText(RulesFile));
    }

    [Fact]
    public void ASettingsChangeTurnsJumpListsOnAndOff()
    {
        var host = Start();
        var jumpLists = (JumpListRecentFileRetriever)host.Services.GetService(typeof(JumpListRecentFileRetriever));
        Assert.False(jumpLists.IsEnabled);
        host.Settings.Set(ConfigConstants.JUMP_LIST_RECENT_FILES_ENABLED, true);
        Assert.True(jumpLists.IsEnabled);
    }

    [Fact]
    public void StartMovesUserRulesFromTheDataFolderButNeverReplacesTheUsersOwnFile()
    {
        var oldFile = Path.Combine(dataDir, "Plugins-CustomTitle.local-rules.xml");
        File.WriteAllText(oldFile, "notepad;(.*) - Notepad;$1");
        Start();
        Assert.False(File.Exists(oldFile));
        Assert.Equal("notepad;(.*) - Notepad;$1", File.ReadAllText(RulesFile));

        File.WriteAllText(oldFile, "word;(.*) - Word;$1");
        Start();
        Assert.True(File.Exists(oldFile));
        Assert.Equal("notepad;(.*) - Notepad;$1", File.ReadAllText(RulesFile));
    }

    [Fact]
    public void RulesGiveTheDocumentAndTheFirstRuleWithAnActivityWins()
    {
        var host = Start(false,
            "# comment;x;y",
            "notepad;^(\\s*) - Notepad$",
            "NOTEPAD;(.*) - (Notepad);;(.*)\\.txt - Notepad;$1 file",
            "notepad;(.*);never",
            "word;(.*) - Word",
            "excel;(.*) - Excel;;\\[(.*)\\]");

        var byReplacement = Document(host, "notepad", "todo.txt - Notepad");
        Assert.Equal(("todo file", "todo.txt", "CustomTitle"), (byReplacement.DocumentName, byReplacement.DocumentGroupName, byReplacement.DocumentType));
        var byGroup = Document(host, "word", "Report - Word");
        Assert.Equal(("Report", "Report"), (byGroup.DocumentName, byGroup.DocumentGroupName));
        var byDocumentGroup = Document(host, "excel", "Book1 [Sales] - Excel");
        Assert.Equal(("Sales", "Book1 [Sales]"), (byDocumentGroup.DocumentName, byDocumentGroup.DocumentGroupName));
        Assert.Null(Document(host, "paint", "x - Paint"));
    }

    [Fact]
    public void TheSameWindowGetsTheCachedDocumentAndAnEditedRulesFileIsReadAgain()
    {
        var host = Start(false, "notepad;(.*) - Notepad;$1");
        Assert.Equal("a.txt", Document(host, "notepad", "a.txt - Notepad").DocumentName);

        File.WriteAllText(RulesFile, "notepad;(.*) - Notepad;edited $1");
        Assert.Equal("a.txt", Document(host, "notepad", "a.txt - Notepad").DocumentName);
        for (var i = 0; i < 50 && Document(host, "notepad", "b.txt - Notepad", 2).DocumentName != "edited b.txt"; i++)
            Thread.Sleep(100);
        Assert.Equal("edited b.txt", Document(host, "notepad", "b.txt - Notepad", 3).DocumentName);
    }

    [Fact]
    public void WithJumpListsOnATitleMatchingAJumpListEntryGivesThatFilesPath()
    {
        var config = Directory.CreateTempSubdirectory().FullName;
        var jumpLists = Directory.CreateDirectory(Path.Combine(config, @"Microsoft\Windows\Recent\AutomaticDestinations")).FullName;
        WriteJumpList(Path.Combine(jumpLists, "9b9cdc69c1c24e2b.automaticDestinations-ms"), "/home/me/Documents/report.docx");
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            var host = Start(true, "winword;(.*) - Word;$1");
            var document = Document(host, "winword", "report.docx - Word");
            Assert.Equal(("/home/me/Documents/report.docx", "report.docx"), (document.DocumentName, document.DocumentGroupName));
            Assert.Equal("other.docx", Document(host, "winword", "other.docx - Word").DocumentName);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }

    [Theory]
    [InlineData("Report", "Report", true)]
    [InlineData("report - Notes", "Report", true)]
    [InlineData("Report - A-B", "Report", false)]
    [InlineData("Reports", "Report", false)]
    [InlineData("", "Report", false)]
    public void IsMatchingPathAcceptsTheTitleOrTheTitleWithOneSuffix(string fileName, string title, bool matches)
    {
        Assert.Equal(matches, JumpListRecentFileRetriever.IsMatchingPath(fileName, title));
    }

    /// <summary>A jump list file as the jump list reader reads it: a DestList stream of version 4 with one entry.</summary>
    private static void WriteJumpList(string path, string entryPath)
    {
        var bytes = new MemoryStream();
        var writer = new BinaryWriter(bytes, Encoding.Unicode);
        writer.Write(4);
        writer.Write(1);
        writer.Write(new byte[24]);
        writer.Write(new byte[100]);
        writer.Write(DateTime.Now.ToFileTime());
        writer.Write(new byte[20]);
        writer.Write((ushort)entryPath.Length);
        writer.Write(entryPath.ToCharArray());
        writer.Write(0);
        using var root = RootStorage.Create(path);
        using var stream = root.CreateStream("DestList");
        stream.Write(bytes.ToArray());
    }
}
