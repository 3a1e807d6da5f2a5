/*
 * Shows a modal, borderless verification window that asks for a code and reports whether the right
 * one was entered. Ask builds the whole visual tree in code. It reuses DarkDialog's colour values
 * as new literal brushes, then blocks in ShowDialog. Only the confirm button can produce true, and
 * only when the PasswordBox text equals Password exactly. Cancel, ✕ and any other way of closing
 * give false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ReinstallTool
{
    /// <summary>
    /// 本地镜像的工程师测试门：只有输入正确验证码才放行（验证 → 继续执行）。
    /// 验证码仅此一处集中定义。
    /// </summary>
    public static class LocalMirrorGate
    {
        /// <summary>工程师本地镜像通道验证码。</summary>
        public const string Password = "111";

        /// <summary>
        /// Returns true only after a matching entry. A wrong entry keeps the dialog open, shows the
        /// red message, empties the box and refocuses it so another try can be typed at once.
        /// </summary>
        public static bool Ask(Window owner)
        {
            // owner is assigned as given, without DarkDialog's visible-window fallback.
            // SizeToContent.WidthAndHeight lets the fixed-width stack decide the window size.
            var dlg = new Window
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                Background = new SolidColorBrush(Color.FromRgb(0x0e, 0x1a, 0x2e)),
                ShowInTaskbar = false,
                Title = "工程师验证"
            };

            // 与 DarkDialog 同风格：无圆角、1px 细边、窄标题栏 + 独立关闭 ×
            var root = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x1e, 0x3a, 0x5f)),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromRgb(0x0e, 0x1a, 0x2e)),
                Padding = new Thickness(0)
            };
            // The fixed 420 width sets the window width through SizeToContent and gives the prompt
            // text a bound to wrap at.
            var stack = new StackPanel { Width = 420 };

            // 窄标题栏：左标题 + 独立关闭 ×
            var bar = new Grid { Height = 42, Background = new SolidColorBrush(Color.FromRgb(0x0d, 0x16, 0x26)) };
            // The bar has two columns: the title in Star column 0 and the close button in Auto
            // column 1.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var barTitle = new TextBlock
            {
                Text = "工程师验证",
                Foreground = new SolidColorBrush(Color.FromRgb(0xe6, 0xed, 0xf7)),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            var closeBtn = new Button
            {
                Content = "✕",
                Width = 44,
                Height = 42,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8f, 0xa6, 0xc2)),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "关闭"
            };
            // Unlike DarkDialog's ✕, this one sets DialogResult false explicitly; ShowDialog
            // returns the same false either way.
            closeBtn.Click += (_, __) => { dlg.DialogResult = false; dlg.Close(); };
            Grid.SetColumn(closeBtn, 1);
            bar.Children.Add(barTitle);
            bar.Children.Add(closeBtn);
            // Same drag handling as DarkDialog: exceptions from DragMove, raised when the button
            // is no longer down, are swallowed.
            bar.MouseLeftButtonDown += (_, __) => { try { dlg.DragMove(); } catch { } };
            stack.Children.Add(bar);

            var body = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };
            body.Children.Add(new TextBlock
            {
                Text = "此功能为工程师测试通道，请输入验证码",
                Foreground = new SolidColorBrush(Color.FromRgb(0xe6, 0xed, 0xf7)),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            });

            // MaxLength 8 limits how many characters can be typed. The entry must still equal
            // Password exactly to pass.
            var box = new PasswordBox
            {
                Height = 38,
                FontSize = 15,
                Margin = new Thickness(0, 14, 0, 0),
                Padding = new Thickness(10, 0, 10, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x15, 0x22, 0x38)),
                Foreground = new SolidColorBrush(Color.FromRgb(0xe6, 0xed, 0xf7)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x2a, 0x3f, 0x5c)),
                BorderThickness = new Thickness(1),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                CaretBrush = new SolidColorBrush(Color.FromRgb(0xe6, 0xed, 0xf7)),
                MaxLength = 8,
            };
            body.Children.Add(box);

            // Collapsed until the first failed attempt, so it takes no height in the first layout.
            var err = new TextBlock
            {
                Text = "",
                Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x6b, 0x6b)),
                FontSize = 12,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };
            body.Children.Add(err);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // Cancel behaves like the ✕: result false, then close.
            var cancelBtn = new Button
            {
                Content = "取消",
                Width = 96,
                Height = 36,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8f, 0xa6, 0xc2)),
                Background = new SolidColorBrush(Color.FromRgb(0x15, 0x22, 0x38)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x2a, 0x3f, 0x5c)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            cancelBtn.Click += (_, __) => { dlg.DialogResult = false; dlg.Close(); };
            // 主按钮：强调色底 + 暗色字
            var okBtn = new Button
            {
                Content = "验证并继续",
                Width = 116,
                Height = 36,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x04, 0x12, 0x1f)),
                Background = new SolidColorBrush(Color.FromRgb(0x00, 0xb4, 0xe6)),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(10, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // An ordinal, exact string comparison with no trimming, so a trailing space fails. On
            // a mismatch the dialog stays open and the box is cleared and refocused.
            okBtn.Click += (_, __) =>
            {
                if (box.Password == Password) { dlg.DialogResult = true; dlg.Close(); }
                else { err.Text = "验证失败，验证码不正确。"; err.Visibility = Visibility.Visible; box.Clear(); box.Focus(); }
            };

            // Cancel is added before OK, so OK ends up rightmost, matching DarkDialog's button
            // order.
            buttons.Children.Add(cancelBtn);
            buttons.Children.Add(okBtn);
            body.Children.Add(buttons);
            stack.Children.Add(body);
            root.Child = stack;
            dlg.Content = root;

            // Focusing the box on load lets the user type the code straight away.
            dlg.Loaded += (_, __) => { box.Focus(); };

            // True only when the OK handler set DialogResult true. Every other close leaves it
            // false or unset, and both map to false here.
            return dlg.ShowDialog() == true;
        }
    }
}
