using System.Windows.Media;

namespace QuabeNex
{
    // 界面统一的字体与配色
    internal static class Theme
    {
        public static readonly FontFamily YaHei = new FontFamily("Microsoft YaHei");

        // "#RRGGBB" → 画刷
        public static SolidColorBrush B(string color)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
    }
}
