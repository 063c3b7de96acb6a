/*
 * Keeps the state of one monitored host: the address as typed, its parsed IP, port, comment, a
 * reverse-DNS name and a capped history of ping results. Each new result is assigned through
 * LastResult, which trims the history, appends the result, draws it on the bar graph and compares
 * it with the previous result. When the status changes, it raises change events, records when it
 * changed, and may play a sound and post a notification. Display properties such as VisibleName,
 * VisibleStatus and VisibleToolTip are built on demand from this shared state. Reading DnsHostName
 * while no name is known starts a background lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JetBrains.Annotations;
using Plong.Graph;
using Plong.Notification;
using Plong.Sound;

namespace Plong.Hosts
{
  public class HostItem : INotifyPropertyChanged
  {
    private string _comment;
    private string _dnsHostName;
    private string _inputAddress;
    private Visibility _boxVisibility = Visibility.Visible;
    private IPAddress _ip;
    private string _IpStatusString = "";
    private Brush _isCheckingBrush = Brushes.LightGray;
    private int _port = 0;
    private object HostResultsLock = new object();
    /// <summary>
    /// The graph is sized with Lastresultscount, the same 120 that caps the result history.
    /// </summary>
    private BitmapBarGraph _bitmapBarGraph = new BitmapBarGraph(Lastresultscount, 20);
    private readonly ObservableCollection<HostsResult> _lastResultCollection = new ObservableCollection<HostsResult>();
    /// <summary>
    /// LastChangeResult holds the result at the latest status change and preLastChangeResult the
    /// one before it. Their CheckTime difference gives how long the previous state lasted.
    /// </summary>
    private HostsResult preLastChangeResult = new HostsResult(IPStatus.Unknown, 0);
    private HostsResult LastChangeResult = new HostsResult(IPStatus.Unknown, 0);
    private System.DateTime _LastStatusChange = System.DateTime.Now;
    private Dispatcher ParentDispatcher;
    /// <summary>
    /// MinValue here and in CheckStartTime means not enqueued and not checking, because the time
    /// checks in Enqueued and IsChecking then always fail.
    /// </summary>
    private DateTime EnqueueTime = System.DateTime.MinValue;
    private DateTime CheckStartTime = System.DateTime.MinValue;
    private string _lastChangeText = "Test Start: ";

    public HostItem(string inputAddress, int port = 0, string comment = "")
    {
      _lastResultCollection = new ObservableCollection<HostsResult>();
      // Lets WPF bindings read the collection while pinger threads change it, provided every
      // change holds HostResultsLock.
      BindingOperations.EnableCollectionSynchronization(LastResultCollection, HostResultsLock);
      // Goes through the setter, so the history starts with one Unknown entry and the bar graph
      // gets its first bar.
      LastResult = new HostsResult(IPStatus.Unknown, 0);

      _inputAddress = inputAddress;
      _port = port;
      _comment = comment;
      // For a host name, TryParse fails and leaves _ip null, so VisibleAddress falls back to
      // InputAddress.
      IPAddress.TryParse(inputAddress, out _ip);
    }

    public Visibility BoxVisibility
    {
      get {
        if (LastStatusChange <= DateTime.MinValue) return Visibility.Collapsed;
        else return _boxVisibility;
      }
      set {
        _boxVisibility = value;
        OnPropertyChanged("BoxVisibility");
      }
    }

    public string Comment
    {
      get => _comment;
      set => _comment = value;
    }

    /// <summary>
    /// For example, "server" with port 22 gives "server:22", and with port 0 it gives "server:0".
    /// </summary>
    public string Id => _inputAddress + ":" + Port;

    public string InputAddress
    {
      get => _inputAddress;
      set {
        _inputAddress = value;
        OnPropertyChanged("InputAddress");
      }
    }

    public IPAddress Ip
    {
      get {
        return _ip;
      }
      set {
        if (value == null) return;
        // IPAddress does not overload ==, so this compares references. A new instance holding the
        // same address still raises the change events.
        if (value == _ip) return;

        _ip = value;
        OnPropertyChanged("Ip");
        OnPropertyChanged("VisibleAddress");
        OnPropertyChanged("VisibleName");
        OnPropertyChanged("IpUint");
      }
    }

    public uint IpUint => IpToUint(_ip);

    public int Port
    {
      get => _port;
      set {
        _port = value;
        OnPropertyChanged("Port");
        OnPropertyChanged("PortString");
      }
    }

    public string PortString
    {
      get {
        if (Port == 0) return "";
        else return Port.ToString();
      }
      set {
        // Service names are matched case-insensitively, so "SSH" gives 22. An empty string clears
        // the port.
        switch (value.ToLower())
        {
          case "ssh":
            Port = 22;
            break;
          case "http":
            Port = 80;
            break;
          case "https":
            Port = 443;
            break;
          case "":
            Port = 0;
            break;
          default:

            try {
              // Numbers outside 0 to 65535, such as 70000, throw and leave the port at 0.
              Port = System.Convert.ToUInt16(value);
            }
            catch (Exception) {
              Port = 0;
            }

            break;
        }
      }
    }

    public Visibility SuccessVisibility
    {
      get {
        // Collapsed on success, so the bound element shows only while the host is failing or
        // unknown.
        if (Status == IPStatus.Success) return Visibility.Collapsed;
        else return Visibility.Visible;
      }
    }

    public string VisibleAddress
    {
      get {
        if (Ip == null)
          return InputAddress + VisiblePort;
        else
          return Ip + VisiblePort;
      }
    }

    public string VisibleLatency
    {
      get {
        try {
          // An exception while reading the status falls through to the empty string.
          if (Status == IPStatus.Unknown)
            return "--";

          if (Status == IPStatus.Success)
            return string.Format("{0}", RoundtripTime);
        }
        catch (Exception) {
        }

        return "";
      }
    }

    public string VisibleName
    {
      get {
        // Reading DnsHostName here may start a name lookup.
        if (!string.IsNullOrWhiteSpace(Comment))
          return Comment;
        else if (InputAddress.Trim() != VisibleAddress)
          return InputAddress;
        else if (!string.IsNullOrWhiteSpace(DnsHostName))
          return DnsHostName;
        else
          return InputAddress.Trim();
      }
    }

    private string VisiblePort => Port == 0 ? "" : string.Format(":{0}", Port);

    public string VisibleStatus
    {
      get {
        try {
          if (Status == IPStatus.Unknown)
            return string.IsNullOrEmpty(_IpStatusString) ? "Unbekannt" : _IpStatusString;

          if (Status == IPStatus.BadOption)
            return _IpStatusString;

          if (Status == IPStatus.NoResources)
            return _IpStatusString;

          if (Status == IPStatus.Success)
            return string.Format("{0} ms ", RoundtripTime);
          // For other failure states, the enum name is cached in _IpStatusString and returned
          // below.
          _IpStatusString = Status.ToString();
        }
        catch (Exception)
        {
        }

        return _IpStatusString;
      }
      set {
        _IpStatusString = value;
        OnPropertyChanged("VisibleStatus");
        OnPropertyChanged("VisibleLatency");
        OnPropertyChanged("VisibleToolTip");
      }
    }

    public string VisibleToolTip
    {
      get {
        var labels = new List<string>();
        labels.Add(InputAddress);
        if (!string.IsNullOrWhiteSpace(DnsHostName) && !labels.Contains(DnsHostName)) labels.Add(DnsHostName);

        if (Port != 0)
          labels.Add("Port: " + Port.ToString());
        if (!string.IsNullOrWhiteSpace(Comment) && !labels.Contains(Comment)) labels.Add(Comment);
        if (Ip != null && !string.IsNullOrWhiteSpace(Ip.ToString()) && !labels.Contains(Ip.ToString()))
          labels.Add(Ip.ToString());

        // The labels come first, one per line, then a blank line, the local time of the last check
        // and the status text.
        return string.Format("{0}\r\n\r\n{1}\r\n{2}", string.Join("\r\n", labels), LastCheck.ToLocalTime(),
         VisibleStatus);
      }
    }

    public static uint IpToUint(IPAddress ip)
    {
      // A null address maps to uint.MaxValue.
      if (ip == null) return uint.MaxValue;

      var addressBytes = ip.GetAddressBytes();

      Array.Reverse(addressBytes);
      return BitConverter.ToUInt32(addressBytes, 0);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public BitmapImage MyBitmapImage => _bitmapBarGraph.MyBitmapImage;

    public IPStatus Status => LastResult.IpStatus;

    public long RoundtripTime => LastResult.RoundtripTime;

    public ObservableCollection<HostsResult> LastResultCollection => _lastResultCollection;

    public HostsResult LastResult
    {
      get {
        // Adds an Unknown placeholder when empty, so reading the last result never fails on an
        // empty history. Reads and changes of the history hold HostResultsLock, because pinger
        // threads add results while the window reads them.
        lock (HostResultsLock)
        {
          if (LastResultCollection.Count == 0)
            LastResultCollection.Add(new HostsResult(IPStatus.Unknown, 0));

          return LastResultCollection[LastResultCollection.Count - 1];
        }
      }
      set {
        lock (HostResultsLock)
        {
          // The history is trimmed to 120 before the new entry is added, so it holds at most 121
          // entries afterwards.
          while (LastResultCollection.Count > Lastresultscount)
          {
            LastResultCollection[0] = null;
            LastResultCollection.RemoveAt(0);
          }
        }

        try {
          if (ParentDispatcher == null)
          {
            lock (HostResultsLock) LastResultCollection.Add(value);
            try {
              _bitmapBarGraph.Plot(value.StatusFgColor);
              OnPropertyChanged("MyBitmapImage");
            }
            catch (Exception)
            {

            }
          }
          else
          {
            // Invoke is synchronous, so the new result is already in the collection when the
            // comparison below reads it.
            ParentDispatcher.Invoke(() =>
           {
             lock (HostResultsLock) LastResultCollection.Add(value);
             try {
               _bitmapBarGraph.Plot(value.StatusFgColor);
               OnPropertyChanged("MyBitmapImage");
             }
             catch (Exception)
             {
             }
           });
          }
        }
        catch (Exception) {
          // If dispatching fails, the status comparison and all change events for this result are
          // skipped.
          return;
        }

        if (LastResultCollection.Count > 1)
        {
          HostsResult newest = LastResultCollection[LastResultCollection.Count - 1];
          HostsResult previous = LastResultCollection[LastResultCollection.Count - 2];

          if (newest.IpStatus != previous.IpStatus)
          {
            // LastChangeText is set only when one side of the change is Success, and its setter
            // also stamps LastStatusChange. A move such as TimedOut to DestinationHostUnreachable
            // updates neither the text nor the time.
            if (newest.IpStatus == IPStatus.Success)
              LastChangeText = "Online seit";
            else if (previous.IpStatus == IPStatus.Success) LastChangeText = "OFF seit";

            preLastChangeResult = LastChangeResult;
            LastChangeResult = newest;
            // diff is the time from the previous status change to this one, which is how long the
            // old state lasted.
            TimeSpan diff = newest.CheckTime - preLastChangeResult.CheckTime;

            OnPropertyChanged("Status");
            OnPropertyChanged("SuccessVisibility");

            // Sound and notifications need more than three results in the history. Since the
            // history starts with an Unknown entry, changes among the first results stay silent.
            if (LastResultCollection.Count > 3)
            {
              if (newest.IpStatus == IPStatus.Success)
              {
                SoundPlay.Play(SoundPlay.Snd.Good);
                NotificationManager.Addmessage(VisibleName + " ON ",
                 string.Format("{0}\r\n{1:HH:mm:ss} : {2}\r\nVorh. Zustand: {3}", VisibleAddress,
                   LastStatusChange, VisibleStatus, diff), LocalSettings.NotificationStatusChangeSeconds,
                 Color.FromArgb(255, 0, 0x78, 0xA0),
                 Color.FromArgb(220, 0, 0x50, 0x78));
              }

              if (previous.IpStatus == IPStatus.Success)
              {
                SoundPlay.Play(SoundPlay.Snd.Bad);
                NotificationManager.Addmessage(VisibleName + " OFF",
                 string.Format("{0}\r\n{1:HH:mm:ss} : {2}\r\nVorh. Zustand: {3}", VisibleAddress,
                   LastStatusChange, VisibleStatus, diff), LocalSettings.NotificationStatusChangeSeconds,
                 Color.FromArgb(255, 190, 0, 0),
                 Color.FromArgb(220, 100, 0, 0));
              }
            }
          }

          if (newest.RoundtripTime != previous.RoundtripTime)
          {
            OnPropertyChanged("RoundtripTime");
            OnPropertyChanged("VisibleLatency");
          }

          // Brushes are compared by reference, so only a different brush instance raises these
          // events.
          if (newest.StatusBgBrush != previous.StatusBgBrush) OnPropertyChanged("StatusBgBrush");
          if (newest.StatusFgBrush != previous.StatusFgBrush) OnPropertyChanged("StatusFgBrush");

          OnPropertyChanged("VisibleToolTip");
          OnPropertyChanged("VisibleStatus");
        }
      }
    }

    public string LastChangeText
    {
      get {
        return _lastChangeText;
      }
      set {
        _lastChangeText = value;
        // Writing the text marks the change time, even when the text is unchanged.
        LastStatusChange = DateTime.Now;
        OnPropertyChanged("LastChangeText");
      }
    }

    public Brush StatusFgBrush
    {
      get {
        // Away from Success the foreground is always WhiteSmoke, whatever brush the result holds.
        if (Status == IPStatus.Success) return LastResult.StatusFgBrush;
        else return Brushes.WhiteSmoke;
      }
    }

    public Brush StatusBgBrush
    {
      get {
        try {
          return LastResult.StatusBgBrush;
        }
        catch (Exception)
        {
          return Brushes.Transparent;
        }
      }
    }

    public DateTime LastCheck => LastResult.CheckTime;

    public DateTime LastStatusChange
    {
      get => _LastStatusChange;
      set {
        _LastStatusChange = value;
        OnPropertyChanged("LastStatusChange");
      }
    }

    public bool Enqueued
    {
      // Stays true for one minute after being set true, so a stale entry counts as not enqueued
      // again.
      get => EnqueueTime.AddMinutes(1) > DateTime.Now;
      set {
        if (value) EnqueueTime = DateTime.Now;
        else EnqueueTime = DateTime.MinValue;
      }
    }

    public bool IsChecking
    {
      // Stays true for two seconds after being set true.
      get => CheckStartTime.AddSeconds(2) > DateTime.Now;
      set {
        if (value)
        {
          CheckStartTime = DateTime.Now;
          IsCheckingBrush = Brushes.White;
          OnPropertyChanged("IsCheckingBrush");
        }
        else
        {
          CheckStartTime = DateTime.MinValue;

          // The brush dims 150 ms later on a pool thread, and its change event is raised from that
          // thread.
          ThreadPool.QueueUserWorkItem(state =>
         {
           Thread.Sleep(150);
           IsCheckingBrush = Brushes.DarkGray;
           OnPropertyChanged("IsCheckingBrush");
         });
        }

        OnPropertyChanged("IsChecking");
      }
    }

    public Brush IsCheckingBrush
    {
      get => _isCheckingBrush;
      private set => _isCheckingBrush = value;
    }

    public string DnsHostName
    {
      get {
        // "-" marks a finished lookup that found no name. Names over 16 characters are cut to 14
        // plus "...".
        if (!string.IsNullOrWhiteSpace(_dnsHostName))
        {
          if (_dnsHostName == "-") return "";
          if (_dnsHostName.Length > 16) return _dnsHostName.Substring(0, 14) + "...";
          return _dnsHostName;
        }

        // While no name is stored, every read queues another lookup and returns the still-empty
        // value.
        GetDNSAsync();
        return _dnsHostName;
      }

      set {
        if (string.IsNullOrWhiteSpace(value)) return;
        // The "-" marker never replaces a name that is already stored.
        if (value == "-" && !string.IsNullOrWhiteSpace(_dnsHostName)) return;

        _dnsHostName = value;
        OnPropertyChanged("DnsHostName");
        OnPropertyChanged("VisibleName");
      }
    }

    private void GetDNSAsync()
    {
      ThreadPool.QueueUserWorkItem(state =>
     {
       Thread.Sleep(50);
       try {
         // GetHostEntry runs on a pool thread after a 50 ms pause. The name is upper-cased and two
         // fixed domain suffixes are stripped.
         var result = Dns.GetHostEntry(InputAddress);
         DnsHostName = result.HostName.ToUpper().Replace(".CORP.EXAMPLE", "")
         .Replace(".FRITZ.BOX", "");

         // The setter ignores blank values, so an empty result is written as "-" directly, and the
         // event is raised here.
         if (string.IsNullOrWhiteSpace(_dnsHostName))
         {
           _dnsHostName = "-";
           OnPropertyChanged("DnsHostName");
         }
       }
       catch (Exception) {
         // On failure, "-" is stored without a change event, so later reads return "" instead of
         // starting another lookup.
         _dnsHostName = "-";
       }
     });
    }


    /// <summary>
    /// Caps the history length and sets the bar graph width.
    /// </summary>
    private const int Lastresultscount = 120;
  }
}
