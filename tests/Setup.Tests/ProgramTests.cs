using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace QuabeNex.Tests
{
    // 需在 Mono 下以 MONO_IOMAP=all 运行（见 README）
    public class ProgramTests
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalsarioFiscalNav";
        static readonly string ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "青木软件工作室", "青木财会网址导航");

        static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "qingmu_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void IsValidPathImpl_Rules()
        {
            Assert.False(Program.IsValidPathImpl(""));
            Assert.False(Program.IsValidPathImpl(@"C:\a" + Path.GetInvalidPathChars()[0]));
            Assert.False(Program.IsValidPathImpl("C:"));
            Assert.True(Program.IsValidPathImpl(@"C:\青木财会网址导航"));
        }

        [Fact]
        public void ExtractPayloadImpl_LeavesProgramUnderShortcutNameAndDonateImages()
        {
            string dir = NewTempDir();
            try
            {
                Program.ExtractPayloadImpl(dir);
                Assert.True(File.Exists(Path.Combine(dir, "青木财会网址导航.exe")));
                Assert.False(File.Exists(Path.Combine(dir, "RalsarioFiscalNav.exe")));
                Assert.True(File.Exists(Path.Combine(dir, "Resources", "donate", "wechat.png")));
                Assert.True(File.Exists(Path.Combine(dir, "Resources", "donate", "alipay.png")));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void SilentSelfTest_ReportsPayloadProgramImagesConfigAndPathChecks()
        {
            MethodInfo selfTest = typeof(Program).GetMethod("SilentSelfTest", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                selfTest.Invoke(null, null);
                string report = File.ReadAllText(Path.Combine(Path.GetTempPath(), "zhaosetup_selftest.txt"));
                foreach (string name in new[] { "安装包内嵌 payload 资源存在", "主程序已释放并可执行", "打赏码 wechat.png 已释放", "打赏码 alipay.png 已释放",
                    "用户配置目录可写（默认省份可永久保存）", "安装路径合法性校验", "非法路径被拒绝" })
                    Assert.Contains("[PASS] " + name, report);
            }
            finally { if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true); }
        }

        [Fact]
        public void DoUninstall_RemovesShortcutsAndKey_DeletesConfigOnlyWhenAsked()
        {
            // 在 Mono 下 SpecialFolder.Programs 为空，开始菜单路径相对于当前目录：放进临时目录
            string cwd = Environment.CurrentDirectory, tmp = NewTempDir();
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            bool madeDesktop = !Directory.Exists(desktopDir);
            try
            {
                Environment.CurrentDirectory = tmp;
                string desktopLnk = Path.Combine(desktopDir, "青木财会网址导航.lnk");
                string smDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "青木财会网址导航");
                Directory.CreateDirectory(desktopDir);
                Directory.CreateDirectory(smDir);
                File.WriteAllText(desktopLnk, "lnk");
                File.WriteAllText(Path.Combine(smDir, "青木财会网址导航.lnk"), "lnk");
                Registry.CurrentUser.CreateSubKey(UninstallKey).Close();
                Directory.CreateDirectory(ConfigDir);
                string installDir = Path.Combine(tmp, "not_installed");

                Program.DoUninstall(installDir, false);
                Assert.False(File.Exists(desktopLnk));
                Assert.False(Directory.Exists(smDir));
                Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
                Assert.True(Directory.Exists(ConfigDir));

                Program.DoUninstall(installDir, true);
                Assert.False(Directory.Exists(ConfigDir));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                Directory.Delete(tmp, true);
                if (madeDesktop) Directory.Delete(desktopDir, true);
                if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
        }

        [Fact]
        public void InstallDirFromMarker_FirstLineOfMarkerElseOwnFolder()
        {
            string exeDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            string marker = Path.Combine(exeDir, "uninstall.dat");
            Assert.Equal(exeDir, Program.InstallDirFromMarker());
            try
            {
                File.WriteAllText(marker, @"D:\青木财会网址导航" + "\r\n青木财会网址导航\r\n青木软件工作室");
                Assert.Equal(@"D:\青木财会网址导航", Program.InstallDirFromMarker());
            }
            finally { File.Delete(marker); }
        }
    }
}
