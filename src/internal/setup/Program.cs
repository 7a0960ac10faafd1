/*
 * Entry point of a WPF installer that also serves as its own uninstaller and test harness. Main
 * reads the switches and the running file's name, then takes one of four paths: a self-test with
 * no GUI, an offscreen render of the setup UI to a PNG, the uninstall window, or the setup window.
 * The files to install come from an embedded resource in a small custom container of raw-Deflate
 * entries; ExtractPayloadImpl walks its index and Inflate decompresses one entry at a time.
 * DoUninstall removes shortcuts, the per-user uninstall registry key and, if asked, the user's
 * config folder, then hands deletion of the install folder to a delayed cmd script.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows;

namespace QuabeNex
{
    internal static class Program
    {
        // ==== 解压 payload（纯托管 Deflate，无 Shell32 / 无 ZIP 格式）====
        internal static byte[] Inflate(byte[] data, int expectedLen)
        {
            // DeflateStream reads raw Deflate data with no zlib or gzip header, so each entry in
            // the container must have been compressed that way.
            using (MemoryStream ms = new MemoryStream(data))
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
            using (MemoryStream outMs = new MemoryStream())
            {
                byte[] buf = new byte[8192];
                int n;
                // Copies in 8 KB chunks until Read returns 0, so the output grows to whatever size
                // the stream decompresses to.
                while ((n = ds.Read(buf, 0, buf.Length)) > 0)
                    outMs.Write(buf, 0, n);
                return outMs.ToArray();
            }
        }


        [STAThread]
        public static int Main(string[] args)
        {
            bool uninstall = false;
            bool selftest = false;
            string targetOverride = null;
            bool shotMode = false;
            string shotPath = null;
            if (args != null)
            {
                for (int ai = 0; ai < args.Length; ai++)
                {
                    string a = args[ai];
                    // Only the uninstall switches ignore case; "--selftest" and "--shot" must
                    // match exactly.
                    if (string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(a, "/u", StringComparison.OrdinalIgnoreCase))
                        uninstall = true;
                    else if (a == "--selftest")
                        selftest = true;
                    else if (a == "--shot" && ai + 1 < args.Length)
                    {
                        // The path after "--shot" is not skipped, so the next loop pass also tests
                        // it against the later branches.
                        shotMode = true;
                        // For "--shot" to register, a path must follow it; a trailing "--shot"
                        // with nothing after it falls through to the later checks.
                        shotPath = args[ai + 1];
                    }
                    else if (targetOverride == null && a.StartsWith("/D="))
                        targetOverride = a.Substring(3).Trim('"');
                }
            }
            // 安装目录下的 卸载.exe（setup.exe 的副本）直接进入卸载
            if (string.Equals(Path.GetFileName(Assembly.GetExecutingAssembly().Location), "卸载.exe", StringComparison.OrdinalIgnoreCase))
                uninstall = true;

            // 纯静默自检（无 GUI）
            if (selftest)
                return SilentSelfTest();

            // 离屏截图自检：用真实 SetupWindow 界面渲染到位图
            if (shotMode)
            {
                // Constructing an Application, without running it, sets Application.Current while
                // the window and its resources are built.
                new System.Windows.Application();
                return ShotOffscreen(shotPath);
            }

            try
            {
                Application app = new Application();
                // Run returns once the window passed to it closes.
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                // Setting Handled keeps the app running after an unhandled UI-thread exception
                // instead of ending the process; the inner catch ensures a failing message box
                // cannot throw out of the handler.
                app.DispatcherUnhandledException += delegate (object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
                {
                    try
                    {
                        System.Windows.MessageBox.Show(
                            "运行出错：" + e.Exception.GetType().Name + "\r\n" + e.Exception.Message +
                            "\r\n\r\n位置：\r\n" + FirstStackLines(e.Exception.StackTrace, 8),
                            "赵师傅财会网址导航", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    catch { }
                    e.Handled = true;
                };
                if (uninstall)
                    app.Run(new UninstallWindow());
                else
                    app.Run(new SetupWindow(targetOverride));
                // Returns 0 whenever the window closes normally, whatever the install or uninstall
                // actually did.
                return 0;
            }
            catch (Exception ex)
            {
                // Reached for exceptions thrown outside the dispatcher loop, such as in a window
                // constructor or in Application setup.
                System.Windows.MessageBox.Show(
                    "运行失败：" + ex.GetType().Name + "\r\n" + ex.Message +
                    "\r\n\r\n位置：\r\n" + FirstStackLines(ex.StackTrace, 8),
                    "赵师傅财会网址导航", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        /// <summary>
        /// Normalises CRLF to LF before splitting so both line-ending styles work. For n = 8 it
        /// returns at most the first eight frames, each trimmed and ending in a newline.
        /// </summary>
        private static string FirstStackLines(string stack, int n)
        {
            // Returns a placeholder when no stack trace is available.
            if (string.IsNullOrEmpty(stack)) return "(无堆栈)";
            string[] lines = stack.Replace("\r\n", "\n").Split('\n');
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < lines.Length && i < n; i++)
                sb.AppendLine(lines[i].Trim());
            return sb.ToString();
        }

        // ==== 离屏渲染自检：SetupWindow 真实 UI ====
        private static int ShotOffscreen(string shotPath)
        {
            try
            {
                // Builds the real setup window but never shows it; only its content tree is
                // rendered.
                SetupWindow win = new SetupWindow();
                System.Windows.UIElement content = win.Content as UIElement;
                if (content == null)
                    throw new Exception("安装向导界面构建失败");

                // 脱离窗口树，直接离屏渲染 UI 内容
                win.Content = null;
                System.Windows.Controls.Border host = new System.Windows.Controls.Border
                {
                    Width = 620, Height = 480,
                    Background = Theme.B("#F5F7FB"),
                    Child = content
                };
                // An element outside a shown window gets no layout pass, so Measure, Arrange and
                // UpdateLayout must run before rendering or the bitmap would come out empty.
                host.Measure(new System.Windows.Size(620, 480));
                host.Arrange(new Rect(0, 0, 620, 480));
                host.UpdateLayout();

                // At 96 DPI, one device-independent unit equals one pixel, so the 620×480 bitmap
                // matches the host's size exactly.
                System.Windows.Media.Imaging.RenderTargetBitmap bmp =
                    new System.Windows.Media.Imaging.RenderTargetBitmap(620, 480, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(host);
                System.Windows.Media.Imaging.PngBitmapEncoder png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                using (FileStream fs = File.Create(shotPath))
                    png.Save(fs);
                return 0;
            }
            catch (Exception ex)
            {
                // On failure the exception text goes to a file next to the requested PNG, e.g.
                // shot.png.err.txt; any error in writing that file is ignored.
                try { File.WriteAllText(shotPath + ".err.txt", ex.ToString()); } catch { }
                return 1;
            }
        }

        private static int SilentSelfTest()
        {
            // Results go to a fixed file in the temp folder, and a one-line summary goes to the
            // console.
            string report = Path.Combine(Path.GetTempPath(), "zhaosetup_selftest.txt");
            StringBuilder sb = new StringBuilder();
            int pass = 0, fail = 0;
            // Records each check as a PASS or FAIL line and updates the counters it captures.
            System.Action<string, bool> check = (n, ok) =>
            {
                sb.AppendLine((ok ? "[PASS] " : "[FAIL] ") + n);
                if (ok) pass++; else fail++;
            };

            // A GUID in "N" format, 32 hex digits, makes the scratch folder unique for each run.
            string tmp = Path.Combine(Path.GetTempPath(), "zhaosetup_test_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tmp);
                // payload 资源存在
                check("安装包内嵌 payload 资源存在", Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zpk") != null);
                // 释放并确认主程序
                ExtractPayloadStatic(tmp);
                check("主程序已释放并可执行", File.Exists(Path.Combine(tmp, "青木财会网址导航.exe")));
                check("打赏码 wechat.png 已释放", File.Exists(Path.Combine(tmp, "Resources", "donate", "wechat.png")));
                check("打赏码 alipay.png 已释放", File.Exists(Path.Combine(tmp, "Resources", "donate", "alipay.png")));
                // SafeLen returns 0 for a missing file, so this check fails instead of throwing.
                check("主程序体积合理(>80KB)", SafeLen(Path.Combine(tmp, "青木财会网址导航.exe")) > 80000);
                // 用户配置目录可写（用户设置文件真实存放位置）
                string userDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "青木软件工作室", "青木财会网址导航", "config");
                bool writable = false;
                try
                {
                    Directory.CreateDirectory(userDir);
                    string probe = Path.Combine(userDir, "user_settings.json");
                    // The probe uses the real settings file name, so an existing file there is
                    // overwritten with this content.
                    File.WriteAllText(probe, "{\"DefaultProvince\":\"河南\"}", new UTF8Encoding(true));
                    writable = File.Exists(probe);
                }
                catch { }
                check("用户配置目录可写（默认省份可永久保存）", writable);
                // 路径合法性校验
                check("安装路径合法性校验", IsValidPathStatic(@"C:\Temp\TestApp"));
                // An empty string must be rejected by the length/empty test in IsValidPathImpl.
                check("非法路径被拒绝", !IsValidPathStatic(""));
            }
            catch (Exception ex)
            {
                sb.AppendLine("[FAIL] 自检异常: " + ex.Message);
                fail++;
            }
            finally
            {
                // Removes the scratch folder whether or not the checks passed; cleanup errors are
                // ignored.
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
            }

            // The header is prepended last because the counts are only final at this point.
            sb.Insert(0, "SETUP SELFTEST RESULT: PASS=" + pass + ", FAIL=" + fail + "\r\n");
            try { File.WriteAllText(report, sb.ToString(), new UTF8Encoding(true)); } catch { }
            Console.WriteLine("SETUP SELFTEST: PASS=" + pass + ", FAIL=" + fail);
            // Any single failure, including an exception, makes the exit code 1.
            return fail == 0 ? 0 : 1;
        }

        private static long SafeLen(string p)
        {
            // Any error, such as a missing file, yields 0, which callers treat as too small.
            try { return new FileInfo(p).Length; } catch { return 0; }
        }

        // ==== 以下是供自检复用的静态包装 ====
        private static bool IsValidPathStatic(string p) { return IsValidPathImpl(p); }
        private static void ExtractPayloadStatic(string dir) { ExtractPayloadImpl(dir); }

        // ==== 静态实现体 ====
        // 解析 ZPK1 清单逐文件 Inflate 解压，无 Shell32 / 无 ZIP 格式 / 无 7z.exe
        internal static void ExtractPayloadImpl(string targetDir)
        {
            // The container format: the 4-character tag "ZPK1", an Int32 entry count, then for
            // each entry an Int32 name length in bytes, the UTF-8 relative name, an Int32 original
            // length, an Int32 compressed length and the compressed bytes.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zpk"))
            {
                if (s == null)
                    throw new Exception("安装包数据缺失（payload 未嵌入）");
                using (BinaryReader br = new BinaryReader(s, Encoding.UTF8))
                {
                    // The tag is ASCII, so four UTF-8 characters here are exactly the first four
                    // bytes.
                    string magic = new string(br.ReadChars(4));
                    if (magic != "ZPK1")
                        throw new Exception("安装包数据格式错误");
                    int count = br.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        int nameLen = br.ReadInt32();
                        string rel = Encoding.UTF8.GetString(br.ReadBytes(nameLen));
                        int origLen = br.ReadInt32();
                        int compLen = br.ReadInt32();
                        byte[] comp = br.ReadBytes(compLen);
                        byte[] data = Inflate(comp, origLen);
                        // Names use '/' as separator, so "Resources/donate/wechat.png" becomes
                        // targetDir\Resources\donate\wechat.png.
                        string full = Path.Combine(targetDir, rel.Replace('/', '\\'));
                        string folder = Path.GetDirectoryName(full);
                        // Creates any missing parent folders; a name with no folder part writes
                        // straight into targetDir.
                        if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                            Directory.CreateDirectory(folder);
                        // Overwrites any existing file with the same name.
                        File.WriteAllBytes(full, data);
                    }
                }
            }

            // 归一化主程序名：始终使用快捷方式约定的名称，
            // 避免快捷方式 / 注册表指向的可执行文件不存在
            string packedName = Path.Combine(targetDir, "RalsarioFiscalNav.exe");
            string cleanName = Path.Combine(targetDir, "青木财会网址导航.exe");
            // File.Move fails if the destination exists, so any old copy under the final name is
            // deleted first. Errors during the rename are ignored, and the check below then
            // decides the outcome.
            if (File.Exists(packedName))
            {
                try
                {
                    if (File.Exists(cleanName)) File.Delete(cleanName);
                    File.Move(packedName, cleanName);
                }
                catch { }
            }
            // Extraction counts as successful only if the executable under its final name is
            // present, whether it arrived under that name or was renamed.
            if (!File.Exists(cleanName))
                throw new Exception("程序文件释放失败，请检查目标目录权限");
        }

        // 优先用程序目录下 uninstall.dat 第一行记录的绝对安装目录；
        // 没有记录时回退到程序所在目录。
        public static string InstallDirFromMarker()
        {
            // Returns null only if reading the location or the marker throws. A first line made
            // only of spaces passes the empty check and yields an empty string after Trim.
            try
            {
                string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string markerPath = Path.Combine(exeDir, "uninstall.dat");
                if (File.Exists(markerPath))
                {
                    string[] lines = File.ReadAllLines(markerPath);
                    if (lines.Length > 0 && !string.IsNullOrEmpty(lines[0]))
                        return lines[0].Trim();
                }
                return exeDir; // 兜底：程序所在目录
            }
            catch { return null; }
        }

        // 供 UninstallWindow 复用：完整卸载（删快捷方式、注册表、安装目录；可选清理用户配置）
        public static bool DoUninstall(string dir, bool deleteUserConfig)
        {
            // Each removal step has its own catch, so one failure does not stop the others. ok
            // becomes false only if writing or starting the cleanup script throws, so a true
            // result does not mean the folder is already gone.
            bool ok = true;
            try
            {
                // 快捷方式
                TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "青木财会网址导航.lnk"));
                // The Start Menu shortcut is deleted first, then its whole folder is removed.
                TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "青木财会网址导航", "青木财会网址导航.lnk"));
                TryRemoveDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "青木财会网址导航"));
                // 注册表
                try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalsarioFiscalNav", false); } catch { }
                // 用户配置（仅在用户勾选时删除）
                if (deleteUserConfig)
                {
                    try
                    {
                        string ud = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "青木软件工作室", "青木财会网址导航");
                        if (Directory.Exists(ud)) Directory.Delete(ud, true);
                    }
                    catch { }
                }
                // 安装目录：写一个独立 cmd 脚本，稍后在进程外删除安装目录
                // （运行中的程序可能位于安装目录内，进程内无法自删）
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    // The install folder cannot be deleted from inside this process while files in
                    // it are still in use, so a detached script does it after this process has
                    // exited.
                    string script = Path.Combine(Path.GetTempPath(), "ralsario_uninst_" + Guid.NewGuid().ToString("N") + ".cmd");
                    // Pinging localhost twice waits about one second before the delete. "%" is
                    // doubled because cmd expands it inside batch files, and "%~f0" is the
                    // script's own full path, so the script deletes itself last.
                    string body = "@echo off\r\nping 127.0.0.1 -n 2 >nul\r\nrd /s /q \"" + dir.Replace("%", "%%") + "\"\r\ndel /f /q \"%~f0\"\r\n";
                    File.WriteAllText(script, body, Encoding.Default);
                    // The script runs in a hidden console, and the process is not waited on.
                    ProcessStartInfo si = new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"");
                    si.UseShellExecute = false; si.CreateNoWindow = true;
                    Process.Start(si);
                }
            }
            catch { ok = false; }
            return ok;
        }

        /// <summary>
        /// Both helpers ignore missing targets and swallow errors.
        /// </summary>
        private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
        private static void TryRemoveDir(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
        // ==== 路径合法性校验实现 ====
        internal static bool IsValidPathImpl(string p)
        {
            // Only checks for emptiness, invalid path characters and a minimum length of 3. For
            // example, "C:\" is accepted and "C:" is rejected; the folder does not have to exist.
            try
            {
                if (string.IsNullOrEmpty(p)) return false;
                if (p.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0) return false;
                return p.Length >= 3;
            }
            catch { return false; }
        }
    }
}
