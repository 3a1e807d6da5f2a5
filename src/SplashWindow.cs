/*
 * A borderless splash window showing the phase, a 0–1 progress bar and a masked source line.
 * MakeBar and SourceLine are also used by MainWindow, so both windows render preparation progress
 * identically. Report touches controls directly and must be called on the UI thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ReinstallTool.Core;

namespace ReinstallTool
{
    /// <summary>启动闪屏：解压内嵌载荷时显示当前阶段、进度与来源（无边框，DarkDialog 配色）。</summary>
    public sealed class SplashWindow : Window
    {
        private readonly TextBlock _phase;
        private readonly ProgressBar _bar;
        private readonly TextBlock _source;

        public SplashWindow()
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Width = 520;
            Background = DarkDialog.Bg;
            Title = "小白装机";
            FontFamily = new FontFamily("Microsoft YaHei UI");

            var stack = new StackPanel { Margin = new Thickness(28, 24, 28, 26) };
            stack.Children.Add(new TextBlock { Text = "小白装机", Foreground = DarkDialog.Fg, FontSize = 22, FontWeight = FontWeights.Bold });
            stack.Children.Add(new TextBlock { Text = App.VersionLabel, Foreground = DarkDialog.FgDim, FontSize = 12, Margin = new Thickness(0, 4, 0, 18) });
            _phase = new TextBlock { Foreground = DarkDialog.Fg, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis };
            _bar = MakeBar();
            _source = new TextBlock { Foreground = DarkDialog.FgDim, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            stack.Children.Add(_phase);
            stack.Children.Add(_bar);
            stack.Children.Add(_source);
            Content = new Border { BorderBrush = DarkDialog.Line, BorderThickness = new Thickness(1), Child = stack };
        }

        /// <summary>更新阶段文字、进度（0–1）与来源行（来源先经 SourceAlias 脱敏）。</summary>
        public void Report(string phase, double fraction, string source, string detail)
        {
            _phase.Text = phase;
            // ProgressBar coerces the value into the 0–1 range set by MakeBar, so an out-of-range
            // fraction shows as empty or full.
            _bar.Value = fraction;
            _source.Text = SourceLine(source, detail);
        }

        /// <summary>0–1 的细进度条（强调色）。</summary>
        internal static ProgressBar MakeBar() => new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Height = 6,
            Margin = new Thickness(0, 10, 0, 10),
            Foreground = DarkDialog.Accent,
            Background = DarkDialog.BarBg,
            BorderThickness = new Thickness(0)
        };

        /// <summary>来源行：脱敏后的来源 + 细节（速度/字节等）。</summary>
        internal static string SourceLine(string source, string detail)
        {
            var s = SourceAlias.Mask(source);
            // An empty detail leaves just the masked source, and an empty masked source leaves
            // just the detail. Otherwise the two are joined with " · ". For example, source "   "
            // with detail "3 MB" gives "3 MB", because masking whitespace yields "".
            return string.IsNullOrEmpty(detail) ? s : (s.Length == 0 ? detail : s + " · " + detail);
        }
    }
}
