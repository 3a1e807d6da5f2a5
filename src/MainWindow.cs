/*
 * Builds the main window in code and drives a full preparation run. On load it prepares the
 * payload, and only a successful preparation enables the start button. Start checks the image
 * source, asks for confirmation, locks the inputs and calls RunAsync. RunAsync picks a work drive
 * and makes room for the image. It then uses the chosen local file, or downloads in a loop that
 * restarts the attempt each time "refresh" cancels it, and finally writes unattend.xml. The card's
 * DataContext, the refresh handler and a one-second timer all read the current DownloadTaskVm,
 * which each run replaces.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ReinstallTool.Core;

namespace ReinstallTool
{
    /// <summary>
    /// 主界面：预备装机载荷 → 选系统镜像（网址，或经工程师验证的本地镜像）→ 开始装机：
    /// 定工作盘并确保空间、下载镜像（可「刷新下载」续传）、写入无人值守应答文件。
    /// </summary>
    public sealed class MainWindow : Window
    {
        /// <summary>
        /// One downloader serves every run in this window. RunAsync reads its IsMerging and
        /// WasSkipped flags after progress reports and after a finished download, and it is
        /// disposed when the window closes.
        /// </summary>
        private readonly Downloader _downloader = new Downloader();
        /// <summary>
        /// Each tick calls TickRefreshUi on the current VM. The VM tests show that a tick is what
        /// re-enables refresh once its cooldown has run out.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly TextBlock _phase;
        private readonly ProgressBar _prepBar;
        private readonly TextBlock _source;
        private readonly TextBox _url;
        private readonly Button _localBtn;
        private readonly Button _startBtn;
        private readonly Border _card;
        /// <summary>
        /// Stays null until the first run, so the timer and OnRefresh both check it before use.
        /// Each RunAsync replaces it.
        /// </summary>
        private DownloadTaskVm? _vm;
        private string? _localImage;    // 通过验证后选中的本地镜像；改动地址栏即作废
        private bool _prepared;         // 载荷预备成功后才允许开始装机

        public MainWindow()
        {
            Title = App.WindowTitleText;
            Width = 760;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = DarkDialog.Bg;
            FontFamily = new FontFamily("Microsoft YaHei UI");

            var stack = new StackPanel { Margin = new Thickness(28, 22, 28, 24) };

            // 页头：产品名 + 版本 + 运行模式
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
            header.Children.Add(new TextBlock { Text = "小白装机", Foreground = DarkDialog.Fg, FontSize = 24, FontWeight = FontWeights.Bold });
            header.Children.Add(new TextBlock { Text = App.VersionLabel, Foreground = DarkDialog.FgDim, FontSize = 13, Margin = new Thickness(12, 0, 0, 3), VerticalAlignment = VerticalAlignment.Bottom });
            header.Children.Add(new TextBlock { Text = App.RunModeText, Foreground = DarkDialog.Accent, FontSize = 13, Margin = new Thickness(12, 0, 0, 3), VerticalAlignment = VerticalAlignment.Bottom });
            stack.Children.Add(header);

            // 装机环境：载荷预备的阶段 / 进度 / 来源
            _phase = new TextBlock { Text = "正在准备装机环境…", Foreground = DarkDialog.Fg, FontSize = 14, TextWrapping = TextWrapping.Wrap };
            _prepBar = SplashWindow.MakeBar();
            _source = new TextBlock { Foreground = DarkDialog.FgDim, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            stack.Children.Add(_phase);
            stack.Children.Add(_prepBar);
            stack.Children.Add(_source);

            // 系统镜像：http(s) 地址，或「本地镜像」（工程师验证后选文件）
            stack.Children.Add(new TextBlock { Text = "系统镜像地址", Foreground = DarkDialog.FgDim, FontSize = 13, Margin = new Thickness(0, 20, 0, 6) });
            var srcRow = new Grid();
            srcRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            srcRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _url = new TextBox
            {
                Height = 44,
                FontSize = 14,
                Padding = new Thickness(10, 0, 10, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = InputBg,
                Foreground = DarkDialog.Fg,
                BorderBrush = DarkDialog.Line,
                CaretBrush = DarkDialog.Fg
            };
            // Any edit drops the local selection, including the one PickLocalImage itself makes.
            // After that, StartAsync treats the text as a URL again.
            _url.TextChanged += (_, __) => _localImage = null;
            _localBtn = DarkDialog.MakeButton("本地镜像", false);
            _localBtn.Margin = new Thickness(12, 0, 0, 0);
            _localBtn.Click += (_, __) => PickLocalImage();
            Grid.SetColumn(_localBtn, 1);
            srcRow.Children.Add(_url);
            srcRow.Children.Add(_localBtn);
            stack.Children.Add(srcRow);

            _card = BuildCard();
            stack.Children.Add(_card);

            _startBtn = DarkDialog.MakeButton("开始装机", true);
            _startBtn.HorizontalAlignment = HorizontalAlignment.Right;
            _startBtn.Margin = new Thickness(0, 22, 0, 0);
            // Only PrepareAsync turns this on, after the payload is ready. SetBusy also keeps it
            // off while _prepared is false.
            _startBtn.IsEnabled = false;
            _startBtn.Click += async (_, __) => await StartAsync();
            stack.Children.Add(_startBtn);

            Content = stack;

            _timer.Tick += (_, __) => _vm?.TickRefreshUi();
            _timer.Start();
            // Preparation starts only after the window has loaded, so the progress callbacks
            // posted to the dispatcher find live controls.
            Loaded += async (_, __) => await PrepareAsync();
            // Stopping the timer first means no tick touches the VM after the window is gone.
            Closed += (_, __) => { _timer.Stop(); _downloader.Dispose(); };
        }

        // 输入框底色（同 LocalMirrorGate 的输入框）
        private static readonly Brush InputBg = new SolidColorBrush(Color.FromRgb(0x15, 0x22, 0x38));

        /// <summary>下载卡片：各项绑定到当前这次运行的 DownloadTaskVm（DataContext）。</summary>
        private Border BuildCard()
        {
            // A single converter is shared by the bar and the refresh-button visibility bindings.
            var vis = new BooleanToVisibilityConverter();
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = new TextBlock { Foreground = DarkDialog.Fg, FontSize = 15, FontWeight = FontWeights.Bold };
            // These bindings have no source of their own, so they resolve against the Border's
            // DataContext, which RunAsync sets. Until then the card stays collapsed.
            name.SetBinding(TextBlock.TextProperty, new Binding(nameof(DownloadTaskVm.Name)));
            var sub = new TextBlock { Foreground = DarkDialog.FgDim, FontSize = 12, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom, TextTrimming = TextTrimming.CharacterEllipsis };
            sub.SetBinding(TextBlock.TextProperty, new Binding(nameof(DownloadTaskVm.SubText)));
            var title = new StackPanel { Orientation = Orientation.Horizontal };
            title.Children.Add(name);
            title.Children.Add(sub);
            var status = new TextBlock { Foreground = DarkDialog.Accent, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            status.SetBinding(TextBlock.TextProperty, new Binding(nameof(DownloadTaskVm.RowStatus)));

            var bar = SplashWindow.MakeBar();
            // OneWay is set because ProgressBar.Value binds two-way by default. Without it, the
            // bar's own value changes would be written back to the VM.
            bar.SetBinding(ProgressBar.ValueProperty, new Binding(nameof(DownloadTaskVm.Progress)) { Mode = BindingMode.OneWay });
            // The VM tests show this flag is false during merge or verify phases and during the
            // matching statuses, so the bar hides then.
            bar.SetBinding(VisibilityProperty, new Binding(nameof(DownloadTaskVm.CardBarVisible)) { Converter = vis });

            var speed = new TextBlock { Foreground = DarkDialog.FgDim, FontSize = 12 };
            speed.SetBinding(TextBlock.TextProperty, new Binding(nameof(DownloadTaskVm.SpeedText)));
            var eta = new TextBlock { Foreground = DarkDialog.FgDim, FontSize = 12, Margin = new Thickness(16, 0, 0, 0) };
            eta.SetBinding(TextBlock.TextProperty, new Binding(nameof(DownloadTaskVm.EtaText)));
            var rate = new StackPanel { Orientation = Orientation.Horizontal };
            rate.Children.Add(speed);
            rate.Children.Add(eta);

            var refresh = DarkDialog.MakeButton("刷新下载", false);
            refresh.Margin = new Thickness(16, 0, 0, 0);
            refresh.VerticalAlignment = VerticalAlignment.Center;
            // The label, the enabled state and the visibility all come from the VM. The cooldown
            // countdown text and the re-enabling therefore need no code in the window.
            refresh.SetBinding(ContentProperty, new Binding(nameof(DownloadTaskVm.RefreshText)));
            refresh.SetBinding(IsEnabledProperty, new Binding(nameof(DownloadTaskVm.RefreshEnabled)));
            refresh.SetBinding(VisibilityProperty, new Binding(nameof(DownloadTaskVm.RefreshVisible)) { Converter = vis });
            refresh.Click += (_, __) => OnRefresh();

            var left = new StackPanel();
            left.Children.Add(title);
            left.Children.Add(status);
            left.Children.Add(bar);
            left.Children.Add(rate);
            Grid.SetColumn(refresh, 1);
            grid.Children.Add(left);
            grid.Children.Add(refresh);

            // The card starts collapsed, and RunAsync shows it on the first run.
            return new Border
            {
                Child = grid,
                Background = DarkDialog.BarBg,
                BorderBrush = DarkDialog.Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 20, 0, 0),
                Visibility = Visibility.Collapsed
            };
        }

        /// <summary>窗口载入后在后台预备载荷；失败则提示最后一条阶段文字，开始按钮保持不可用。</summary>
        private async Task PrepareAsync()
        {
            // The callback writes this directly on its own thread rather than through the
            // dispatcher. It therefore holds the last phase text when the await returns, and that
            // text becomes the failure message.
            string lastPhase = "";
            var ok = await App.PreparePayloadAsync((phase, fraction, source, detail) =>
            {
                lastPhase = phase;
                // 回调来自后台线程，经 Dispatcher 回到界面线程
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _phase.Text = phase;
                    _prepBar.Value = fraction;
                    _source.Text = SplashWindow.SourceLine(source, detail);
                }));
            });
            // On failure _prepared stays false, so the start button stays disabled for the life of
            // the window.
            if (!ok)
            {
                DarkDialog.Info(this, lastPhase, "小白装机", warning: true);
                return;
            }
            _phase.Text = "装机环境已就绪";
            _prepBar.Value = 1;
            _prepared = true;
            _startBtn.IsEnabled = true;
        }

        /// <summary>本地镜像须先过工程师验证门，通过后才能选文件。</summary>
        private void PickLocalImage()
        {
            // If the gate is refused, neither the text box nor the selection changes.
            if (!LocalMirrorGate.Ask(this)) return;
            var dlg = new OpenFileDialog { Title = "选择系统镜像", Filter = "系统镜像 (*.wim;*.esd;*.iso)|*.wim;*.esd;*.iso" };
            if (dlg.ShowDialog(this) != true) return;
            _url.Text = dlg.FileName;       // 先改文字（会清掉旧选择），再记下本次选择
            _localImage = dlg.FileName;
        }

        /// <summary>「刷新下载」：中断当前尝试，由下载循环按续传重来；发出去了才进入 20 秒冷却。</summary>
        private void OnRefresh()
        {
            // Works on a local copy of _vm, so a run that starts meanwhile cannot swap the VM
            // partway through.
            var vm = _vm;
            if (vm == null) return;
            // The flag is raised before the request because the cancel handler may cancel the
            // token at once, and RunAsync's catch filter must already see it to treat the
            // cancellation as a retry. If the request is refused (no handler yet, or still in
            // cooldown, as the VM tests show), the flag is cleared so a later cancellation is not
            // mistaken for a refresh.
            vm.RefreshPending = true;
            if (vm.RequestRefresh()) vm.BeginRefreshCooldown(20);
            else vm.RefreshPending = false;
        }

        private void SetBusy(bool busy)
        {
            // Start needs both "not busy" and "prepared", so the end of a run never enables it
            // when preparation failed.
            _startBtn.IsEnabled = !busy && _prepared;
            _localBtn.IsEnabled = !busy;
            // The URL box is made read-only rather than disabled. Its text cannot change mid-run,
            // which would also clear _localImage.
            _url.IsReadOnly = busy;
        }

        private async Task StartAsync()
        {
            // Snapshots the selection before any await, so the run uses the choice made at the
            // moment of the click.
            var local = _localImage;
            Uri? uri = null;
            if (local == null && (!Uri.TryCreate(_url.Text.Trim(), UriKind.Absolute, out uri)
                                  || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)))
            {
                DarkDialog.Info(this, "请填写系统镜像的 http(s) 下载地址，或点「本地镜像」选择镜像文件。", "小白装机", warning: true);
                return;
            }
            if (!DarkDialog.Confirm(this,
                    "即将开始装机准备：\n1. 选定工作盘，空间不足时自动扩展或从系统盘压缩出新分区；\n"
                  + "2. " + (local == null ? "下载系统镜像到工作盘；" : "使用所选的本地镜像；")
                  + "\n3. 在工作盘写入无人值守应答文件 unattend.xml。\n\n确定开始吗？",
                    "小白装机", "开始", "取消"))
                return;
            // The finally block unlocks the inputs on every path out of RunAsync, including its
            // early returns after an error dialog.
            SetBusy(true);
            try { await RunAsync(local, uri); }
            finally { SetBusy(false); }
        }

        private async Task RunAsync(string? local, Uri? uri)
        {
            // uri is non-null whenever local is null, because StartAsync returns before this point
            // on a failed parse. The masked source becomes the card's subtitle.
            var source = local ?? uri!.AbsoluteUri;
            var vm = new DownloadTaskVm("系统镜像", SourceAlias.Mask(source));
            _vm = vm;
            _card.DataContext = vm;
            _card.Visibility = Visibility.Visible;

            // 工作盘：优先剩余空间最大的非系统盘，没有就用系统盘；空间不够由 EnsureSpace 扩盘 / 建盘
            var workRoot = PartitionManager.WorkRootOn(PartitionManager.FindUsableDriveLetter() ?? PartitionManager.SystemDrive);
            try
            {
                // For a local image the need is the file's length, and otherwise the probed
                // length. If the probe yields no value, GetValueOrDefault makes the need 0.
                long need = local != null ? new FileInfo(local).Length : (await _downloader.ProbeLengthAsync(source)).GetValueOrDefault();
                // EnsureSpace runs off the UI thread and may return a different root. Its status
                // messages are posted back to the UI thread into RowStatus.
                workRoot = await Task.Run(() => PartitionManager.EnsureSpace(workRoot, need,
                    msg => Dispatcher.BeginInvoke(new Action(() => vm.RowStatus = msg))));
                vm.RowStatus = null;    // 回到按 Status 显示
            }
            catch (Exception ex)
            {
                // A failed probe or a lack of space ends the run here, before anything is
                // downloaded or written.
                DarkDialog.Info(this, ex.Message, "小白装机", danger: true);
                return;
            }

            string image;
            if (local != null)
            {
                // 本地镜像无需下载
                image = local;
                vm.Progress = 1;
                vm.Status = "已完成";
            }
            else
            {
                // The file name comes from the URL path, without the query, percent-decoded and
                // placed under the work root. For example, ".../win%2011.wim" becomes "win
                // 11.wim".
                image = Path.Combine(workRoot, Uri.UnescapeDataString(Path.GetFileName(uri!.AbsolutePath)));
                // Progress<T> is created on the UI thread, so the callback runs there and can set
                // the VM directly. Time left is the remaining bytes divided by the current speed.
                // While merging, the phase kind "merge" hides the bar.
                var progress = new Progress<DownloadProgress>(p =>
                {
                    vm.Progress = p.Fraction;
                    vm.PhasePct = p.Fraction;
                    vm.SpeedText = DownloadTaskVm.FormatSpeed(p.BytesPerSecond);
                    vm.EtaText = DownloadTaskVm.FormatEta(p.TotalBytes - p.DoneBytes, p.BytesPerSecond);
                    var merging = _downloader.IsMerging;
                    vm.PhaseKind = merging ? "merge" : "dl";
                    if (merging) vm.Status = "合并中";
                });
                // 每次尝试一个 CancellationTokenSource；「刷新下载」取消当前尝试后，盘上已完成的分块续传
                while (true)
                {
                    // Each attempt gets its own source, disposed at the end of its iteration.
                    // Re-registering the cancel handler makes refresh cancel only the current
                    // attempt.
                    using var cts = new CancellationTokenSource();
                    vm.SetCancelHandler(cts.Cancel);
                    vm.RefreshVisible = true;
                    vm.Status = "下载中";
                    try
                    {
                        await _downloader.DownloadAsync(source, image, progress, cts.Token);
                        break;
                    }
                    catch (OperationCanceledException) when (vm.RefreshPending)
                    {
                        vm.RefreshPending = false;
                    }
                    catch (Exception ex)
                    {
                        vm.Status = "下载失败";
                        vm.RefreshVisible = false;
                        DarkDialog.Info(this, ex.Message, "小白装机", danger: true);
                        return;
                    }
                }
                // The downloader tests show WasSkipped is true when a complete file was already at
                // the destination.
                vm.Status = _downloader.WasSkipped ? "已存在" : "已完成";
                vm.RefreshVisible = false;
            }

            // The local-image branch writes nothing to the work root, so the folder is created
            // here. If it already exists, this does nothing.
            Directory.CreateDirectory(workRoot);
            var unattend = Path.Combine(workRoot, "unattend.xml");
            // Any earlier unattend.xml in the work root is overwritten.
            File.WriteAllText(unattend, UnattendBuilder.Build(), Encoding.UTF8);
            DarkDialog.Info(this, "装机准备已完成。\n系统镜像：" + image + "\n应答文件：" + unattend, "小白装机");
        }
    }
}
