using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Management;

// Launcher: extracts embedded HTML + sync exe, runs the sync service in background
// and opens the HTML as an Edge app window.
internal class LiangChaLauncher
{
    /// <summary>
    /// These are the manifest resource names given to ReadEmbedded. A missing page resource stops
    /// the launch. A missing sync resource only skips the sync service, unless an applied update
    /// supplies the exe bytes.
    /// </summary>
    const string RES_HTML = "liangcha_html";
    const string RES_SYNC = "liangcha_sync_exe";
    /// <summary>
    /// The sync service is started with this port through --port. IsPortOpen probes it, and
    /// RunningSyncVersion queries /api/status on it.
    /// </summary>
    const int SYNC_PORT = 7788;
    /// <summary>
    /// This is the version of the sync exe bytes embedded here. It is compared with the highest
    /// applied syncVersion in the manifest and with the version a running service reports.
    /// </summary>
    const int EMBEDDED_SYNC_VERSION = 75;
    /// <summary>
    /// Log writes nothing while this is null or empty, so anything logged before MainCore assigns
    /// it is dropped.
    /// </summary>
    static string LogPath;
    /// <summary>
    /// MainCore writes the chosen page bytes here and turns the path into the file URI passed to
    /// Edge. LIANGCHA_HTML can replace it, but the updates paths do not follow that override.
    /// </summary>
    static string LiveHtmlPath;
    /// <summary>
    /// This folder sits under appDir. The next three fields are fixed names inside it: the
    /// manifest, the replacement page and the replacement sync exe.
    /// </summary>
    static string UpdatesDir;
    static string UpdatesManifestFile;
    static string UpdatesLiveHtml;
    static string UpdatesLiveSync;

    static void Main()
    {
        // This directory is the same base used in MainCore. profileDir is passed to MainCore, so
        // the Edge launch, this pre-mutex scan and the later wait loop all match on the same
        // string.
        string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiangChaApp");
        string profileDir = Path.Combine(baseDir, "profile-main");

        // This check runs before the mutex. It finds an Edge app window on this profile and page
        // even when no launcher instance is holding the mutex. A match is any msedge command line
        // containing both the profile path and "galrivan.html". Processes whose command line cannot
        // be read are skipped.
        Process[] edges = Process.GetProcessesByName("msedge");
        // For each msedge process, one WMI query by process id reads its command line. Any failure
        // for that process is swallowed and the scan moves on.
        foreach (Process p in edges)
        {
            try {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + p.Id))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string cmd = mo["CommandLine"] as string;
                        // Only a window whose page file is named galrivan.html and whose profile
                        // path appears verbatim is recognised. The wait loop uses the same test.
                        if (cmd != null && cmd.Contains(profileDir) && cmd.Contains("galrivan.html"))
                        {
                            // The message box is wrapped so that a failure to show it cannot keep
                            // Main from returning.
                            try { MessageBox.Show("亲爱的用户 您已经打开过此软件了", "galrivan", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch {}
                            return;
                        }
                    }
                }
            } catch {}
        }

        // With initiallyOwned true, the first process owns the named mutex. Because MainCore runs
        // inside this using block, the mutex is held until the launcher stops waiting on Edge.
        using (Mutex singleInstanceMutex = new Mutex(true, "LiangChaApp_SingleInstance_Mutex_2026", out bool isNewInstance))
        {
            if (!isNewInstance)
            {
                try { MessageBox.Show("亲爱的用户 您已经打开过此软件了", "galrivan", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch {}
                return;
            }
            MainCore(singleInstanceMutex, profileDir);
        }
    }

    static void MainCore(Mutex singleInstanceMutex, string profileDir)
    {
        try
        {
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiangChaApp");
            string appDir = Path.Combine(baseDir, "app");
            // A non-empty LIANGCHA_APP_DIR replaces the default app folder. The page path and all
            // updates paths derive from whichever folder wins.
            string envApp = Environment.GetEnvironmentVariable("LIANGCHA_APP_DIR");
            if (!string.IsNullOrEmpty(envApp)) appDir = envApp;
            Directory.CreateDirectory(appDir);
            LiveHtmlPath = Path.Combine(appDir, "galrivan.html");
            UpdatesDir = Path.Combine(appDir, "updates");
            UpdatesManifestFile = Path.Combine(UpdatesDir, "updates.json");
            UpdatesLiveHtml = Path.Combine(UpdatesDir, "live.html");
            UpdatesLiveSync = Path.Combine(UpdatesDir, "live-sync.exe");

            string envLog = Environment.GetEnvironmentVariable("LIANGCHA_LOG");
            // A non-empty LIANGCHA_LOG names the log file. Its folder is created with errors
            // ignored.
            LogPath = string.IsNullOrEmpty(envLog) ? Path.Combine(baseDir, "launcher.log") : envLog;
            try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)); } catch {}
            byte[] html = ReadEmbedded(RES_HTML);
            // Without the embedded page nothing is launched, not even the sync service.
            if (html == null) { Log("EMBEDDED HTML MISSING"); MessageBox.Show("内置网页文件缺失，请重新获取 exe 文件。", "galrivan", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // APP_VERSION is read only from the embedded page. For the updated page, the
            // manifest's appVersion stands in for its version.
            string embeddedVersion = ReadVersion(html);
            string envHtml = Environment.GetEnvironmentVariable("LIANGCHA_HTML");
            if (!string.IsNullOrEmpty(envHtml)) LiveHtmlPath = envHtml;
            Log("== launch == version=" + (embeddedVersion ?? "?") + " profile=" + profileDir);

            Directory.CreateDirectory(profileDir);

            long embeddedVersionNum = VersionNum(embeddedVersion);
            long syncAppliedHtmlVersionNum = MaxAppliedHtmlVersion();
            // 按开机恢复逻辑：更高版本的网页优先用 updates\live.html
            byte[] syncedHtml = html;
            // live.html is used only when an applied appVersion is strictly greater than the
            // embedded version and the file exists. If the read fails, syncedHtml still holds the
            // embedded bytes.
            if (syncAppliedHtmlVersionNum > embeddedVersionNum && File.Exists(UpdatesLiveHtml))
            {
                try
                {
                    syncedHtml = File.ReadAllBytes(UpdatesLiveHtml);
                    Log("使用同步更新的页面（v" + syncAppliedHtmlVersionNum + " > 内置 v" + embeddedVersionNum + "）");
                }
                catch (Exception updateReadEx)
                {
                    Log("读取 live.html 失败：" + updateReadEx.Message);
                }
            }
            // The page file is overwritten on every launch. If the write fails, it is only logged
            // and Edge is still pointed at whatever file is there.
            try { File.WriteAllBytes(LiveHtmlPath, syncedHtml); Log("wrote html=" + LiveHtmlPath + " len=" + syncedHtml.Length); }
            catch (Exception ex) { Log("write html failed: " + ex.Message); }

            // start sync service
            StartSyncService(appDir);

            // launch via Edge
            string edge = FindEdge();
            Log("edge=" + (edge ?? "none"));
            if (!string.IsNullOrEmpty(edge))
            {
                string localUri = new Uri(LiveHtmlPath).AbsoluteUri;
                ProcessStartInfo psi = new ProcessStartInfo(edge);
                psi.UseShellExecute = false;
                // --user-data-dir keeps this app's Edge data in profileDir. That quoted path is
                // also what the command-line scans look for.
                psi.Arguments = "--no-first-run --no-default-browser-check --app=\"" + localUri + "\" --user-data-dir=\"" + profileDir + "\"";
                try { Process.Start(psi); Log("edge launched: " + psi.Arguments); }
                catch (Exception ex) { Log("edge start failed: " + ex); try { MessageBox.Show("启动 Edge 应用窗口失败，请检查 Edge 浏览器是否正常。\r\n\r\n" + ex.Message, "galrivan", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch {} }
            }
            else { Log("no edge found"); try { MessageBox.Show("未找到 Edge 浏览器，无法以桌面窗口方式打开软件。\r\n请安装 Microsoft Edge 后重试。", "galrivan", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch {} }

            // Wait for the Edge app window to close
            try
            {
                // noWindowSince is set once and never reset, so the 8-second grace period counts
                // from launch. Example: the window appears at 3 s and closes at 60 s, so the first
                // poll after 60 s finds nothing and the loop ends.
                DateTime noWindowSince = DateTime.Now;
                while (true)
                {
                    // Each pass sleeps 2 s and then issues one WMI query per msedge process until
                    // one matches.
                    Thread.Sleep(2000);
                    bool hasAppWindow = false;
                    Process[] edgesAfter = Process.GetProcessesByName("msedge");
                    foreach (Process p in edgesAfter)
                    {
                        try {
                            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + p.Id))
                            {
                                foreach (ManagementObject mo in searcher.Get())
                                {
                                    string cmd = mo["CommandLine"] as string;
                                    if (cmd != null && cmd.Contains(profileDir) && cmd.Contains("galrivan.html"))
                                    { hasAppWindow = true; break; }
                                }
                            }
                        } catch {}
                        // Once a match is found, the remaining processes are not queried.
                        if (hasAppWindow) break;
                    }
                    if (hasAppWindow) continue;
                    if ((DateTime.Now - noWindowSince).TotalSeconds > 8) break;
                }
                Log("edge window closed, exiting");
            }
            catch {}
            // The sync service started earlier is left running when the launcher exits.
            Log("launcher exiting");
        }
        catch (Exception ex) { try { Log("FATAL: " + ex); } catch {} }
    }

    /// <summary>
    /// The method picks the sync exe bytes and asks any running service for its version. It stops a
    /// mismatched service, rewrites the exe and starts it hidden. It runs synchronously, so kill
    /// waits and write retries delay the Edge launch.
    /// </summary>
    static void StartSyncService(string appDir)
    {
        try
        {
            // 同步更新：拉起 updates\ 里更新版的同步服务（需比内置的新）
            int syncAppliedSyncVer = MaxAppliedSyncVersion();
            // The target is the version of the bytes chosen below: the applied synced version
            // once live-sync.exe is read, else the embedded one.
            int syncExpectedVersion = EMBEDDED_SYNC_VERSION;
            byte[] sync = ReadEmbedded(RES_SYNC);
            // This follows the same rule as the page. syncExpectedVersion changes only after
            // live-sync.exe is read successfully, so it always describes the bytes held in sync.
            if (syncAppliedSyncVer > EMBEDDED_SYNC_VERSION && File.Exists(UpdatesLiveSync))
            {
                try
                {
                    sync = File.ReadAllBytes(UpdatesLiveSync);
                    syncExpectedVersion = syncAppliedSyncVer;
                    Log("使用同步更新的同步服务（v" + syncAppliedSyncVer + " > 内置 v" + EMBEDDED_SYNC_VERSION + "）");
                }
                catch (Exception syncReadEx)
                {
                    Log("读取 live-sync.exe 失败：" + syncReadEx.Message);
                }
            }
            if (sync == null) { Log("embedded sync exe missing"); return; }
            string syncExe = Path.Combine(appDir, "凉茶同步服务.exe");
            int runningVer = RunningSyncVersion();
            // Running 75 with target 75 means nothing is written or started. Running 74 with
            // target 76 means the service is killed, the exe rewritten and restarted. A result of
            // -1 skips the kill and goes straight to writing.
            if (runningVer == syncExpectedVersion) { Log("sync service already running (port " + SYNC_PORT + ", version " + runningVer + ")"); return; }
            // A service reporting version 0 is not stopped, because only versions above 0 count as
            // running.
            if (runningVer > 0) { Log("sync service version mismatch: running=" + runningVer + " target=" + syncExpectedVersion + ", restarting sync service"); StopSyncServices(); }
            // wait briefly for killed process to release the exe file lock
            bool wrote = false;
            // There are up to five attempts, 300 ms apart, since a killed process may still hold
            // the file. The sleep happens only after a failed attempt.
            for (int i = 0; i < 5 && !wrote; i++)
            {
                try { File.WriteAllBytes(syncExe, sync); wrote = true; }
                catch (Exception e) { Log("write sync exe failed (try " + (i + 1) + "): " + e.Message); Thread.Sleep(300); }
            }
            if (!wrote) { Log("write sync exe failed after retries"); return; }
            Log("wrote sync exe=" + syncExe + " len=" + sync.Length);

            // This check prevents a second start when the port is held by something whose version
            // could not be read. In that case the freshly written exe is left unstarted.
            if (IsPortOpen("127.0.0.1", SYNC_PORT)) { Log("sync service already running (port " + SYNC_PORT + ")"); return; }
            ProcessStartInfo psi = new ProcessStartInfo(syncExe);
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.Arguments = "--port " + SYNC_PORT;
            psi.WorkingDirectory = appDir;
            Process.Start(psi);
            Log("sync service started: " + syncExe);
        }
        catch (Exception ex) { Log("start sync service failed: " + ex); }
    }

    /// <summary>
    /// The method returns the number from the first "version" field of /api/status. Any failure
    /// returns -1, including no listener, an HTTP error, a missing field or a number too big for
    /// int.
    /// </summary>
    static int RunningSyncVersion()
    {
        try
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                string txt = wc.DownloadString("http://127.0.0.1:" + SYNC_PORT + "/api/status");
                // A regex is used rather than a JSON parser, so it matches the first "version":
                // digits anywhere in the body. A quoted version string does not match.
                Match m = Regex.Match(txt, "\"version\"\\s*:\\s*(\\d+)");
                return m.Success ? int.Parse(m.Groups[1].Value) : -1;
            }
        }
        catch { return -1; }
    }

    static void StopSyncServices()
    {
        try {
            // Every process with the sync exe's file name is killed, whatever its path.
            Process[] old = Process.GetProcessesByName("凉茶同步服务");
            foreach (Process p in old) {
                try { p.Kill(); Log("killed old sync service pid=" + p.Id); }
                catch (Exception e) { Log("kill sync service failed: " + e.Message); }
            }
        } catch (Exception e) { Log("stop sync service failed: " + e.Message); }
        // wait until port is free (up to 6s)
        for (int i = 0; i < 30; i++) { if (!IsPortOpen("127.0.0.1", SYNC_PORT)) return; Thread.Sleep(200); }
    }

    static bool IsPortOpen(string host, int port)
    {
        // Waiting 1.2 s on BeginConnect gives a bounded connect timeout. A refused connection
        // throws from EndConnect and counts as closed.
        try { using (TcpClient c = new TcpClient()) { IAsyncResult r = c.BeginConnect(host, port, null, null); bool ok = r.AsyncWaitHandle.WaitOne(1200); if (!ok) return false; c.EndConnect(r); return c.Connected; } }
        catch { return false; }
    }

    static byte[] ReadEmbedded(string resName)
    {
        var asm = Assembly.GetExecutingAssembly();
        using (Stream s = asm.GetManifestResourceStream(resName))
        {
            // A resource that is absent yields null rather than an exception.
            if (s == null) return null;
            using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }
    }

    static string ReadVersion(byte[] html)
    {
        // The capture runs from the quote after APP_VERSION = up to the next quote of either kind.
        // A failure returns null, which VersionNum maps to 0.
        try { string txt = System.Text.Encoding.UTF8.GetString(html); Match m = Regex.Match(txt, "APP_VERSION\\s*=\\s*['\"]([^'\"]+)"); return m.Success ? m.Groups[1].Value : null; } catch { return null; }
    }

    static long VersionNum(string ver)
    {
        if (string.IsNullOrEmpty(ver)) return 0;
        // The pattern is not anchored, so the first match anywhere in the string counts, with an
        // optional leading v.
        Match m = Regex.Match(ver, @"v?(\d{4})\.(\d{2})\.(\d{2})\.(\d+)");
        if (m.Success)
        {
            int y, mo, d, build;
            if (int.TryParse(m.Groups[1].Value, out y) && int.TryParse(m.Groups[2].Value, out mo) && int.TryParse(m.Groups[3].Value, out d) && int.TryParse(m.Groups[4].Value, out build))
                return y * 1000000000L + mo * 10000000L + d * 100000L + build;
        }
        // As a fallback, all digits are joined: "1.2.3" becomes 123. Too many digits for int make
        // TryParse fail and give 0.
        string digits = Regex.Replace(ver, "[^0-9]", "");
        int num;
        return digits.Length > 0 && int.TryParse(digits, out num) ? num : 0;
    }

    /// <summary>读 updates\updates.json 全文（没有则空）——启动时用于恢复之前同步的版本</summary>
    static string ReadUpdatesManifestText()
    {
        // A missing file and a read error both yield empty text, which makes both Max functions
        // return 0.
        try { return File.Exists(UpdatesManifestFile) ? File.ReadAllText(UpdatesManifestFile, System.Text.Encoding.UTF8) : ""; } catch { return ""; }
    }

    /// <summary>从更新清单里提取每一条 {...} 对象文本</summary>
    static System.Collections.Generic.IEnumerable<string> ExtractManifestBlocks()
    {
        string txt = ReadUpdatesManifestText();
        if (txt.Length == 0) yield break;
        // Only brace pairs with no braces inside match. A nested object is therefore split, and
        // "applied" must sit in the same innermost object as the version field.
        foreach (Match m in Regex.Matches(txt, @"\{[^{}]*\}")) yield return m.Value;
    }

    /// <summary>
    /// A block counts as applied when "applied": true appears anywhere in its text.
    /// </summary>
    static bool ManifestBlockApplied(string block) { return Regex.IsMatch(block, @"""applied""\s*:\s*true"); }

    static long MaxAppliedHtmlVersion()
    {
        // With no applied entries the result is 0. Because the caller needs strictly greater, 0
        // never selects live.html.
        long max = 0;
        foreach (string block in ExtractManifestBlocks())
        {
            if (!ManifestBlockApplied(block)) continue;
            Match m = Regex.Match(block, @"""appVersion""\s*:\s*""([^""]+)""");
            if (m.Success) max = Math.Max(max, VersionNum(m.Groups[1].Value));
        }
        return max;
    }

    static int MaxAppliedSyncVersion()
    {
        int max = 0;
        foreach (string block in ExtractManifestBlocks())
        {
            if (!ManifestBlockApplied(block)) continue;
            Match m = Regex.Match(block, @"""syncVersion""\s*:\s*(\d+)");
            // int.Parse is not guarded here. A digit run too large for int throws into
            // StartSyncService's catch, which logs it and starts no sync service.
            if (m.Success) max = Math.Max(max, int.Parse(m.Groups[1].Value));
        }
        return max;
    }

    static void Log(string msg)
    {
        // Each call opens, appends to and closes the file, stamping local time. Failures are
        // ignored.
        try { if (string.IsNullOrEmpty(LogPath)) return; File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + "\r\n"); } catch {}
    }

    static string FindEdge()
    {
        string[] candidates = new string[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe")
        };
        // Fixed install locations are checked in order and the first existing file wins. Null
        // means MainCore shows a warning and launches nothing.
        foreach (string p in candidates) if (File.Exists(p)) return p;
        return null;
    }
}
