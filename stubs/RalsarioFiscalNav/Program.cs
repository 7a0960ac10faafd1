// 占位程序（stand-in）：真正的 青木财会网址导航 主程序不在本仓库中；
// 这里只是一个最小的控制台程序，构建为 RalsarioFiscalNav.exe，供 setup.exe 打包、安装与自检。
using System;

namespace RalsarioFiscalNav
{
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine("占位程序：代替 青木财会网址导航 运行，所在目录：" + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
