/*
 * A log4net appender that writes each rendered event as a UTF-8 line to one file that several
 * processes can share, guarded by a named mutex derived from the file's full path. Each append
 * takes the mutex, opens the file lazily and checks the size limit. When the limit would be
 * passed, it shifts the numbered backups, copies the current file to backup 001, truncates it, and
 * then appends and flushes. Changing File, MaximumFileSize or MaxSizeRollBackups closes both the
 * stream and the mutex, and only ActivateOptions creates the mutex again, so it must run after
 * those settings and before the next append. TRACE is defined so the Trace.WriteLine failure
 * reports are compiled in.
 */
#define TRACE
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Util;

namespace AltaVel;

public static class Configuration
{
    public static void CreateProperties()
    {
        // Stored in log4net's global context so that layout patterns can print the process id and
        // name.
        GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id;
        GlobalContext.Properties["ProcessName"] = Process.GetCurrentProcess().ProcessName;
    }
}

public class HsRollingFileAppender : AppenderSkeleton
{
    private static readonly bool isWindows;
    private static char[] s_sortedInvalidChars;
    private static readonly byte[] lineBreak;
    /// <summary>
    /// Size limit in bytes; long.MaxValue means no limit.
    /// </summary>
    private long maximumFileSize = 10240L;
    private int maxSizeRollBackups = 10;
    private string file = "";
    private FileStream? theFile;
    private Mutex? fileLock;
    /// <summary>
    /// Used to update the file's last-write time at most once per second.
    /// </summary>
    private DateTime lastWriteUtc = DateTime.UtcNow;
        
    static HsRollingFileAppender()
    {
        isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        // Sorted so RemoveInvalidChars can use Array.BinarySearch on it.
        s_sortedInvalidChars = CreateSortedInvalidChar();
        lineBreak = [13, 10];
        Configuration.CreateProperties();
    }

    private static char[] CreateSortedInvalidChar() 
    {
        var result = Path.GetInvalidFileNameChars();
        Array.Sort(result);
        return result;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetFileTime(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, nint creationTime, nint lastAccessTime, ref long lastWriteTime);

    private string RemoveInvalidChars(string fileName, char replace)
    {
        var sb = new StringBuilder(fileName.Length);
        foreach (char c in fileName)
        {
            // Each character found in the platform's invalid file-name set is replaced; on
            // Windows, "C:\logs\a.log" with '_' becomes "C__logs_a.log".
            if (Array.BinarySearch(s_sortedInvalidChars, c) >= 0)
            {
                sb.Append(replace);
            } else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    private void CreateMutex(string lockName)
    {
        bool createdNew;
        fileLock = new Mutex(false, lockName, out createdNew);
        // Only the process that creates the mutex sets its ACL, granting Everyone full control so
        // processes under other accounts can open it too.
        if (createdNew && isWindows)
        {
            var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(new MutexAccessRule(everyoneSid, MutexRights.FullControl, AccessControlType.Allow));
            fileLock.SetAccessControl(mutexSecurity);
        }
    }
        
    public void SetPatternLayout(string pattern)
    {
        var layout = new PatternLayout(pattern);
        Layout = layout;
        // The layout is assigned first and then activated.
        layout.ActivateOptions();
    }

    private void RollFiles()
    {
        string dir = Path.GetDirectoryName(File);
        string filename = Path.GetFileNameWithoutExtension(File);
        string ext = Path.GetExtension(File);
            
        // Backups shift from the highest number down so none is overwritten before it moves; with
        // 10 backups, 009→010 runs first (replacing the old 010) and 001→002 runs last.
        for (int i = MaxSizeRollBackups - 1; i > 0; i--)
        {
            var oldFile = Path.Combine(dir, filename + i.ToString("000") + ext);
            var newFile = Path.Combine(dir, filename + (i + 1).ToString("000") + ext);
            MoveFile(oldFile, newFile);
        }

        // The current file is copied rather than moved because the stream stays open; AppendLine
        // truncates it afterwards.
        CopyFile(File, Path.Combine(dir, filename + 1.ToString("000") + ext));
    }

    private void CopyFile(string oldFile, string newFile)
    {
        try
        {
            if (System.IO.File.Exists(oldFile))
            {
                if (System.IO.File.Exists(newFile))
                {
                    System.IO.File.Delete(newFile);
                }

                System.IO.File.Copy(oldFile, newFile);
            }
        }
        catch (Exception ex)
        {
            // Failures are only traced, so rolling carries on with the remaining files.
            Trace.WriteLine($"HsRollingFileAppender: Unable to copy {oldFile} to {newFile}. {ex.Message}'");
        }
    }

    private void MoveFile(string oldFile, string newFile)
    {
        try
        {
            if (System.IO.File.Exists(oldFile))
            {
                if (System.IO.File.Exists(newFile))
                {
                    System.IO.File.Delete(newFile);
                }

                System.IO.File.Move(oldFile, newFile);
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"HsRollingFileAppender: Unable to move {oldFile} to {newFile}. {ex.Message}'");
        }
    }

    private void CloseFiles()
    {
        if (theFile != null)
        {
            theFile.Dispose();
            theFile = null;
        }

        if (fileLock != null)
        {
            fileLock.Dispose();
            fileLock = null;
        }
    }

    public string File
    {
        get { return file; }
        set
        {
            if (file != value)
            {
                CloseFiles();
                file = value;
            }

            // Relative paths are resolved against the current directory, even when the value is
            // unchanged.
            if (!string.IsNullOrEmpty(file) && !Path.IsPathRooted(file))
            {
                file = Path.GetFullPath(file);
            }
        }
    }

    public string MaximumFileSize
    {
        set
        {
            long maximumSize;
            // "-1" and "0" mean unlimited; any other value goes to ToFileSize, which falls back to
            // 10240 bytes.
            if (string.Equals(value, "-1") || string.Equals(value, "0"))
            {
                maximumSize = long.MaxValue;
            }
            else
            {
                maximumSize = OptionConverter.ToFileSize(value, 10 * 1024);
            }

            if (maximumFileSize != maximumSize)
            {
                CloseFiles();
                maximumFileSize = maximumSize;
            }
        }
    }

    public int MaxSizeRollBackups
    {
        get { return maxSizeRollBackups; }
        set
        {
            if (maxSizeRollBackups != value)
            {
                CloseFiles();
                maxSizeRollBackups = value;
            }
        }
    }

    public override void ActivateOptions()
    {
        base.ActivateOptions();
        // Building the name from the file path makes every appender writing the same file share
        // one mutex.
        var lockName = "HsRollingFileAppender_" + RemoveInvalidChars(File, '_');
        try
        {
            CreateMutex(@"Global\" + lockName);
        }
        catch (Exception) 
        {
            // Used when creating the mutex under the Global\ prefix throws.
            CreateMutex(lockName);
        }
    }

    protected override bool RequiresLayout => true;

    public void AppendLine(string line)
    {
        var bytes = Encoding.UTF8.GetBytes(line);
        bool locked;
        try
        {
            // Waits up to five seconds; if the wait times out, the line goes only to the trace
            // output.
            locked = fileLock.WaitOne(5000);
        }
        catch (AbandonedMutexException)
        {
            // A mutex abandoned by a holder that ended still passes ownership to this thread, so
            // it counts as acquired.
            locked = true;
        }
        if (!locked)
        {
            Trace.WriteLine($"HsRollingFileAppender: Unable to get mutext, not logging to file!\r\n{line}");
            return;
        }
        try
        {
            if (theFile == null)
            {
                var dir = Path.GetDirectoryName(File);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // ReadWrite sharing lets other processes keep their own streams open on the same
                // file.
                theFile = new FileStream(File, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            }

            // The added CR LF is not counted; with a 10240 limit, a 10000-byte file and a 300-byte
            // line, 10300 > 10240 triggers a roll.
            if (theFile.Length + bytes.Length > maximumFileSize)
            {
                RollFiles();
                // The file is truncated in place because other processes may still hold it open.
                theFile.SetLength(0);
                theFile.Seek(0, SeekOrigin.End);
            }

            // Seeking to the end before each write picks up data that other processes have
            // appended.
            theFile.Seek(0, SeekOrigin.End);
            theFile.Write(bytes, 0, bytes.Length);
            if (!line.EndsWith("\r\n"))
            {
                theFile.Write(lineBreak, 0, lineBreak.Length);
            }

            theFile.Flush();
            var now = DateTime.UtcNow;
            var elapsed = now - lastWriteUtc;
            if (elapsed.TotalSeconds >= 1)
            {
                if (isWindows)
                {
                    var lastWrite = now.ToFileTimeUtc();
                    // Zero pointers leave the creation and access times unchanged.
                    SetFileTime(theFile.SafeFileHandle, 0, 0, ref lastWrite);
                }
                else
                {
                    System.IO.File.SetLastWriteTimeUtc(theFile.Name, now);
                }
                lastWriteUtc = now;
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"HsRollingFileAppender: Unable to log to file!\r\n{line}\r\n{ex}");
        } 
        finally
        {
            // This is reached only after the mutex was acquired, because the unlocked path returns
            // before the try block.
            fileLock.ReleaseMutex();
        }
    }

    override protected void Append(LoggingEvent loggingEvent)
    {
        // RenderLoggingEvent formats the event through the layout that RequiresLayout demands.
        AppendLine(RenderLoggingEvent(loggingEvent));
    }

    protected override void OnClose()
    {
        base.OnClose();
        CloseFiles();
    }
}
