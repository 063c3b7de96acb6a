using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows.Media;

namespace Plong.Hosts
{
    /// <summary>
    /// All values are fixed at construction, so each ping needs a new instance; CheckTime records
    /// when it was made.
    /// </summary>
    public class HostsResult : INotifyPropertyChanged
    {
        /// <summary>
        /// latency indicator background from 0 to 100 ms
        /// </summary>
        private static Brush _bgLat0 = new SolidColorBrush(Color.FromRgb(33, 33, 33));
        /// <summary>
        /// latency indicator background from 100 to 1000 ms
        /// </summary>
        private static Brush _bgLat100 = new SolidColorBrush(Color.FromRgb(22, 22, 22));
        /// <summary>
        /// latency indicator background from 1000 ms
        /// </summary>
        private static Brush _bgLat1000 = new SolidColorBrush(Color.FromRgb(11, 11, 11));
        /// <summary>
        /// latency indicator background is DARK RED if host doesn't respond
        /// </summary>
        private static Brush _bgBad = Brushes.DarkRed;
        private static Brush _fgLat0 = Brushes.DeepSkyBlue;
        private static Brush _fgLat1000 = Brushes.DarkOrange;
        private static Color _fgLat1000Col = Colors.DarkOrange;
        private static Brush _fgLat100 = Brushes.CadetBlue;
        private static Brush _fgBad = Brushes.Red;
        /// <summary>
        /// latency indicator foreground is RED if host doesn't respond
        /// </summary>
        private static Color _fgBadCol = Colors.Red;
        /// <summary>
        /// Datetime when the result was created
        /// </summary>
        public DateTime CheckTime { get; } = DateTime.Now;

        /// <summary>
        /// Constructor
        /// </summary>
        public HostsResult(IPStatus ipStatus, long roundtripTime)
        {
            RoundtripTime = roundtripTime;
            IpStatus = ipStatus;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Latest IpStatus
        /// </summary>
        public IPStatus IpStatus { get; }
        /// <summary>
        /// Latest ping result unit is milliseconds
        /// </summary>
        public long RoundtripTime { get; }
        /// <summary>
        /// Latency Indicator background color
        /// </summary>
        public Brush StatusBgBrush
        {
            get
            {
                // Unknown gets neutral black; every status other than Success counts as no
                // response.
                if (IpStatus == IPStatus.Unknown)
                    return Brushes.Black;
                else if (IpStatus == IPStatus.Success)
                {
                    // Bands are under 100 ms, 100 to 999 ms, and 1000 ms or more.
                    if (RoundtripTime < 100)
                        return _bgLat0;
                    else if (RoundtripTime < 1000)
                        return _bgLat100;
                    else return _bgLat1000;
                }
                else return _bgBad;
            }
        }

        /// <summary>
        /// Latency Indicator foreground color
        /// </summary>
        public Color StatusFgColor
        {
            get
            {
                // Unknown stays dim gray; any other non-Success status shows red.
                if (IpStatus == IPStatus.Unknown)
                    return Colors.DimGray;
                else if (IpStatus == IPStatus.Success)
                {
                    // The threshold splits the scale: 0 to 50 ms goes blue to green, 50 to 100 ms
                    // green to yellow, then yellow to orange.
                    double thresholdms = 50.0;
                    double t;
                    if (RoundtripTime < thresholdms)
                    {
                        // Dividing by a double avoids integer truncation; 25 ms gives t = 0.5
                        // between blue and green.
                        t = RoundtripTime / thresholdms;
                        return ColorHelper.Interpolate(Colors.DeepSkyBlue, Colors.MediumSeaGreen, t);
                    }
                    else if (RoundtripTime < thresholdms * 2)
                    {
                        // 75 ms gives t = 0.5 between green and yellow.
                        t = (RoundtripTime - thresholdms) / thresholdms;
                        return ColorHelper.Interpolate(Colors.MediumSeaGreen, Colors.Yellow, t);
                    }
                    else
                    {
                        // This span is 100 ms wide: 150 ms gives 0.5, 200 ms gives 1.0, and t
                        // exceeds 1 beyond that.
                        t = (RoundtripTime - 2.0 * thresholdms) / (2.0 * thresholdms);
                        return ColorHelper.Interpolate(Colors.Yellow, Colors.DarkOrange, t);
                    }
                }
                else return _fgBadCol;
            }
        }

        /// <summary>
        /// Latency Indicator foreground brush
        /// </summary>
        public Brush StatusFgBrush => new SolidColorBrush(StatusFgColor);
    }
}
