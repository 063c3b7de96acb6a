using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Plong.Hosts
{
    /// <summary>
    /// Hält die Hosts, versorgt die PingMachine in Runden und liefert dem Fenster die sichtbaren
    /// Hosts. Die Liste und HostsView werden nur auf dem Dispatcher des Fensters geändert.
    /// </summary>
    public class HostsCollection
    {
        public enum SortOrderType
        {
            Ip,
            Description
        }

        public delegate void StatusReportDelegate(object sender, int all, int queue);

        /// <summary>
        /// Nach jeder Prüfrunde: Anzahl der Hosts und PingMachine.QueueCount.
        /// </summary>
        public event StatusReportDelegate StatusReport;

        private readonly Dispatcher _dispatcher;
        private List<HostItem> _hosts = new List<HostItem>();
        private SortOrderType _sortOrder = SortOrderType.Ip;
        private int _maxVisible = int.MaxValue;
        private bool _scanAddOnlyOnline = true;

        public HostsCollection(ref Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            ConfFileManager.FileChanged += ConfFileManager_FileChanged;
            PingMachine.ScanResultOnEvent += PingMachine_ScanResultOnEvent;

            var roundThread = new Thread(CheckRounds);
            roundThread.IsBackground = true;
            roundThread.Start();
        }

        /// <summary>
        /// Die sichtbaren Hosts in SortOrder, höchstens MaxVisible; immer dieselbe Collection.
        /// </summary>
        public ObservableCollection<HostItem> HostsView { get; } = new ObservableCollection<HostItem>();

        public int MaxVisible
        {
            get => _maxVisible;
            set
            {
                _maxVisible = value;
                RefreshView();
            }
        }

        /// <summary>
        /// Speichert die Einstellung nicht; das macht SortOrderRotate.
        /// </summary>
        public SortOrderType SortOrder
        {
            get => _sortOrder;
            set
            {
                _sortOrder = value;
                RefreshView();
            }
        }

        public bool ChecksEnabled
        {
            get => PingMachine.ChecksEnabled;
            set => PingMachine.ChecksEnabled = value;
        }

        public string LastConfName { get; set; }

        public string CurrentWorkingDirectory => ConfFileManager.WorkingDirectory;

        public string CurrentHostsConfFile => ConfFileManager.HostsFile;

        public Dictionary<string, string> HostsConfFiles => ConfFileManager.GetConfs();

        /// <summary>
        /// Liest hosts.conf und startet einmal den FileWatcher, damit Änderungen neu geladen werden.
        /// </summary>
        public void ReadHostsConf()
        {
            SetHosts(ConfFileManager.ReadHosts());
            if (!ConfFileManager.IsFileWatcherRunning) ConfFileManager.IsFileWatcherRunning = true;
        }

        /// <summary>
        /// Nächste Sortierung (am Ende wieder die erste), wird in den Einstellungen gespeichert.
        /// </summary>
        public SortOrderType SortOrderRotate()
        {
            var values = (SortOrderType[])Enum.GetValues(typeof(SortOrderType));
            SortOrder = values[((int)SortOrder + 1) % values.Length];
            LocalSettings.SortOrder = SortOrder;
            return SortOrder;
        }

        /// <summary>
        /// Ein Host mit derselben Id wird nicht doppelt aufgenommen; ein neuer wird sofort geprüft.
        /// </summary>
        public void Add(HostItem host)
        {
            if (_hosts.Any(h => h.Id == host.Id)) return;
            _hosts.Add(host);
            RefreshView();
            PingMachine.EnqueuePing(new[] { host }, true, 2);
        }

        public void Remove(HostItem host)
        {
            _hosts.Remove(host);
            RefreshView();
        }

        public async Task ClearAllAsync()
        {
            await Task.Run(() => PingMachine.QueueClear());
            await _dispatcher.InvokeAsync(() => SetHosts(new List<HostItem>()));
        }

        /// <summary>
        /// Entfernt alle Hosts, die zuletzt nicht geantwortet haben.
        /// </summary>
        public async Task CleanUpAsync(bool writeHosts)
        {
            await _dispatcher.InvokeAsync(() =>
            {
                SetHosts(_hosts.Where(h => h.Status == IPStatus.Success).ToList());
                if (writeHosts) WriteHosts();
            });
        }

        /// <summary>
        /// Prüft ipA.from bis ipA.to in der Scan-Queue (0); ScanResultOnEvent nimmt die Hosts auf.
        /// </summary>
        public void ScanIpRange(string ipA, int from, int to, bool onlyOnline, int port)
        {
            _scanAddOnlyOnline = onlyOnline;
            var scan = new List<HostItem>();
            for (int i = from; i <= to; i++)
                scan.Add(new HostItem(ipA + "." + i, port, ""));
            PingMachine.EnqueuePing(scan.ToArray(), true, 0);
        }

        /// <summary>
        /// Kehrt erst zurück, wenn die Datei geschrieben ist. WriteHostsAsync läuft im ThreadPool,
        /// ein Wait() auf dem UI-Thread würde sonst an dessen await hängen bleiben.
        /// </summary>
        public void WriteHosts(string otherFile = null)
        {
            if (!string.IsNullOrWhiteSpace(otherFile)) LastConfName = otherFile;
            var hosts = _hosts.ToArray();
            Task.Run(() => ConfFileManager.WriteHostsAsync(hosts, otherFile)).Wait();
        }

        /// <summary>
        /// Die Liste wird danach über FileChanged neu geladen.
        /// </summary>
        public void LoadHostsConf(string path, bool append)
        {
            ConfFileManager.LoadHostsFile(path, append);
            LastConfName = Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Alle PingInterval Sekunden werden alle Hosts eingereiht, die sichtbaren mit Prio 2.
        /// </summary>
        private void CheckRounds()
        {
            while (ChecksEnabled)
            {
                HostItem[] all = null;
                HostItem[] shown = null;
                _dispatcher.Invoke(() =>
                {
                    RefreshView();
                    all = _hosts.ToArray();
                    shown = HostsView.ToArray();
                });
                if (all == null) return;

                PingMachine.EnqueuePing(shown, false, 2);
                PingMachine.EnqueuePing(all.Except(shown).ToArray(), true, 1);
                StatusReport?.Invoke(this, all.Length, PingMachine.QueueCount);

                Thread.Sleep(LocalSettings.PingInterval * 1000);
            }
        }

        /// <summary>
        /// Die gelesenen Hosts ersetzen die Liste; schon gehaltene HostItems (gleiche Id) bleiben
        /// mit ihren Ergebnissen und übernehmen den Kommentar aus der Datei.
        /// </summary>
        private void ConfFileManager_FileChanged(List<HostItem> read)
        {
            _dispatcher.InvokeAsync(() =>
            {
                var added = new List<HostItem>();
                var hosts = read.Select(n =>
                {
                    var held = _hosts.FirstOrDefault(h => h.Id == n.Id);
                    if (held == null)
                    {
                        added.Add(n);
                        return n;
                    }
                    held.Comment = n.Comment;
                    return held;
                }).Distinct().ToList();
                SetHosts(hosts);
                PingMachine.EnqueuePing(added.ToArray(), true, 2);
            });
        }

        private void PingMachine_ScanResultOnEvent(HostItem h)
        {
            if (h.Status == IPStatus.Success || !_scanAddOnlyOnline)
                _dispatcher.InvokeAsync(() => Add(h));
        }

        private void SetHosts(List<HostItem> hosts)
        {
            _hosts = hosts;
            RefreshView();
        }

        /// <summary>
        /// Bleibt unverändert, wenn die gewünschte Folge schon angezeigt wird.
        /// </summary>
        private void RefreshView()
        {
            IEnumerable<HostItem> sorted = SortOrder == SortOrderType.Ip
                ? _hosts.OrderBy(h => h.IpUint).ThenBy(h => h.InputAddress)
                : _hosts.OrderBy(h => h.VisibleName, StringComparer.CurrentCultureIgnoreCase);
            var wanted = sorted.Take(MaxVisible).ToList();
            if (wanted.SequenceEqual(HostsView)) return;

            HostsView.Clear();
            foreach (var h in wanted)
                HostsView.Add(h);
        }
    }
}
