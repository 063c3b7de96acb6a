using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plong.Notification;
using Plong.Sound;

namespace Plong.Hosts
{
    static class ConfFileManager
    {
        private static String _hostsFileName;
        private static FileSystemWatcher fsw;

        static ConfFileManager()
        {
            _hostsFileName = "hosts.conf";
        }

        public static bool IsFileWatcherRunning
        {
            get
            {
                if (fsw == null) return false;
                return fsw.EnableRaisingEvents;
            }
            set
            {
                if (value)
                {
                    // The watcher is created once and kept; the handlers are taken off first, so
                    // setting true twice still handles each change once.
                    if (fsw == null) fsw = new FileSystemWatcher(WorkingDirectory, _hostsFileName);
                    fsw.Changed -= Fsw_Changed;
                    fsw.Created -= Fsw_Changed;
                    fsw.Changed += Fsw_Changed;
                    fsw.Created += Fsw_Changed;
                    fsw.EnableRaisingEvents = true;
                }
                else
                {
                    // Setting false before any true finds no watcher and has nothing to stop.
                    if (fsw == null) return;
                    fsw.Changed -= Fsw_Changed;
                    fsw.Created -= Fsw_Changed;
                    fsw.EnableRaisingEvents = false;
                }
            }
        }

        private static void Fsw_Changed(object sender, FileSystemEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(async state => {
                // Waits one second before reading, giving the writer time to finish; a reload run
                // too early would read a partial or locked file.
                Thread.Sleep(1000);
                var hosts = await ReadHostsAsync();
                OnFileChanged(hosts);

                SoundPlay.Play(SoundPlay.Snd.Plong);
                NotificationManager.Addmessage("Konfiguration geändert", "Das Konfigurations-File wurde geändet und neu eingelesen", LocalSettings.NotificationInfoSeconds);
            });

        }
        public delegate void FileChangedDelegate(List<HostItem> hosts);
        public static event FileChangedDelegate FileChanged;

        private static void OnFileChanged(List<HostItem> hosts)
        {
            FileChanged?.Invoke(hosts);
        }

        public static string WorkingDirectory
        {
            get
            {
                return LocalSettings.WorkingDirectory;
            }
        }

        public static string HostsFile
        {
            get
            {
                return Path.Combine(WorkingDirectory, _hostsFileName);
            }
        }

        /// <summary>
        /// Determine the text file encoding type
        /// </summary>
        /// <param name="path">File path</param>
        /// <returns></returns>
        public static Encoding findEncoding(string path)
        {
            var encoding = Encoding.Default;

            // Detect byte order mark if any - otherwise assume default
            using (var reader = new StreamReader(path, Encoding.Default, true))
            {
                // CurrentEncoding only reflects a byte order mark after the first read, so without
                // Peek the default encoding would always be returned.
                reader.Peek(); // you need this!
                encoding = reader.CurrentEncoding;
            }

            return encoding;
        }

        public static List<HostItem> ReadHosts()
        {
            List<HostItem> hosts = new List<HostItem>();
            // A missing or unreadable hosts.conf reads as an empty list.
            String txt = ReadTextFile(HostsFile) ?? "";
            // Blank lines are dropped. Each line reads as "address[:port][;comment]", e.g.
            // "host:8080;web" gives address "host", port 8080, comment "web".
            String[] lines = txt.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                try
                {
                    String[] fields = line.Split(new String[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    if (String.IsNullOrWhiteSpace(fields[0])) { continue; }
                    String[] addressPort = fields[0].Split(new String[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                    var h = new HostItem(addressPort[0], 0, "");
                    // A port that is not a number from 0 to 65535 leaves the port at 0, which is
                    // written back without a port.
                    try { if (addressPort.Length > 1) h.Port = Convert.ToUInt16(addressPort[1]); } catch (Exception) { }
                    try { if (fields.Length > 1) h.Comment = fields[1]; } catch (Exception) { }
                    if (!String.IsNullOrWhiteSpace(h.InputAddress))
                    {
                        h.LastChangeText = "GELADEN: ";
                        hosts.Add(h);

                    }
                }
                catch (Exception) { }
            }
            return hosts;
        }

        public static async Task<List<HostItem>> ReadHostsAsync()
        {
            return await Task.Run(() => ReadHosts());
        }

        /// <summary>
        /// Gives null when the file is missing or cannot be read, so callers can tell it from an
        /// empty file.
        /// </summary>
        private static String ReadTextFile(String file = null)
        {
            if (String.IsNullOrWhiteSpace(file)) file = HostsFile;
            StreamReader reader;
            String txt;
            try
            {
                reader = new StreamReader(file, findEncoding(file));
                txt = reader.ReadToEnd();
                reader.Close();
            }
            catch (Exception) { return null; }

            return txt;
        }

        public static async Task WriteHostsAsync(IEnumerable<HostItem> hosts, String otherFile = null)
        {
            bool written = false;
            await Task.Run(() => {
                // Starts as a single space, which WriteTextFile trims, so an empty host list
                // writes an empty file.
                String txt = " ";
                var hostArray = hosts as HostItem[] ?? hosts.ToArray();
                if (hostArray.Any())
                {
                    var lines = new List<String>();
                    foreach (var h in hostArray)
                    {
                        String line = h.InputAddress + ";" + h.Comment;
                        if (h.Port > 0) line = h.InputAddress + ":" + h.Port.ToString() + ";" + h.Comment;
                        if (String.IsNullOrWhiteSpace(line)) { continue; }
                        // Drops exact duplicates of the address, port and comment line, keeping
                        // the first.
                        if (lines.Contains(line)) { continue; }
                        lines.Add(line);
                    }
                    txt = String.Join(Environment.NewLine, lines);
                }
                written = WriteTextFile(txt, HostsFile);
            });
            await Task.Run(() => {
                if (written && !String.IsNullOrWhiteSpace(otherFile))
                {
                    try
                    {
                        // The named copy is taken from the file just written, overwriting any
                        // earlier copy of the same name; a failed copy is shown as a notice.
                        File.Copy(HostsFile, Path.Combine(WorkingDirectory, otherFile + ".conf"), true);
                    }
                    catch (Exception e)
                    {
                        NotificationManager.Addmessage("Fehler beim Speichern", e.Message, LocalSettings.NotificationInfoSeconds);
                    }
                }
            });
        }

        /// <summary>
        /// Gives false when the file could not be written; the failure is shown as a notice.
        /// </summary>
        private static bool WriteTextFile(String s, String file = null, Encoding encoding = null, bool append = false)
        {
            // Watcher events are switched off while this process writes, so its own writes do not
            // trigger a reload; they are switched back on even when the write fails.
            bool written = true;
            if (fsw != null) fsw.EnableRaisingEvents = false;
            try
            {
                if (String.IsNullOrWhiteSpace(file)) file = HostsFile;
                if (encoding == null) encoding = UTF8Encoding.UTF8;
                StreamWriter writer = new StreamWriter(file, append, encoding);
                if (append) writer.WriteLine();
                writer.Write(s.Trim());
                writer.Close();
            }
            catch (Exception e)
            {
                written = false;
                NotificationManager.Addmessage("Fehler beim Speichern", e.Message, LocalSettings.NotificationInfoSeconds);
            }
            if (fsw != null) fsw.EnableRaisingEvents = true;
            return written;
        }

        public static Dictionary<String, String> GetConfs()
        {
            Dictionary<string, string> confs = new Dictionary<string, string>();
            string[] files = Directory.GetFiles(WorkingDirectory, "*.conf", SearchOption.TopDirectoryOnly);

            foreach (String file in files)
            {
                // The active list file is not offered as a named configuration. Names come from
                // distinct file names, so Add never meets a duplicate key.
                if (Path.GetFileName(file) != _hostsFileName)
                {
                    confs.Add(Path.GetFileNameWithoutExtension(file), file);
                }
            }
            return confs;
        }

        public static void LoadHostsFile(String file,bool append = false)
        {
            String txt = ReadTextFile(file);
            // A file that cannot be read leaves hosts.conf as it is; the caller shows the error.
            if (txt == null) throw new IOException("Die Datei " + file + " konnte nicht gelesen werden.");
            // A write made here raises no watcher event, so the reload, sound and notice are
            // triggered directly once it succeeded; Fsw_Changed ignores both arguments.
            if (WriteTextFile(txt,HostsFile,null,append)) Fsw_Changed(null, null);
        }
        public static void AddHost(String s)
        {
            if (String.IsNullOrWhiteSpace(s)) return;
            AddHosts(new String[] { s });
        }

        public static void AddHosts(IEnumerable<String> array)
        {
            if (array == null) return;

            var entries = new List<String>(array);

            bool append = true;
            // Walks backwards so RemoveAt does not shift entries not yet visited. Any "clear"
            // entry, in any letter case, turns the append into an overwrite with the remaining
            // entries.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                if (String.IsNullOrWhiteSpace(entries[i]))
                {
                    entries.RemoveAt(i);
                    continue;
                }
                if (entries[i].ToLower() == "clear")
                {
                    append = false;
                    entries.RemoveAt(i);
                }
            }
            // Nothing to add and no "clear" means the file stays untouched; "clear" alone rewrites
            // the file as empty.
            if (entries.Count == 0 && append) return;
            // With append, WriteTextFile trims this leading newline, but its own WriteLine keeps
            // the new entries off the last existing line.
            String s = Environment.NewLine+String.Join(Environment.NewLine, entries.ToArray());
            // The watcher is paused during the write, so the reload and notice are triggered
            // directly here once it succeeded.
            if (WriteTextFile(s, HostsFile, null, append)) Fsw_Changed(null, null);
        }
    }
}
