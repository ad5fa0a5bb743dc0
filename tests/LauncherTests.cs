/*
 * Drives the built launcher end to end. Each test prepares files under Root and calls Launch,
 * which starts LiangChaLauncher.exe under Mono with its app folder, log and data folder all inside
 * Root. Launch waits until the log shows the Edge step was reached, kills the launcher and returns
 * the log text. Assertions compare the files it wrote with the launcher's embedded resources, read
 * back by Embedded, while WriteUpdate stages an updates manifest so a test can pick between
 * embedded and synced copies. Processes left running, such as the sync service, run from paths
 * under Root and are ended by the base Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

// The built launcher run as a process under Mono, with no display (its message boxes are skipped).
public class LauncherTests : TempFolderTest
{
    /// <summary>
    /// Per-test paths inside Root, set by the constructor; syncExe is where the launcher writes the
    /// sync service it starts.
    /// </summary>
    readonly string appDir, logPath, syncExe;

    public LauncherTests()
    {
        appDir = Path.Combine(Root, "app");
        logPath = Path.Combine(Root, "launcher.log");
        syncExe = Path.Combine(appDir, "凉茶同步服务.exe");
    }

    /// <summary>
    /// Reads one manifest resource of the launcher assembly in full; the names used here are
    /// liangcha_html and liangcha_sync_exe, the bytes the launcher is expected to write out.
    /// </summary>
    static byte[] Embedded(string name)
    {
        using (Stream s = Assembly.Load("LiangChaLauncher").GetManifestResourceStream(name))
        using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
    }

    // Runs the launcher until it has tried to open the window, ends it, and returns what it logged.
    string Launch(string htmlPath = null)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, "LiangChaLauncher.exe") + "\"");
        psi.UseShellExecute = false;
        psi.EnvironmentVariables.Remove("DISPLAY");
        // XDG_DATA_HOME makes Mono's local app data resolve to Root, which is where the Edge test
        // plants msedge.exe and expects the profile folder.
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Root;
        psi.EnvironmentVariables["LIANGCHA_APP_DIR"] = appDir;
        psi.EnvironmentVariables["LIANGCHA_LOG"] = logPath;
        if (htmlPath != null) psi.EnvironmentVariables["LIANGCHA_HTML"] = htmlPath;
        // log is reassigned on every poll inside the lambda, so after WaitFor it holds the text
        // that matched.
        string log = "";
        using (Process launcher = Process.Start(psi))
        {
            try
            {
                // The three phrases are the possible outcomes of the Edge step; if WaitFor times
                // out, finally still kills the launcher.
                WaitFor(() => File.Exists(logPath) && Regex.IsMatch(log = File.ReadAllText(logPath), "no edge found|edge launched|edge start failed"));
            }
            finally { launcher.Kill(); launcher.WaitForExit(); }
        }
        // Deleting the log makes a later Launch in the same test wait for fresh output rather than
        // match the previous run.
        File.Delete(logPath);
        return log;
    }

    void WriteUpdate(string manifest, string file, byte[] bytes)
    {
        Directory.CreateDirectory(Path.Combine(appDir, "updates"));
        File.WriteAllText(Path.Combine(appDir, "updates", "updates.json"), manifest);
        File.WriteAllBytes(Path.Combine(appDir, "updates", file), bytes);
    }

    [Fact]
    public void LaunchWritesTheEmbeddedPageAndLogsItsVersion()
    {
        byte[] page = Embedded("liangcha_html");
        // The version comes from the page's APP_VERSION line, so APP_VERSION = 'v1.2' gives v1.2.
        string version = Regex.Match(System.Text.Encoding.UTF8.GetString(page), "APP_VERSION = '(v[0-9.]+)'").Groups[1].Value;

        Assert.Contains("== launch == version=" + version + " ", Launch());
        Assert.Equal(page, File.ReadAllBytes(Path.Combine(appDir, "galrivan.html")));
    }

    [Fact]
    public void SyncedPageWinsOnlyWhenAnAppliedEntryIsNewer()
    {
        byte[] live = System.Text.Encoding.UTF8.GetBytes("<html>live</html>");
        string page = Path.Combine(appDir, "galrivan.html");

        // Applied entry with the high version v2099.01.01.1: the synced bytes replace
        // galrivan.html.
        WriteUpdate("[{\"appVersion\": \"v2099.01.01.1\", \"applied\": true}]", "live.html", live);
        Assert.Contains("使用同步更新的页面", Launch());
        Assert.Equal(live, File.ReadAllBytes(page));

        // Same version but not applied: the embedded page is written back over the live copy.
        WriteUpdate("[{\"appVersion\": \"v2099.01.01.1\", \"applied\": false}]", "live.html", live);
        Launch();
        Assert.Equal(Embedded("liangcha_html"), File.ReadAllBytes(page));

        // Applied but with the low version v2000.01.01.1: the embedded page still wins.
        WriteUpdate("[{\"appVersion\": \"v2000.01.01.1\", \"applied\": true}]", "live.html", live);
        Launch();
        Assert.Equal(Embedded("liangcha_html"), File.ReadAllBytes(page));
    }

    [Fact]
    public void LiangchaHtmlPutsThePageWhereItSays()
    {
        string elsewhere = Path.Combine(Root, "elsewhere.html");
        Launch(elsewhere);
        Assert.Equal(Embedded("liangcha_html"), File.ReadAllBytes(elsewhere));
        Assert.False(File.Exists(Path.Combine(appDir, "galrivan.html")));
    }

    [Fact]
    public void LaunchStartsTheSyncServiceOnceOnly()
    {
        Assert.Contains("sync service started", Launch());
        Assert.Equal(Embedded("liangcha_sync_exe"), File.ReadAllBytes(syncExe));
        string status = null;
        // The service answers only once it is listening, so the request is retried until WebClient
        // stops throwing WebException; 75 is SYNC_VERSION in LiangChaSync.
        WaitFor(() => { try { status = new WebClient().DownloadString("http://127.0.0.1:7788/api/status"); return true; } catch (WebException) { return false; } });
        Assert.Matches("\"version\"\\s*:\\s*75\\b", status);

        // The service from the first launch is still running, so the second launch logs that it
        // found it and does not write the exe again.
        string second = Launch();
        Assert.Contains("sync service already running (port 7788, version 75)", second);
        Assert.DoesNotContain("wrote sync exe", second);
    }

    [Fact]
    public void AppliedNewerSyncVersionWritesTheSyncedService()
    {
        byte[] liveSync = System.Text.Encoding.UTF8.GetBytes("live sync 76");
        // syncVersion 76 is above the built service's 75 and the entry is applied, so the staged
        // bytes replace 凉茶同步服务.exe.
        WriteUpdate("[{\"syncVersion\": 76, \"applied\": true}]", "live-sync.exe", liveSync);

        Assert.Contains("使用同步更新的同步服务", Launch());
        Assert.Equal(liveSync, File.ReadAllBytes(syncExe));
    }

    [Fact]
    public void EdgeOpensThePageAsAnAppWindowOnItsOwnProfile()
    {
        // With nothing at the Edge path yet, the launcher reports no edge found.
        Assert.Contains("no edge found", Launch());

        // A recording msedge.exe where FindEdge looks under Mono: it writes its arguments and exits.
        string edgeDir = Path.Combine(Root, "Microsoft", "Edge", "Application");
        Directory.CreateDirectory(edgeDir);
        File.WriteAllText(Path.Combine(edgeDir, "msedge.exe"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        Process.Start("chmod", "+x \"" + Path.Combine(edgeDir, "msedge.exe") + "\"").WaitForExit();

        Assert.Contains("edge launched", Launch());
        string args = Path.Combine(edgeDir, "args.txt");
        WaitFor(() => File.Exists(args));
        string[] lines = File.ReadAllLines(args);
        // The page arrives as a file URI in --app, and the profile sits under Root/LiangChaApp
        // because local app data points at Root.
        Assert.Contains("--app=" + new Uri(Path.Combine(appDir, "galrivan.html")).AbsoluteUri, lines);
        Assert.Contains("--user-data-dir=" + Path.Combine(Root, "LiangChaApp", "profile-main"), lines);
    }
}
