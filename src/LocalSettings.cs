/*
 * Keeps per-user settings in LocalSettings.ini under a PLONG folder in the roaming application
 * data directory, through one shared Ini instance. Each property reads or writes one key of a
 * section, mostly with a default: a blank or unusable stored value is replaced by the default,
 * which is often written back so the file then shows it. Each numeric property has its own rules
 * for clamping and for what it writes back, so changing a default means editing both the stored
 * text and the returned number.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Plong.AppBar;
using Plong.Hosts;

namespace Plong
{

    static class LocalSettings
    {
        private static string _workingDirectory;
        public static string WorkingDirectory
        {
            get
            {
                // When the backing field is blank the path is rebuilt on each read, and the folder
                // is created if it does not exist.
                if (!string.IsNullOrWhiteSpace(_workingDirectory)) return _workingDirectory;

                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PLONG");
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                return path;
            }
        }

        /// <summary>
        /// Initialized when the class is first used; reading WorkingDirectory here makes sure the
        /// folder exists before any value is read or written.
        /// </summary>
        private static Ini _ini = new Ini(Path.Combine(WorkingDirectory, "LocalSettings.ini"));

        public static string MonitorDeviceId
        {
            // No default: a first read writes an empty entry through the Section getter.
            get { return _ini["Position"]["MonitorDeviceId"]; }
            set { _ini["Position"]["MonitorDeviceId"] = value; }
        }

        public static int NotificationStatusChangeSeconds
        {
            get
            {
                var val = _ini["Notification"]["OnStatusChange"];
                // This stores the default, but val stays blank, so Convert.ToInt32 throws and the
                // catch returns 90; blank, "abc" and "99999999999" all end up as 90.
                if (string.IsNullOrWhiteSpace(val)) _ini["Notification"]["OnStatusChange"] = "90";
                try
                {
                    return Convert.ToInt32(val);
                }
                catch (Exception)
                {
                    _ini["Notification"]["OnStatusChange"] = "90";
                    return 90;
                }
            }
            set => _ini["Notification"]["OnStatusChange"] = value.ToString();
        }

        public static int NotificationInfoSeconds
        {
            get
            {
                var val = _ini["Notification"]["OnInfo"];
                // Same pattern as OnStatusChange, with a default of 15 seconds.
                if (string.IsNullOrWhiteSpace(val)) _ini["Notification"]["OnInfo"] = "15";
                try
                {
                    return Convert.ToInt32(val);
                }
                catch (Exception)
                {
                    _ini["Notification"]["OnInfo"] = "15";
                    return 15;
                }
            }
            set => _ini["Notification"]["OnInfo"] = value.ToString();
        }

        public static AppBarDockMode DockMode
        {
            get
            {
                // Matching is exact and case-sensitive: only "Left" gives Left, while blank,
                // "left" or any other text gives Right, and nothing is written back.
                switch (_ini["Position"]["DockMode"])
                {
                    case "Left":
                        return AppBarDockMode.Left;
                    case "Right":
                        return AppBarDockMode.Right;
                }

                return AppBarDockMode.Right;

            }
            set
            {
                switch (value)
                {
                    case AppBarDockMode.Left:
                        _ini["Position"]["DockMode"] = "Left";
                        break;
                    case AppBarDockMode.Right:
                        _ini["Position"]["DockMode"] = "Right";
                        break;
                    default:
                        // Other enum values are stored by name, and the getter reads those back as
                        // Right.
                        _ini["Position"]["DockMode"] = value.ToString();
                        break;
                }
            }
        }

        public static HostsCollection.SortOrderType SortOrder
        {
            get
            {
                try
                {
                    // Enum.TryParse also accepts a numeric string such as "7", even if no member
                    // has that value.
                    HostsCollection.SortOrderType result;
                    // Parsing is case-sensitive; a value that does not parse stores and returns Ip.
                    if (Enum.TryParse<HostsCollection.SortOrderType>(_ini["Ansicht"]["Sort"], out result)) return result;
                    _ini["Ansicht"]["Sort"] = HostsCollection.SortOrderType.Ip.ToString();
                    return HostsCollection.SortOrderType.Ip;
                }
                catch (Exception)
                {
                    // A failure in the ini access returns Ip without writing it.
                    return HostsCollection.SortOrderType.Ip;
                }
            }
            set
            {
                _ini["Ansicht"]["Sort"] = value.ToString();
            }
        }

        public static int PingThreadCount
        {
            get
            {
                try
                {
                    // A blank entry is set to 32 first; the write updates the Ini cache, so the
                    // next read returns "32".
                    if (string.IsNullOrWhiteSpace(_ini["Ping"]["ThreadCount"]))
                    {
                        _ini["Ping"]["ThreadCount"] = "32";
                    }

                    // Non-numeric text, or text outside the Int16 range -32768..32767, throws and
                    // is turned into 16 by the catch; 1..64 is returned as is.
                    var result = Convert.ToInt16(_ini["Ping"]["ThreadCount"]);
                    if (result > 0 &&  result <= 64)
                    {
                        return result;
                    }

                    // Out-of-range numbers are clamped and stored: "0" becomes 1 and "100" becomes
                    // 64.
                    if (result < 1) result = 1;
                    if (result > 64) result = 64;

                    _ini["Ping"]["ThreadCount"] = result.ToString();

                    return result;
                }
                catch (Exception)
                {
                    _ini["Ping"]["ThreadCount"] = 16.ToString();
                    return 16;
                }

            }
            set => _ini["Ping"]["ThreadCount"] = value.ToString();
        }
        public static int PingInterval
        {
            get
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_ini["Ping"]["IntervalSeconds"]))
                    {
                        _ini["Ping"]["IntervalSeconds"] = "3";
                    }

                    // Only 1..64 is returned at once; other values are clamped to 1..600 and
                    // stored, so "120" still comes back as 120, "0" as 1 and "900" as 600.
                    var result = Convert.ToInt16(_ini["Ping"]["IntervalSeconds"]);
                    if (result > 0 && result <= 64)
                    {
                        return result;
                    }

                    if (result < 1) result = 1;
                    if (result > 600) result = 600;

                    _ini["Ping"]["IntervalSeconds"] = result.ToString();

                    return result;
                }
                catch (Exception)
                {
                    // Non-numeric or out-of-range text resets the entry to 3 seconds.
                    _ini["Ping"]["IntervalSeconds"] = 3.ToString();
                    return 3;
                }

            }
            set => _ini["Ping"]["IntervalSeconds"] = value.ToString();
        }
        public static int PingTimeout
        {
            get
            {
                try
                {
                    // A blank entry is set to 600; the value serves as the Ping.Send timeout in
                    // milliseconds, and 0 or any positive Int16 passes through unchanged.
                    if (string.IsNullOrWhiteSpace(_ini["Ping"]["Timeout"]))
                    {
                        _ini["Ping"]["Timeout"] = "600";
                    }

                    var result = Convert.ToInt16(_ini["Ping"]["Timeout"]);
                    // A negative value is replaced by 600 and stored.
                    if (result < 0)
                    {
                        _ini["Ping"]["Timeout"] = "600";
                        return 600;
                    }
                    return result;
                }
                catch (Exception)
                {
                    // Unparsable or out-of-range text returns 1000 and leaves the entry unchanged.
                    return 1000;
                }

            }
            set => _ini["Ping"]["Timeout"] = value.ToString();
        }

        public static int PingRetrys
        {
            get
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_ini["Ping"]["Retrys"]))
                    {
                        _ini["Ping"]["Retrys"] = "4";
                    }

                    var result = Convert.ToInt16(_ini["Ping"]["Retrys"]);
                    // Values above 16 are capped for this read only, and the stored text is not
                    // changed; 0 passes through.
                    if (result > 16) result = 16;

                    if (result < 0)
                    {
                        _ini["Ping"]["Retrys"] = "4";
                        // A negative value stores and returns the default 4.
                        return 4;
                    }
                    return result;
                }
                catch (Exception)
                {
                    // Unparsable text returns 4 without rewriting the entry.
                    return 4;
                }

            }
            set => _ini["Ping"]["Retrys"] = value.ToString();
        }


        /// <summary>
        /// Full path of the settings file, as passed to the Ini constructor.
        /// </summary>
        public static string IniPath => _ini.Path;


    }
}
