using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace QuabeNex
{
    /// <summary>
    /// A WPF window built entirely in code that collects an install folder and three options, then
    /// runs the whole install on the UI thread through DoInstall when the primary footer button is
    /// clicked.
    /// </summary>
    public class SetupWindow : Window
    {
        TextBox _dirBox;
        CheckBox _desktop, _startMenu, _runAfter;
        TextBlock _status;
        ProgressBar _bar;
        Button _installBtn, _browseBtn;
        /// <summary>
        /// Set for the duration of an install so a repeated click on the install button returns at
        /// once instead of starting a second install.
        /// </summary>
        bool _busy;

        /// <summary>
        /// The optional installDir replaces the default path chosen in Build; a null or empty
        /// argument keeps that default.
        /// </summary>
        public SetupWindow(string installDir = null)
        {
            Title = "青木财会网址导航 安装向导 v1.2.2";
            Width = 620; Height = 480; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = Theme.YaHei; Background = Theme.B("#F5F7FB");
            WindowStyle = WindowStyle.SingleBorderWindow;
            // Build must run before the next line, because it is Build that creates _dirBox and
            // the other controls kept in fields.
            Content = Build();
            if (!String.IsNullOrEmpty(installDir)) _dirBox.Text = installDir;
        }

        UIElement Build()
        {
            // Three rows: the header and footer size to their content, and the middle star row
            // takes whatever height the fixed 480-pixel window leaves over.
            var root = new Grid { RowDefinitions = {
                new RowDefinition{ Height = GridLength.Auto },
                new RowDefinition{ Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition{ Height = GridLength.Auto }
            }};

            // header
            var header = new Border { Background = Theme.B("#1E5EBE"), Padding = new Thickness(22, 16, 22, 16) };
            var hs = new StackPanel();
            hs.Children.Add(new TextBlock { Text = "青木财会网址导航 安装向导", FontSize = 20, Foreground = Brushes.White, FontWeight = FontWeights.Bold });
            hs.Children.Add(new TextBlock { Text = "财会 / 报税人员网址导航工具 · 青木软件工作室 制作 · www.qingmu-nav.example", FontSize = 12, Foreground = Theme.B("#C9DCFF"), Margin = new Thickness(0, 4, 0, 0) });
            header.Child = hs;
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            var body = new StackPanel { Margin = new Thickness(22, 16, 22, 0) };

            body.Children.Add(H("① 选择安装位置", "#1F2D3D"));
            // Starts with the per-user default from DefaultInstallDir; the user can overwrite it
            // by typing or through BrowseFolder, and DoInstall reads the text only when the
            // install starts.
            _dirBox = new TextBox { Text = DefaultInstallDir(), Height = 28, FontSize = 12, FontFamily = Theme.YaHei, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0), Background = Brushes.White, BorderBrush = Theme.B("#C9D4E4") };
            _browseBtn = new Button { Content = "浏览…", Width = 66, Height = 28, FontSize = 12, FontFamily = Theme.YaHei, Margin = new Thickness(6, 0, 0, 0), Background = Theme.B("#F0F4FB"), Foreground = Theme.B("#1E5EBE"), BorderBrush = Theme.B("#C9DAF8"), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand };
            _browseBtn.Click += delegate { BrowseFolder(); };
            var dirPanel = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            dirPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dirPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_dirBox, 0); Grid.SetColumn(_browseBtn, 1);
            dirPanel.Children.Add(_dirBox); dirPanel.Children.Add(_browseBtn);
            body.Children.Add(dirPanel);
            body.Children.Add(new TextBlock { Text = "提示：默认安装到当前用户目录，无需管理员权限；如需装到 Program Files 请以管理员身份运行。", FontSize = 11, Foreground = Theme.B("#8899AA"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });

            // The third argument is the top margin, which separates this heading from the hint
            // text above it.
            body.Children.Add(H("② 快捷方式与选项", "#1F2D3D", 14));
            // All three options start checked, and DoInstall acts on each only when IsChecked is
            // exactly true.
            _desktop = MakeCheck("创建桌面快捷方式", true);
            _startMenu = MakeCheck("创建开始菜单快捷方式", true);
            _runAfter = MakeCheck("安装完成后立即运行", true);
            body.Children.Add(_desktop);
            body.Children.Add(_startMenu);
            body.Children.Add(_runAfter);

            body.Children.Add(H("③ 开始安装", "#1F2D3D", 14));
            var box = new Border { Background = Theme.B("#FFFFFF"), BorderBrush = Theme.B("#E3E7EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 6, 0, 0) };
            var inner = new StackPanel();
            inner.Children.Add(Line("电子税务局：全国 31 省级行政区 + 5 计划单列市（默认省市置顶大卡片，永久保存）"));
            inner.Children.Add(Line("企业网银 22 家 / 发票查验 / 企业信用 / 会计人员服务"));
            inner.Children.Add(Line("财税政策 / 报税入口 / 扣缴客户端"));
            inner.Children.Add(Line("财会小工具 11 个（金额大写 / 个税 / 年终奖 / 增值税 / 房贷 等）"));
            inner.Children.Add(Line("所有站点调用电脑自带浏览器打开（优先 Edge / Chrome）"));
            inner.Children.Add(Line("配置保存在用户目录，升级 / 卸载不会丢失默认省份与收藏夹", "#2E7D32"));
            box.Child = inner; body.Children.Add(box);

            // The 0–100 range matches the percentages passed to SetStatus: 5, 25, 70, 85 and 100
            // as the install proceeds, and 0 on failure.
            _bar = new ProgressBar { Height = 6, Margin = new Thickness(0, 14, 0, 0), Minimum = 0, Maximum = 100, Value = 0, Foreground = Theme.B("#1E5EBE"), Background = Theme.B("#E3E7EE") };
            body.Children.Add(_bar);
            _status = new TextBlock { Text = "准备就绪，点击右下角「开始安装」", FontSize = 12, Foreground = Theme.B("#5A6B85"), Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
            body.Children.Add(_status);

            // The body scrolls vertically, so wrapped hint text or a long error message in _status
            // stays reachable inside the fixed window height.
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
            Grid.SetRow(scroll, 1);
            root.Children.Add(scroll);

            // footer
            var footer = new Border { Background = Theme.B("#FFFFFF"), BorderBrush = Theme.B("#E3E7EE"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(22, 12, 22, 12) };
            var fg = new Grid();
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var foot = new TextBlock { Text = "© 2026 青木软件工作室 · 保留所有权利", FontSize = 11, Foreground = Theme.B("#99A3B0"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(foot, 0); fg.Children.Add(foot);
            // Cancel simply closes the window.
            var cancel = BigBtn("取消", delegate { Close(); }, "#F4F6FA", "#5A6B85", false);
            cancel.Margin = new Thickness(0, 0, 8, 0); Grid.SetColumn(cancel, 1); fg.Children.Add(cancel);
            // This button and _browseBtn are disabled while an install runs and re-enabled on each
            // failure path.
            _installBtn = BigBtn("开始安装", delegate { DoInstall(); }, "#1E5EBE", "#FFFFFF", true);
            Grid.SetColumn(_installBtn, 2); fg.Children.Add(_installBtn);
            footer.Child = fg;
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);

            return root;
        }

        /// <summary>
        /// Same heading style with no extra top margin, used for the first section heading.
        /// </summary>
        internal static TextBlock H(string t, string color) { return H(t, color, 0); }
        internal static TextBlock H(string t, string color, int top)
        {
            return new TextBlock { Text = t, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Theme.B(color), Margin = new Thickness(0, top, 0, 2) };
        }
        /// <summary>
        /// Uses the standard grey text colour; the two-argument overload lets one line be shown in
        /// a different colour.
        /// </summary>
        static FrameworkElement Line(string t) { return Line(t, "#5A6B85"); }
        /// <summary>
        /// Builds a bulleted line as a two-column grid, so wrapped text stays indented to the right
        /// of the dot rather than flowing back under it.
        /// </summary>
        static FrameworkElement Line(string t, string color)
        {
            var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var dot = new TextBlock { Text = "•", FontSize = 12, Foreground = Theme.B("#1E5EBE"), Margin = new Thickness(0, 0, 6, 0) };
            Grid.SetColumn(dot, 0); g.Children.Add(dot);
            var tb = new TextBlock { Text = t, FontSize = 12, Foreground = Theme.B(color), TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(tb, 1); g.Children.Add(tb);
            return g;
        }
        internal static CheckBox MakeCheck(string text, bool isChecked)
        {
            return new CheckBox { Content = text, IsChecked = isChecked, FontSize = 12.5, FontFamily = Theme.YaHei, Margin = new Thickness(0, 4, 0, 0), Foreground = Theme.B("#333333") };
        }
        /// <summary>
        /// The handler is optional; passing null produces a button with no click behaviour.
        /// </summary>
        internal static Button BigBtn(string text, RoutedEventHandler h, string bg, string fg, bool bold)
        {
            var b = new Button { Content = text, Width = 108, Height = 34, FontSize = 13, FontFamily = Theme.YaHei, Background = Theme.B(bg), Foreground = Theme.B(fg), BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
            if (bold) b.FontWeight = FontWeights.Bold;
            if (h != null) b.Click += h;
            return b;
        }

        static string DefaultInstallDir()
        {
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!String.IsNullOrEmpty(local)) return System.IO.Path.Combine(local, "青木财会网址导航");
            }
            catch { }
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "青木财会网址导航");
        }

        /// <summary>
        /// Opens the Shell.Application folder picker via late-bound COM, with the current path text
        /// as the starting root. The product folder name is appended to the chosen folder, so
        /// picking "D:\Apps" yields "D:\Apps\&lt;product folder&gt;". Cancelling returns null and
        /// leaves the text unchanged.
        /// </summary>
        void BrowseFolder()
        {
            try
            {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                dynamic folder = shell.BrowseForFolder(0, "请选择 青木财会网址导航 的安装位置", 0, _dirBox.Text);
                if (folder != null) { string p = folder.Self.Path; if (!String.IsNullOrEmpty(p)) _dirBox.Text = System.IO.Path.Combine(p, "青木财会网址导航"); }
            }
            catch { System.Windows.MessageBox.Show(this, "无法打开文件夹选择框，请手动在输入框中填写安装路径。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); }
        }

        /// <summary>
        /// Runs each install step synchronously on the UI thread: validate the path, probe write
        /// access, extract the program files, write the uninstaller and registry entry, create
        /// shortcuts, report, optionally launch, then close. SetStatus pumps rendering between
        /// steps so progress stays visible.
        /// </summary>
        void DoInstall()
        {
            if (_busy) return;
            // A null Text is treated as empty, and surrounding whitespace is removed before
            // validation.
            string dir = (_dirBox.Text ?? "").Trim();
            if (dir.Length == 0 || !IsValidPath(dir))
            {
                System.Windows.MessageBox.Show(this, "请填写有效的安装路径。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Turns a relative entry into an absolute path based on the process's current
            // directory. The absolute form is what gets created, probed and written to the
            // registry.
            dir = System.IO.Path.GetFullPath(dir);
            _busy = true; _installBtn.IsEnabled = false; _browseBtn.IsEnabled = false;
            SetStatus("正在准备安装…", 5);
            try
            {
                // CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // A directory that cannot be written is handled without throwing. The controls are
                // restored here directly, because the catch block below is not reached.
                if (!TestWrite(dir))
                {
                    _busy = false; _installBtn.IsEnabled = true; _browseBtn.IsEnabled = true;
                    System.Windows.MessageBox.Show(this, "安装目录不可写：\n" + dir + "\n\n请改选其它目录，或以管理员身份重新运行安装程序。", "安装失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    SetStatus("安装目录不可写，请重新选择。", 0);
                    return;
                }
                SetStatus("正在释放程序文件…", 25);
                ExtractPayload(dir);
                SetStatus("正在写入卸载信息…", 70);
                // The result is null when the uninstaller copy failed. WriteRegistry then omits
                // UninstallString, and the install still continues.
                string uninst = WriteUninstaller(dir);
                // The registry icon, the shortcuts and the optional launch all point at this file
                // name. It is expected to be produced by ExtractPayload.
                string exePath = System.IO.Path.Combine(dir, "青木财会网址导航.exe");
                WriteRegistry(dir, uninst, exePath);
                SetStatus("正在创建快捷方式…", 85);
                if (_desktop.IsChecked == true) CreateShortcut(System.IO.Path.Combine(DesktopDir(), "青木财会网址导航.lnk"), exePath, dir);
                if (_startMenu.IsChecked == true)
                {
                    string smDir = System.IO.Path.Combine(StartMenuDir(), "青木财会网址导航");
                    // Shortcuts go into a product subfolder of the user's Start Menu Programs
                    // folder, created if missing.
                    if (!Directory.Exists(smDir)) Directory.CreateDirectory(smDir);
                    CreateShortcut(System.IO.Path.Combine(smDir, "青木财会网址导航.lnk"), exePath, dir);
                }
                SetStatus("安装完成！", 100);
                string msg = "「青木财会网址导航」安装成功！\n\n安装位置：" + dir +
                    "\n\n默认省份、收藏夹等配置保存在：\n" + System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "青木软件工作室", "青木财会网址导航") + "\n（升级或卸载软件都不会丢失）" +
                    "\n\n卸载：控制面板 → 程序和功能 → 青木财会网址导航，或运行安装目录下的 卸载.exe";
                System.Windows.MessageBox.Show(this, msg, "安装成功", MessageBoxButton.OK, MessageBoxImage.Information);
                // A launch failure is ignored because the install has already succeeded. The
                // window closes either way.
                if (_runAfter.IsChecked == true) { try { Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = dir }); } catch { } }
                Close();
            }
            catch (Exception ex)
            {
                // An exception from any step, including extraction or folder creation, resets
                // _busy and the buttons so the user can retry. The progress bar goes back to 0.
                _busy = false; _installBtn.IsEnabled = true; _browseBtn.IsEnabled = true;
                SetStatus("安装失败：" + ex.Message, 0);
                System.Windows.MessageBox.Show(this, "安装失败：\n" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        static bool IsValidPath(string p) { return Program.IsValidPathImpl(p); }

        static bool TestWrite(string dir)
        {
            // Writes and then deletes a probe file. Any exception, such as a permissions or path
            // error, reports the folder as not writable.
            try { string t = System.IO.Path.Combine(dir, ".ralsario_setup_test"); File.WriteAllText(t, "1"); File.Delete(t); return true; }
            catch { return false; }
        }

        void SetStatus(string text, double percent)
        {
            _status.Text = text;
            _bar.Value = percent;
            // A synchronous Invoke of an empty action at Background priority returns only after
            // higher-priority queued work, including layout and rendering, has run. This makes the
            // new text and bar value appear even though the install blocks the UI thread.
            try { this.Dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.Background); } catch { }
        }

        // ---------- 释放 payload ----------
        static void ExtractPayload(string targetDir) { Program.ExtractPayloadImpl(targetDir); }
        static string FindUnrar() { return null; }

        // ---------- 卸载程序 ----------
        static string WriteUninstaller(string installDir)
        {
            string dst = System.IO.Path.Combine(installDir, "卸载.exe");
            try
            {
                // The running setup program copies itself into the install folder as the
                // uninstaller. The UninstallString below launches that copy with "/uninstall".
                string self = Assembly.GetExecutingAssembly().Location; // setup.exe 自身
                // Any old uninstaller is deleted before the copy. Any failure in this block makes
                // the method return null instead of throwing.
                if (File.Exists(dst)) File.Delete(dst);
                File.Copy(self, dst, true);
                // Writes three CRLF-separated lines: the install directory, the product name and
                // the publisher name.
                File.WriteAllText(System.IO.Path.Combine(installDir, "uninstall.dat"), installDir + "\r\n" + "青木财会网址导航" + "\r\n" + "青木软件工作室");
                return dst;
            }
            catch { return null; }
        }

        /// <summary>
        /// Registers the product under the current user's Uninstall key, so it appears in Programs
        /// and Features without admin rights. Any registry error is swallowed so it cannot fail the
        /// install.
        /// </summary>
        static void WriteRegistry(string installDir, string uninstaller, string exePath)
        {
            try
            {
                // CreateSubKey opens the key when it already exists, so reinstalling overwrites
                // the same values rather than adding a second entry.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalsarioFiscalNav"))
                {
                    if (k != null)
                    {
                        k.SetValue("DisplayName", "青木财会网址导航");
                        k.SetValue("DisplayVersion", "1.2.2");
                        k.SetValue("Publisher", "青木软件工作室");
                        k.SetValue("DisplayIcon", exePath);
                        k.SetValue("InstallLocation", installDir);
                        // The DWORD value 1 for NoModify and NoRepair leaves only the uninstall
                        // action offered for this entry.
                        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                        // The path is quoted so install folders containing spaces still work as a
                        // command line.
                        if (!String.IsNullOrEmpty(uninstaller)) k.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                    }
                }
            }
            catch { }
        }

        // ---------- 快捷方式 ----------
        static string DesktopDir() { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
        static string StartMenuDir() { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); }
        /// <summary>
        /// Creates a .lnk file through the WScript.Shell COM object. It returns quietly when that
        /// ProgID is unavailable, and swallows other errors so a shortcut failure never aborts the
        /// install.
        /// </summary>
        static void CreateShortcut(string lnkPath, string target, string workDir)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                dynamic shell = Activator.CreateInstance(t);
                dynamic sc = shell.CreateShortcut(lnkPath);
                sc.TargetPath = target;
                sc.WorkingDirectory = workDir;
                // ",0" selects the first icon embedded in the target executable.
                sc.IconLocation = target + ",0";
                sc.Description = "青木财会网址导航";
                // Nothing is written to disk until Save; setting the properties alone creates no
                // file.
                sc.Save();
            }
            catch { }
        }
    }
}
