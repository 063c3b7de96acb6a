using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Plong.Notification
{
    /// <summary>
    /// Kleine Hinweisfenster unten rechts im Arbeitsbereich des primären Monitors. Sie laufen auf
    /// einem eigenen STA-Thread mit eigenem Dispatcher, damit sie von jedem Thread aus angezeigt
    /// werden können.
    /// </summary>
    static class NotificationManager
    {
        private static readonly object _lock = new object();
        private static readonly List<Window> _openWindows = new List<Window>();
        private static Dispatcher _dispatcher;
        private static bool _stopAllThreads;

        /// <summary>
        /// True beendet den Dispatcher der Hinweise; danach wird nichts mehr angezeigt.
        /// </summary>
        public static bool StopAllThreads
        {
            get => _stopAllThreads;
            set
            {
                lock (_lock)
                {
                    _stopAllThreads = value;
                    if (value && _dispatcher != null)
                    {
                        _dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
                        // Cleared so that, if StopAllThreads is later set back to false, the next
                        // message starts a fresh thread.
                        _dispatcher = null;
                    }
                }
            }
        }

        /// <summary>
        /// Zeigt title über message für seconds Sekunden. titleColor ist der Hintergrund des Titels,
        /// backgroundColor der des Hinweises; default(Color) nimmt jeweils die Standardfarbe.
        /// </summary>
        public static void Addmessage(string title, string message, int seconds,
            Color titleColor = default(Color), Color backgroundColor = default(Color))
        {
            lock (_lock)
            {
                if (_stopAllThreads) return;
                if (_dispatcher == null) StartThread();
                _dispatcher.InvokeAsync(() => Show(title, message, seconds, titleColor, backgroundColor));
            }
        }

        private static void StartThread()
        {
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // Assigned on the new thread; the caller holds _lock and waits on ready below, so
                // Addmessage never calls InvokeAsync on a null dispatcher.
                _dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            });
            // WPF windows require an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            // Background, so the notification thread never keeps the process alive.
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
        }

        private static void Show(string title, string message, int seconds, Color titleColor, Color backgroundColor)
        {
            // An explicitly passed transparent black equals default(Color) and is replaced as
            // well.
            if (titleColor == default(Color)) titleColor = Color.FromRgb(60, 60, 60);
            if (backgroundColor == default(Color)) backgroundColor = Color.FromArgb(220, 30, 30, 30);

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(titleColor),
                Padding = new Thickness(6, 3, 6, 3)
            });
            panel.Children.Add(new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(6)
            });

            var window = new Window
            {
                Content = panel,
                Width = 300,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = new SolidColorBrush(backgroundColor),
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false,
                Left = SystemParameters.WorkArea.Right - 300,
                Top = SystemParameters.WorkArea.Bottom
            };
            window.SizeChanged += (sender, e) => Restack();
            window.Closed += (sender, e) =>
            {
                _openWindows.Remove(window);
                Restack();
            };

            // A negative seconds value makes the Interval setter throw.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                window.Close();
            };

            // Added before Show so the Restack triggered by the first SizeChanged already includes
            // this window. The list is only touched on the dispatcher thread, so it needs no lock.
            _openWindows.Add(window);
            window.Show();
            timer.Start();
        }

        /// <summary>
        /// Stapelt die offenen Hinweise von unten nach oben, der älteste unten.
        /// </summary>
        private static void Restack()
        {
            double bottom = SystemParameters.WorkArea.Bottom;
            foreach (var window in _openWindows)
            {
                // Example: with a work area bottom of 1040 and heights of 80 then 60, the tops are
                // 960 and 900.
                bottom -= window.ActualHeight;
                window.Left = SystemParameters.WorkArea.Right - window.ActualWidth;
                window.Top = bottom;
            }
        }
    }
}
