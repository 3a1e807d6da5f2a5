/*
 * Builds and shows modal, borderless, dark-themed message windows entirely in code. Info and
 * Confirm choose an accent brush, a glyph and button captions, then both call Show. Show assembles
 * a draggable title bar, an icon beside a scrolling message body, and a right-aligned button row,
 * then blocks in ShowDialog until the window closes. The static brushes and MakeButton are
 * internal, so other windows can reuse the same palette and button look. ResolveOwner picks the
 * window the dialog centres on and stays above.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ReinstallTool
{
    /// <summary>
    /// 统一的无边框暗色风格弹窗（取代 Windows 原生 MessageBox 白底窗口），
    /// 与程序自身的窗口配色一致：深蓝底、青色强调、白体。
    /// </summary>
    public static class DarkDialog
    {
        // 面板调色板：深蓝底 / 深蓝分隔线 / 浅色主字 / 灰蓝副字 / 青色强调 / 琥珀色警告 / 红色危险
        internal static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(0x0e, 0x1a, 0x2e));     // 窗口底色
        /// <summary>
        /// Title bar background, one step darker than Bg, so the bar reads as a separate strip.
        /// </summary>
        internal static readonly Brush BarBg = new SolidColorBrush(Color.FromRgb(0x0d, 0x16, 0x26));
        internal static readonly Brush Line = new SolidColorBrush(Color.FromRgb(0x1e, 0x3a, 0x5f));    // 细边框/分隔线
        internal static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(0xe6, 0xed, 0xf7));      // 主字
        internal static readonly Brush FgDim = new SolidColorBrush(Color.FromRgb(0x8f, 0xa6, 0xc2));   // 副字
        internal static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0x00, 0xb4, 0xe6)); // 主强调
        internal static readonly Brush Warn = new SolidColorBrush(Color.FromRgb(0xf5, 0xa6, 0x23));   // 警告（琥珀）
        /// <summary>
        /// Red used by the danger variant of Info, both for the accent strip and for the ✕ glyph.
        /// </summary>
        internal static readonly Brush Danger = new SolidColorBrush(Color.FromRgb(0xff, 0x6b, 0x6b));

        /// <summary>
        /// Shows a single-button notice. danger wins over warning when both are set: danger=true
        /// with warning=true gives the red brush and ✕, and neither flag gives the cyan Accent and
        /// the i glyph. Passing null as the secondary caption means Show records no DialogResult.
        /// </summary>
        public static void Info(Window owner, string text, string title = "提示", bool warning = false, bool danger = false)
        {
            var accent = danger ? Danger : (warning ? Warn : Accent);
            Show(owner, text, title, accent, danger ? "✕" : (warning ? "!" : "i"), "知道了", null);
        }

        /// <summary>
        /// A two-button question that always uses the amber Warn accent and a ? glyph. A secondary
        /// caption is passed, so Show returns only true or false, and == true just turns bool? into
        /// bool. Closing by ✕ or Escape counts as no.
        /// </summary>
        public static bool Confirm(Window owner, string text, string title, string yesText = "是", string noText = "否")
        {
            return Show(owner, text, title, Warn, "?", yesText, noText) == true;
        }

        /// <summary>无次按钮时返回 null；否则 true=主按钮 / false=取消或关闭。</summary>
        private static bool? Show(Window owner, string text, string title, Brush accent, string glyph, string primaryText, string? secondaryText)
        {
            // SizeToContent.Height keeps the 660 width fixed while the height follows the content,
            // which the 420 cap on the body scroll keeps bounded.
            var dlg = new Window
            {
                Owner = ResolveOwner(owner),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.Height,
                Width = 660,
                Background = Bg,
                ShowInTaskbar = false,
                Title = title,
                FontFamily = new FontFamily("Microsoft YaHei UI")
            };

            // 1px 细边框的单层框
            var root = new Border
            {
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                Background = Bg
            };
            var stack = new StackPanel();

            // The bar has three columns: the accent strip in Auto column 0 (the default column),
            // the title in Star column 1, and the close button in Auto column 2.
            var bar = new Grid { Height = 52, Background = BarBg };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });           // 强调色条
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });           // 关闭按钮

            var accentBar = new Border
            {
                Width = 3,
                Background = accent,
                Margin = new Thickness(0, 8, 0, 8)
            };
            var barTitle = new TextBlock
            {
                Text = title,
                Foreground = Fg,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var closeBtn = new Button
            {
                Content = "✕",
                Width = 52,
                Height = 52,
                FontSize = 15,
                Foreground = FgDim,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "关闭"
            };
            // The ✕ only closes and leaves DialogResult unset, so ShowDialog returns false and
            // Confirm reports no.
            closeBtn.Click += (_, __) => dlg.Close();

            Grid.SetColumn(barTitle, 1);
            Grid.SetColumn(closeBtn, 2);
            bar.Children.Add(accentBar);
            bar.Children.Add(barTitle);
            bar.Children.Add(closeBtn);
            // Lets the borderless window be moved by its bar. DragMove throws when the left button
            // is no longer pressed, so any exception here is swallowed rather than reaching the
            // dispatcher.
            bar.MouseLeftButtonDown += (_, __) => { try { dlg.DragMove(); } catch { } };

            stack.Children.Add(bar);

            var body = new Grid { Margin = new Thickness(24, 22, 24, 8) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // 图标
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The fixed width of 46 keeps the message column in the same place whichever glyph (i,
            // !, ✕, ?) is shown.
            var icon = new TextBlock
            {
                Text = glyph,
                Foreground = accent,
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                Width = 46,
                VerticalAlignment = VerticalAlignment.Top
            };
            // A null message shows as empty text. MaxWidth stays under the roughly 564 px left for
            // the scroll column (660 minus 2 border, 48 body margin and 46 icon), so long lines
            // wrap instead of pushing the layout wider.
            var msg = new TextBlock
            {
                Text = text ?? "",
                Foreground = Fg,
                FontSize = 16,
                LineHeight = 28,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Top,
                MaxWidth = 545
            };
            // 正文可滚动（最大高度 420），长文本不会撑出屏幕
            var bodyScroll = new ScrollViewer
            {
                Content = msg,
                MaxHeight = 420,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(bodyScroll, 1);
            body.Children.Add(icon);
            body.Children.Add(bodyScroll);
            stack.Children.Add(body);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(24, 12, 24, 22)
            };

            // The secondary button is added first, so it sits left of the primary in the
            // right-aligned row.
            Button? secondary = null;
            if (secondaryText != null)
            {
                secondary = MakeButton(secondaryText, false);
                secondary.Margin = new Thickness(0, 0, 12, 0);
                secondary.Click += (_, __) => { dlg.DialogResult = false; dlg.Close(); };
                buttons.Children.Add(secondary);
            }
            var primary = MakeButton(primaryText, true);
            primary.Click += (_, __) =>
            {
                // Only two-button dialogs record a result; for Info, Show returns null whatever
                // happens here.
                if (secondaryText != null) dlg.DialogResult = true;
                dlg.Close();
            };
            buttons.Children.Add(primary);
            stack.Children.Add(buttons);

            root.Child = stack;
            dlg.Content = root;
            // The keys mirror the buttons: Escape acts as secondary or close, and Return as
            // primary. Both follow the same rule of leaving DialogResult unset when there is no
            // secondary button.
            dlg.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    if (secondaryText != null) dlg.DialogResult = false;
                    dlg.Close();
                    e.Handled = true;
                }
                else if (e.Key == Key.Return)
                {
                    if (secondaryText != null) dlg.DialogResult = true;
                    dlg.Close();
                    e.Handled = true;
                }
            };
            // Putting focus on the primary after load places keyboard focus inside the dialog, so
            // Escape and Return reach the KeyDown handler above.
            dlg.Loaded += (_, __) => primary.Focus();

            // Blocks until the window closes. ShowDialog gives false when DialogResult was never
            // set.
            var result = dlg.ShowDialog();
            // Example: Confirm closed with Escape gives result false, so it returns false. Info
            // closed by its button also gives false, but it returns null.
            return secondaryText != null ? result == true : (bool?)null;
        }

        // 主按钮 = 强调色底 + 深色字；次按钮 = 深蓝底 + 灰色字
        internal static Button MakeButton(string text, bool primary)
        {
            // Primary has the Accent fill and border with bold near-black text. Secondary has a
            // darker navy fill, the Line border and FgDim text. MinWidth 116 keeps short captions
            // at a common width while letting long ones grow the button.
            var btn = new Button
            {
                Content = text,
                MinWidth = 116,
                Height = 44,
                FontSize = 15,
                FontWeight = primary ? FontWeights.Bold : FontWeights.Normal,
                Foreground = primary ? new SolidColorBrush(Color.FromRgb(4, 18, 31)) : FgDim,
                Background = primary ? Accent : new SolidColorBrush(Color.FromRgb(21, 34, 56)),
                BorderBrush = primary ? Accent : Line,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Padding = new Thickness(18, 0, 18, 0)
            };
            return btn;
        }

        /// <summary>
        /// WPF rejects an Owner window that has not been shown, so only a visible window is used:
        /// first the given owner, then the application's main window, otherwise null and the dialog
        /// has no owner. Application.Current is null when no WPF Application exists, hence the ?.
        /// operator.
        /// </summary>
        private static Window ResolveOwner(Window owner)
        {
            if (owner != null && owner.IsVisible) return owner;
            // 没有可见 owner 时回退到可见的主窗口
            var main = Application.Current?.MainWindow;
            return main != null && main.IsVisible ? main : null;
        }
    }
}
