/*
 * Wraps Win32 monitor data in read-only objects and lists every attached display. GetAllMonitors
 * passes a callback to EnumDisplayMonitors, which queries each handle with GetMonitorInfo and adds
 * the result to a list the lambda captures. Equality and hashing use DeviceId alone.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Plong.AppBar
{
    public sealed class MonitorInfo : IEquatable<MonitorInfo>
    {
        public Rect ViewportBounds { get; }
        public Rect WorkAreaBounds { get; }
        public bool IsPrimary { get; }
        public string DeviceId { get; }

        internal MonitorInfo(NativeMethods.MONITORINFOEX mex)
        {
            ViewportBounds = mex.rcMonitor;
            WorkAreaBounds = mex.rcWork;
            IsPrimary = mex.dwFlags.HasFlag(NativeMethods.MONITORINFOF.PRIMARY);
            DeviceId = mex.szDevice;
        }

        public static IEnumerable<MonitorInfo> GetAllMonitors()
        {
            List<MonitorInfo> monitors = new List<MonitorInfo>();

            NativeMethods.MonitorEnumDelegate m = (IntPtr hMonitor, IntPtr hdcMonitor, ref NativeMethods.RECT lprcMonitor, IntPtr dwData) =>
            {
                NativeMethods.MONITORINFOEX mex = new NativeMethods.MONITORINFOEX();
                // cbSize must hold the marshalled size of MONITORINFOEX before the call, so
                // GetMonitorInfo fills in the extended fields, including szDevice.
                mex.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.MONITORINFOEX));
                bool success = NativeMethods.GetMonitorInfo(hMonitor, ref mex);
                if (!success)
                    throw new System.ComponentModel.Win32Exception();

                monitors.Add(new MonitorInfo(mex));
                // Returning true lets enumeration continue to the next monitor.
                return true;
            };

            NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, m, IntPtr.Zero);
            return monitors;
        }

        public override string ToString() => DeviceId;
        public override bool Equals(object obj) => Equals(obj as MonitorInfo);
        public override int GetHashCode() => DeviceId.GetHashCode();
        /// <summary>
        /// Instances with the same DeviceId are equal even when their bounds differ.
        /// </summary>
        public bool Equals(MonitorInfo other) => DeviceId == other?.DeviceId;

        public static bool operator ==(MonitorInfo a, MonitorInfo b)
        {
            // ReferenceEquals also returns true when both operands are null, so a null a reaches
            // the next check only when b is not null.
            if (ReferenceEquals(a, b))
                return true;
            if (a is null)
                return false;
            return a.Equals(b);
        }

        public static bool operator !=(MonitorInfo a, MonitorInfo b) => !(a == b);
    }
}
