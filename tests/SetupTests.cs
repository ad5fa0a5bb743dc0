/*
 * Exercises the installer form in-process. The constructor points local app data at Root and
 * creates the LiangChaSetup form through its non-public constructor. Each test presses a button
 * through Click, which answers the message boxes the click opens and returns their texts. Results
 * are checked on disk under Root/LiangChaApp and, when the launcher is started, by waiting for its
 * launch line in launcher.log. Dispose closes the form before the base class ends leftover
 * processes and removes Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The installer window on the display (Xvfb), its buttons clicked; its message boxes are answered.
public class SetupTests : TempFolderTest
{
    readonly Form setup;
    readonly string appDir, exePath, launcherLog;

    public SetupTests()
    {
        // Mono reads XDG_DATA_HOME on every LocalApplicationData look-up.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        appDir = Path.Combine(Root, "LiangChaApp", "app");
        exePath = Path.Combine(appDir, "凉茶奢享记账软件.exe");
        launcherLog = Path.Combine(Root, "LiangChaApp", "launcher.log");
        // The true argument lets Activator use a non-public constructor.
        setup = (Form)Activator.CreateInstance(Assembly.Load("LiangChaSetup").GetType("LiangChaSetup"), true);
        setup.Show();
    }

    // Clicks a button and answers each message box it shows; returns their texts.
    List<string> Click(string button, DialogResult answer)
    {
        List<string> shown = new List<string>();
        // A WinForms timer still ticks while a modal message box runs its own loop, so it can
        // answer the boxes PerformClick is blocked on; disposing it after the click stops the
        // polling.
        using (Timer timer = new Timer { Interval = 100 })
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f.GetType().Name == "MessageBoxForm" && f.DialogResult == DialogResult.None)
                    {
                        shown.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                        f.DialogResult = answer;
                    }
            };
            timer.Start();
            setup.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        }
        return shown;
    }

    void WaitForLauncherStart()
    {
        WaitFor(() => File.Exists(launcherLog) && File.ReadAllText(launcherLog).Contains("== launch =="));
    }

    [Fact]
    public void InstallWritesTheBuiltLauncherAndOpensIt()
    {
        List<string> shown = Click("安装", DialogResult.OK);

        Assert.Equal(File.ReadAllBytes(Path.Combine(BinDir, "LiangChaLauncher.exe")), File.ReadAllBytes(exePath));
        // WScript.Shell is Windows-only: the shortcut fails and Install still completes.
        Assert.Equal(2, shown.Count);
        Assert.StartsWith("创建桌面快捷方式失败：", shown[0]);
        Assert.StartsWith("安装完成！", shown[1]);
        WaitForLauncherStart();
    }

    [Fact]
    public void OpenStartsTheLauncherOnlyWhenInstalled()
    {
        // Without the exe the button only reports that nothing is installed and starts nothing, so
        // no log appears.
        Assert.Equal(new[] { "尚未安装，请先点击「安装」。" }, Click("打开软件", DialogResult.OK));
        Assert.False(File.Exists(launcherLog));

        Directory.CreateDirectory(appDir);
        File.Copy(Path.Combine(BinDir, "LiangChaLauncher.exe"), exePath);
        Assert.Empty(Click("打开软件", DialogResult.OK));
        WaitForLauncherStart();
    }

    [Fact]
    public void UninstallRemovesTheAppFolderOnlyWhenConfirmed()
    {
        Directory.CreateDirectory(appDir);
        File.WriteAllText(exePath, "installed");

        // Answering No to the confirmation shows only that one box and leaves the install in
        // place.
        Assert.Single(Click("卸载", DialogResult.No));
        Assert.True(File.Exists(exePath));

        Assert.Equal("卸载完成。", Click("卸载", DialogResult.Yes).Last());
        Assert.False(Directory.Exists(appDir));
    }

    public override void Dispose()
    {
        setup.Close();
        base.Dispose();
    }
}
