/*
 * Registers, once per process, a class-level Loaded handler for every ProgressBar. A bar that
 * loads at 0 and is not already indeterminate starts sweeping, and its first value change turns
 * the sweep off. The static flag keeps repeated Install calls from registering twice.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ReinstallTool
{
    /// <summary>
    /// 进度条扫动：程序内每个进度条在还没有进度（Value 仍为 0）时来回扫动（IsIndeterminate），
    /// 第一次有进度即停，界面不会在等待时看起来像卡住。
    /// </summary>
    public static class ProgressSweep
    {
        private static bool _installed;

        /// <summary>全进程只挂一次：ProgressBar 的 Loaded 类级处理。</summary>
        public static void Install(Action<string> log)
        {
            if (_installed) return;
            _installed = true;
            EventManager.RegisterClassHandler(typeof(ProgressBar), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
            log?.Invoke("ProgressSweep installed");
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var bar = (ProgressBar)sender;
            if (bar.Value != 0 || bar.IsIndeterminate) return;
            bar.IsIndeterminate = true;
            RoutedPropertyChangedEventHandler<double>? stop = null;
            // The handler removes itself, so later value changes, including a return to 0, never
            // restart the sweep.
            stop = (_, __) => { bar.IsIndeterminate = false; bar.ValueChanged -= stop; };
            bar.ValueChanged += stop;
        }
    }
}
