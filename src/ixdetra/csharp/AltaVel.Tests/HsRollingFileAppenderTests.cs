/*
 * Exercises HsRollingFileAppender through both log4net configuration routes and through its raw
 * AppendLine method, checking the exact bytes left on disk. Each test works in its own temporary
 * folder, and every check reads the files back. The tests cover size-based rolling into numbered
 * backups, two writers sharing one file, a lock left by a dead thread, releasing files on shutdown
 * and on a path change, and tracing a failed write. Most tests call Open and then either
 * AppendLine or a logger from Logger; Close or repository shutdown comes before the files are
 * read.
 */
using System.Diagnostics;
using System.Xml;
using log4net;
using log4net.Config;
using Xunit;

namespace AltaVel.Tests;

public class HsRollingFileAppenderTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("altavel").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Sets the options first, because ActivateOptions must run after them for them to take effect.
    /// </summary>
    private static HsRollingFileAppender Open(string file, string size = "10KB", int backups = 10, string pattern = "%message")
    {
        var appender = new HsRollingFileAppender { File = file, MaximumFileSize = size, MaxSizeRollBackups = backups };
        appender.SetPatternLayout(pattern);
        appender.ActivateOptions();
        return appender;
    }

    private static ILog Logger(HsRollingFileAppender appender)
    {
        // A unique repository name keeps each test's configuration separate from the global one
        // and from other tests.
        var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
        BasicConfigurator.Configure(repository, appender);
        return LogManager.GetLogger(repository.Name, "test");
    }

    /// <summary>
    /// Opening with FileShare.None throws if any other handle on the file is still open, so
    /// returning normally proves the file was released.
    /// </summary>
    private static void AssertReleased(string file) => new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

    [Fact]
    public void XmlConfigurationWritesEachEventAsOneCrlfLineIntoANewFolder()
    {
        var file = Path.Combine(dir, "new", "app.log");
        var xml = new XmlDocument();
        xml.LoadXml($"""
            <log4net>
              <appender name="file" type="AltaVel.HsRollingFileAppender, AltaVel">
                <file value="{Path.GetRelativePath(Environment.CurrentDirectory, file)}" />
                <maximumFileSize value="1KB" />
                <maxSizeRollBackups value="3" />
                <layout type="log4net.Layout.PatternLayout"><conversionPattern value="%level %message" /></layout>
              </appender>
              <root><level value="ALL" /><appender-ref ref="file" /></root>
            </log4net>
            """);
        var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
        XmlConfigurator.Configure(repository, xml.DocumentElement!);
        var log = LogManager.GetLogger(repository.Name, "test");
        log.Info("one");
        // The expected text has one CRLF after "two", so a message that already ends in CRLF must
        // not get a second one.
        log.Warn("two\r\n");
        repository.Shutdown();
        Assert.Equal("INFO one\r\nWARN two\r\n", File.ReadAllText(file));
    }

    [Fact]
    public void RollsBySizeIntoNumberedBackupsUpToMaxSizeRollBackups()
    {
        // Each line is 6 bytes, "1111" plus CRLF, and two lines would make 12 bytes, more than the
        // 8-byte limit, so every file holds one line. With two backups, "1111" falls off the end.
        var appender = Open(Path.Combine(dir, "r.log"), "8", 2);
        foreach (var line in new[] { "1111", "2222", "3333", "4444" })
        {
            appender.AppendLine(line);
        }
        appender.Close();
        Assert.Equal("4444\r\n", File.ReadAllText(Path.Combine(dir, "r.log")));
        Assert.Equal("3333\r\n", File.ReadAllText(Path.Combine(dir, "r001.log")));
        Assert.Equal("2222\r\n", File.ReadAllText(Path.Combine(dir, "r002.log")));
        Assert.False(File.Exists(Path.Combine(dir, "r003.log")));
    }

    [Fact]
    public void AnUnreadableSizeFallsBackTo10KBAndMinusOneNeverRolls()
    {
        var file = Path.Combine(dir, "s.log");
        var appender = Open(file, "junk");
        var line = new string('x', 1000);
        for (int i = 0; i < 11; i++)
        {
            appender.AppendLine(line);
        }
        // A 1000-character line plus CRLF is 1002 bytes. Ten lines make 10020 bytes, within the
        // 10KB default of 10240, and an eleventh would exceed it, so s001 holds ten lines.
        Assert.Equal(10 * 1002, new FileInfo(Path.Combine(dir, "s001.log")).Length);
        appender.MaximumFileSize = "-1";
        appender.ActivateOptions();
        for (int i = 0; i < 11; i++)
        {
            appender.AppendLine(line);
        }
        appender.Close();
        // The one line left after the roll, plus eleven more with no limit, gives twelve lines and
        // no second backup.
        Assert.Equal(12 * 1002, new FileInfo(file).Length);
        Assert.False(File.Exists(Path.Combine(dir, "s002.log")));
    }

    [Fact]
    public void TwoAppendersOnOneFileTakeTurnsAndLoseNoLine()
    {
        var file = Path.Combine(dir, "shared.log");
        var writers = Enumerable.Range(0, 2).Select(n =>
        {
            // A "0-000" line with CRLF is 7 bytes, so each file holds about ten lines. The 400
            // lines need about forty files, and 99 backups keep every line.
            var appender = Open(file, "70", 99);
            return new Thread(() =>
            {
                for (int i = 0; i < 200; i++)
                {
                    appender.AppendLine($"{n}-{i:000}");
                }
                appender.Close();
            });
        }).ToList();
        writers.ForEach(t => t.Start());
        writers.ForEach(t => t.Join());
        var expected = Enumerable.Range(0, 400).Select(i => $"{i / 200}-{i % 200:000}");
        // Zero-padded numbers make the ordinal sort match the expected order, whichever file each
        // line landed in.
        var lines = Directory.GetFiles(dir).SelectMany(File.ReadAllLines).Order();
        Assert.Equal(expected, lines);
    }

    [Fact]
    public void ALockLeftByAWriterThatDiedIsTakenOverAndFreed()
    {
        var file = Path.Combine(dir, "d.log");
        var appender = Open(file);
        // The thread takes the named mutex and ends without releasing it, which leaves the mutex
        // abandoned.
        var died = new Thread(() => new Mutex(false, @"Global\HsRollingFileAppender_" + file.Replace('/', '_')).WaitOne());
        died.Start();
        died.Join();
        Logger(appender).Info("after");
        // The write from a different thread shows the first logging thread did not keep the lock
        // after taking it over.
        var other = new Thread(() => appender.AppendLine("other"));
        other.Start();
        other.Join();
        appender.Close();
        Assert.Equal("after\r\nother\r\n", File.ReadAllText(file));
    }

    [Fact]
    public void CodeSetupTakesEventsAndRawLines()
    {
        var file = Path.Combine(dir, "c.log");
        var appender = Open(file, pattern: "%level %message");
        Logger(appender).Info("event");
        appender.AppendLine("raw");
        appender.Close();
        Assert.Equal("INFO event\r\nraw\r\n", File.ReadAllText(file));
    }

    [Fact]
    public void LayoutPrintsProcessIdAndName()
    {
        var file = Path.Combine(dir, "p.log");
        var appender = Open(file, pattern: "%property{pid} %property{ProcessName}");
        // The message is empty, so the output holds only the two properties and the line ending.
        Logger(appender).Info("");
        appender.Close();
        Assert.Equal($"{Environment.ProcessId} {Process.GetCurrentProcess().ProcessName}\r\n", File.ReadAllText(file));
    }

    [Fact]
    public void ShutdownAndANewFileReleaseWhatWasOpen()
    {
        var first = Path.Combine(dir, "a.log");
        var second = Path.Combine(dir, "b.log");
        var appender = Open(first);
        var log = Logger(appender);
        log.Info("a");
        appender.File = second;
        // The first file must already be free once File changes, before ActivateOptions runs.
        AssertReleased(first);
        appender.ActivateOptions();
        log.Info("b");
        log.Logger.Repository!.Shutdown();
        AssertReleased(second);
        Assert.Equal("b\r\n", File.ReadAllText(second));
    }

    [Fact]
    public void AFailedWriteIsTracedAndLeavesTheLockFree()
    {
        var traced = new StringWriter();
        var listener = new TextWriterTraceListener(traced);
        Trace.Listeners.Add(listener);
        // The directory itself is the target path, so every write fails.
        var appender = Open(dir);
        appender.AppendLine("first");
        // The write from another thread checks that the lock was not left held by the failed first
        // write.
        var other = new Thread(() => appender.AppendLine("second"));
        other.Start();
        other.Join();
        Trace.Listeners.Remove(listener);
        Assert.Contains("HsRollingFileAppender: Unable to log to file!\r\nfirst", traced.ToString());
        Assert.Contains("HsRollingFileAppender: Unable to log to file!\r\nsecond", traced.ToString());
    }
}
