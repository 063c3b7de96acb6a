using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Plong.AppBar
{
    /// <summary>
    /// Fenster, das sich als Shell-AppBar an einen Rand eines Monitors andockt. Die Shell hält den
    /// Bereich frei, so dass der Arbeitsbereich der anderen Fenster kleiner wird.
    /// </summary>
    public class AppBarWindow : Window
    {
        private AppBarDockMode _dockMode = AppBarDockMode.Right;
        private MonitorInfo _monitor;
        private int _dockedWidthOrHeight = 300;
        private HwndSource _source;
        private int _callbackMessage;
        private bool _isDocking;

        public AppBarWindow()
        {
            WindowStyle = WindowStyle.None;
            Topmost = true;
            ShowInTaskbar = false;
        }

        /// <summary>
        /// Der Bildschirmrand, an dem angedockt wird.
        /// </summary>
        public AppBarDockMode DockMode
        {
            get => _dockMode;
            set
            {
                if (_dockMode == value) return;
                _dockMode = value;
                Dock();
            }
        }

        /// <summary>
        /// Der Monitor zum Andocken; null ist der primäre Monitor.
        /// </summary>
        public MonitorInfo Monitor
        {
            get => _monitor;
            set
            {
                if (_monitor == value) return;
                _monitor = value;
                Dock();
            }
        }

        /// <summary>
        /// Breite (links, rechts) oder Höhe (oben, unten) der Leiste in WPF-Einheiten.
        /// </summary>
        public int DockedWidthOrHeight
        {
            get => _dockedWidthOrHeight;
            set
            {
                if (_dockedWidthOrHeight == value) return;
                _dockedWidthOrHeight = value;
                Dock();
            }
        }

        /// <summary>
        /// Erst mit dem Fenster-Handle wird die AppBar bei der Shell angemeldet und angedockt; die
        /// vorher gesetzten Werte gelten dann.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            _source = (HwndSource)PresentationSource.FromVisual(this);
            _callbackMessage = NativeMethods.RegisterWindowMessage("PlongAppBarMessage");
            _source.AddHook(WndProc);

            var data = NewAppBarData();
            data.uCallbackMessage = _callbackMessage;
            NativeMethods.SHAppBarMessage(NativeMethods.ABM_NEW, ref data);
            Dock();
        }

        protected override void OnClosed(EventArgs e)
        {
            if (_source != null)
            {
                var data = NewAppBarData();
                NativeMethods.SHAppBarMessage(NativeMethods.ABM_REMOVE, ref data);
                _source.RemoveHook(WndProc);
                _source = null;
            }
            base.OnClosed(e);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Eine andere AppBar oder die Taskleiste hat sich verändert: neu andocken.
            if (msg == _callbackMessage && wParam.ToInt32() == NativeMethods.ABN_POSCHANGED)
            {
                Dock();
                handled = true;
            }
            return IntPtr.Zero;
        }

        private NativeMethods.APPBARDATA NewAppBarData()
        {
            var data = new NativeMethods.APPBARDATA();
            data.cbSize = Marshal.SizeOf(typeof(NativeMethods.APPBARDATA));
            data.hWnd = _source.Handle;
            return data;
        }

        /// <summary>
        /// Fragt die Shell nach dem Platz am gewählten Rand (in Pixeln), reserviert ihn und legt
        /// das Fenster auf das zurückgegebene Rechteck. Größenänderungen des Fensters, die dabei
        /// entstehen, docken nicht erneut an.
        /// </summary>
        private void Dock()
        {
            if (_source == null || _isDocking) return;
            _isDocking = true;
            try
            {
                var monitor = Monitor ?? MonitorInfo.GetAllMonitors().First(m => m.IsPrimary);
                var bounds = monitor.ViewportBounds;
                var toDevice = _source.CompositionTarget.TransformToDevice;

                var data = NewAppBarData();
                data.uEdge = (int)DockMode;
                data.rc.left = (int)bounds.Left;
                data.rc.top = (int)bounds.Top;
                data.rc.right = (int)bounds.Right;
                data.rc.bottom = (int)bounds.Bottom;
                SetThickness(ref data.rc, toDevice);
                NativeMethods.SHAppBarMessage(NativeMethods.ABM_QUERYPOS, ref data);
                // Die Shell kann den angedockten Rand verschoben haben; die Dicke gilt von dort.
                SetThickness(ref data.rc, toDevice);
                NativeMethods.SHAppBarMessage(NativeMethods.ABM_SETPOS, ref data);

                var fromDevice = _source.CompositionTarget.TransformFromDevice;
                var topLeft = fromDevice.Transform(new Point(data.rc.left, data.rc.top));
                var bottomRight = fromDevice.Transform(new Point(data.rc.right, data.rc.bottom));
                Left = topLeft.X;
                Top = topLeft.Y;
                Width = bottomRight.X - topLeft.X;
                Height = bottomRight.Y - topLeft.Y;
            }
            finally
            {
                _isDocking = false;
            }
        }

        private void SetThickness(ref NativeMethods.RECT rc, Matrix toDevice)
        {
            int width = (int)Math.Round(DockedWidthOrHeight * toDevice.M11);
            int height = (int)Math.Round(DockedWidthOrHeight * toDevice.M22);
            switch (DockMode)
            {
                case AppBarDockMode.Left:
                    rc.right = rc.left + width;
                    break;
                case AppBarDockMode.Top:
                    rc.bottom = rc.top + height;
                    break;
                case AppBarDockMode.Right:
                    rc.left = rc.right - width;
                    break;
                case AppBarDockMode.Bottom:
                    rc.top = rc.bottom - height;
                    break;
            }
        }
    }
}
