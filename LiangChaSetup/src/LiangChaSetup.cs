/*
 * A single-window installer. The form shows a read-only install folder under the user's local
 * application data. Its buttons can extract an executable embedded in this assembly into that
 * folder, put a desktop shortcut to it, launch it, or remove both. Every path is recomputed on
 * each access from the path box and the desktop folder, so install, open and uninstall resolve the
 * same locations. Install creates the directory, extracts the file and makes the shortcut, in that
 * order, then opens the program. Each click handler reports its errors in a message box instead of
 * letting them escape.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

internal class LiangChaSetup : Form
{
    /// <summary>
    /// Holds the install folder. It is read-only in the UI, and AppDir reads it again on every
    /// access.
    /// </summary>
    TextBox pathBox;

    public LiangChaSetup()
    {
        Text = "凉茶奢享记账软件 安装";
        Font = new Font("Microsoft YaHei UI", 10f);
        ClientSize = new Size(520, 300);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;

        var title = new Label { Text = "凉茶奢享记账软件", Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold), Location = new Point(24, 20), AutoSize = true };
        var desc = new Label { Text = "点击「安装」即可安装到本机（自动创建桌面快捷方式）。\r\n所有电脑使用同一个安装包、同一个软件；打开后用账号密码注册/登录，同一账号内容自动在云端同步保持一致。", Location = new Point(24, 60), Size = new Size(470, 44) };
        var lbl = new Label { Text = "安装位置：", Location = new Point(24, 122), AutoSize = true };
        pathBox = new TextBox { Location = new Point(104, 118), Width = 392, ReadOnly = true };
        // This text is the root for AppDir, ExePath and the shortcut's working directory.
        pathBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiangChaApp", "app");

        var btnInstall = new Button { Text = "安装", Size = new Size(110, 40), Location = new Point(24, 176), BackColor = Color.FromArgb(255, 122, 165), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        btnInstall.Click += (s, e) => DoInstall();

        var btnOpen = new Button { Text = "打开软件", Size = new Size(110, 40), Location = new Point(148, 176) };
        btnOpen.Click += (s, e) => DoOpen();

        var btnUninstall = new Button { Text = "卸载", Size = new Size(110, 40), Location = new Point(272, 176) };
        btnUninstall.Click += (s, e) => DoUninstall();

        var btnExit = new Button { Text = "退出", Size = new Size(110, 40), Location = new Point(396, 176) };
        btnExit.Click += (s, e) => Close();

        var note = new Label { Text = "卸载只删除本机程序和快捷方式；账号数据保存在云端，重新安装后登录同一账号即可恢复。", Location = new Point(24, 240), Size = new Size(470, 40), ForeColor = Color.Gray, Font = new Font("Microsoft YaHei UI", 9f) };

        Controls.Add(title);
        Controls.Add(desc);
        Controls.Add(lbl);
        Controls.Add(pathBox);
        Controls.Add(btnInstall);
        Controls.Add(btnOpen);
        Controls.Add(btnUninstall);
        Controls.Add(btnExit);
        Controls.Add(note);
    }

    /// <summary>
    /// Trim drops surrounding whitespace. The executable and folder paths below depend on this
    /// value, so changing it moves install, open and uninstall together.
    /// </summary>
    string AppDir { get { return pathBox.Text.Trim(); } }
    string ExePath { get { return Path.Combine(AppDir, "凉茶奢享记账软件.exe"); } }
    /// <summary>
    /// The shortcut goes to the current user's desktop, independent of AppDir.
    /// </summary>
    string ShortcutPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "凉茶奢享记账软件.lnk"); } }

    /// <summary>
    /// Copies a manifest resource byte for byte to filePath. FileMode.Create overwrites an existing
    /// file, so reinstalling replaces the executable. A missing resource throws, and DoInstall
    /// shows that as an install failure.
    /// </summary>
    void ExtractResource(string resName, string filePath)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
        {
            if (s == null) throw new Exception("资源缺失：" + resName);
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                s.CopyTo(fs);
        }
    }

    void CreateShortcut()
    {
        try
        {
            // Late-bound COM through the Windows Script Host shell object. It returns a shortcut
            // object whose target, working directory and description are set before Save writes
            // the .lnk file.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { ShortcutPath });
            lnk.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { ExePath });
            lnk.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { AppDir });
            lnk.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { "凉茶奢享记账软件" });
            lnk.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
        }
        catch (Exception ex)
        {
            // A shortcut failure only warns, so DoInstall goes on and still reports success.
            MessageBox.Show("创建桌面快捷方式失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void DoInstall()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so a repeat install
            // proceeds to overwrite the file.
            Directory.CreateDirectory(AppDir);
            ExtractResource("liangcha_app_exe", ExePath);
            CreateShortcut();
            MessageBox.Show("安装完成！桌面已创建「凉茶奢享记账软件」快捷方式。", "安装成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Launches the freshly extracted executable through the same path check used by the
            // Open button.
            DoOpen();
        }
        catch (Exception ex)
        {
            MessageBox.Show("安装失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void DoOpen()
    {
        try
        {
            // Checking first means a never-installed state gives a hint instead of an exception
            // from Process.Start.
            if (File.Exists(ExePath))
                Process.Start(ExePath);
            else
                MessageBox.Show("尚未安装，请先点击「安装」。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void DoUninstall()
    {
        DialogResult r = MessageBox.Show("确定卸载？将删除安装目录和桌面快捷方式；账号数据保存在云端，不会丢失，重新安装后登录同一账号即可恢复。", "卸载确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        // Any answer other than Yes, including closing the dialog, cancels without touching files.
        if (r != DialogResult.Yes) return;
        try
        {
            if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath);
            // The recursive delete removes everything inside the install folder, not only the
            // extracted executable.
            if (Directory.Exists(AppDir)) Directory.Delete(AppDir, true);
            MessageBox.Show("卸载完成。", "卸载", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("卸载失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// WinForms and the COM shell object used by CreateShortcut need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        // Both calls must come before the first form is created.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LiangChaSetup());
    }
}
