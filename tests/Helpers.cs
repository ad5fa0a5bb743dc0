using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The launcher's sync service takes port 7788, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A temp folder a test; every process whose command line names it is ended by its id at the end.
public class TempFolderTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "liangcha-test-" + Guid.NewGuid().ToString("N"));
    protected static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

    public TempFolderTest() { Directory.CreateDirectory(Root); }

    public virtual void Dispose()
    {
        foreach (string proc in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(proc), out pid)) continue;
            string cmd;
            try { cmd = File.ReadAllText(Path.Combine(proc, "cmdline")); } catch { continue; }
            if (!cmd.Contains(Root)) continue;
            try { using (Process p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(3000); } } catch {}
        }
        try { Directory.Delete(Root, true); } catch {}
    }

    protected static void WaitFor(Func<bool> done, int seconds = 20)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
            if (DateTime.Now > end) throw new TimeoutException();
    }
}
