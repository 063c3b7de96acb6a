/*
 * Schedules reachability checks for HostItem objects across three priority queues and a pool of
 * worker threads. EnqueuePing files each host under a priority from 0 to 2, skips hosts already
 * queued and by default calls StartPingers, which starts workers on a helper thread, fewer of them
 * when few hosts are queued. Each worker takes hosts through GetNext, checks them by ICMP ping or,
 * when a port is set, by TCP connect, writes the outcome into the host, and raises
 * ScanResultOnEvent for priority 0 items. Workers end when the queues run empty, after about 50
 * loop turns without a check, or once ChecksEnabled is false.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Plong.Hosts;


namespace Plong
{
    static class PingMachineold
    {
        static PingMachineold()
        {
             // The pool size is read from the settings once, when the class is first used, so a
             // later change to PingThreadCount takes effect only in a new process.
             _pingers = new  Pinger[LocalSettings.PingThreadCount];
            // Index 0 holds scan items (see Next.IsScan), and GetNext normally serves the highest
            // index first.
            _q = new ConcurrentQueue<HostItem>[3];
            for (int i = 0; i < _q.Length; i++)
            {
                _q[i] = new ConcurrentQueue<HostItem>();
            }
        }


        private static ConcurrentQueue<HostItem>[] _q;
        private static Pinger[] _pingers;
        /// <summary>
        /// Setting this to false makes each worker stop after its current check and dispose its
        /// Ping; queued hosts stay in the queues.
        /// </summary>
        private static bool _checksEnabled = true;

        public delegate void ScanResultOnEventDelegate(HostItem h);

       

        public static bool ChecksEnabled
        {
            get => _checksEnabled;
            set
            {
                _checksEnabled = value;
            }
        }

        private static Thread StartPingerThread;

        public static void StartPingers()
        {
            // Returns early when nothing is queued or a previous starter thread is still running,
            // so repeated calls do not pile up starter threads.
            if (QueueCount == 0) return;

            if (StartPingerThread != null && StartPingerThread.IsAlive) return;

            StartPingerThread = new Thread(()=>{
                for (int i = 0; i < _pingers.Length; i++)
                {
                    // Starts about one worker per two queued hosts: with 5 queued, 5 / 2 = 2, so
                    // workers 0, 1 and 2 start and the loop stops at index 3. The count is re-read
                    // each turn, so it shrinks as workers dequeue.
                    if (i > QueueCount / 2) return;
                    // Workers are created lazily and reused; Start returns early for a worker
                    // whose thread is still running.
                    if (_pingers[i] == null) _pingers[i] = new Pinger();
                    _pingers[i].Start();
                    // The 50 ms pause staggers the workers and lets the started ones drain the
                    // queue before more are added.
                    Thread.Sleep(50);
                    if (QueueIsEmpty)
                    {
                        return;
                    }
                }
            });

            StartPingerThread.Priority = ThreadPriority.Lowest;
            StartPingerThread.Start();
        }
        
        public static void QueueClear()
        {
            
            // Up to four draining rounds with 20 ms pauses catch hosts enqueued while clearing;
            // anything added after the last round stays queued.
            for (int i = 0; i < 4; i++)
            {
             for (int j = 0; j < _q.Length; j++)
             {
                while (_q[j].TryDequeue(out HostItem h))
                {
                    
                }

                if (QueueIsEmpty) return;
             }
            if (QueueIsEmpty) return;
             Thread.Sleep(20);
            }
        
        }

        public static bool QueueContains(HostItem h)
        {
            // Scans every queue linearly using the HostItem's equality, so the cost grows with
            // queue length; an exception from one queue only skips that queue.
            foreach (var queue in _q)
            {
                try
                {
                    if (queue.Contains(h)) return true;
                }
                catch (Exception)
                {
                }
                
            }

            return false;
        }

        public static void EnqueuePing(HostItem[] his, bool startpinger = true, int prio = 1)
        {
            foreach (var h in his)
            {
                // A host already waiting in any queue is skipped, whatever its priority, so it is
                // not moved to another queue.
                if (QueueContains(h))
                {
                 
                    continue;
                }

                // Out-of-range priorities are clamped: -1 becomes 0 and 5 becomes 2.
                if (prio < 0) prio = 0;
                if (prio >= _q.Length) prio = _q.Length - 1;

                try
                {
                    _q[prio].Enqueue(h);
                }
                catch (Exception)
                {
                }
            }
            if (startpinger) StartPingers();
        }




        /// <summary>
        /// Sums the three queue counts; other threads can change them during the sum, so the total
        /// is a snapshot.
        /// </summary>
        public static int QueueCount
        {
            get
            {
                int result = 0;
                for (int i = 0; i < _q.Length; i++)
                {
                    result += _q[i].Count;

                }
                return result;
            }
        }

        public static bool QueueIsEmpty => QueueCount == 0;

        private class Pinger
        {
            private Thread MyPingThread;
            private Ping _ping;

            
            public Pinger()
            {
             
            }
            public void Start()
            {
                // A running thread is left alone; a Ping disposed after an earlier stop is
                // recreated here.
                if (MyPingThread != null && MyPingThread.IsAlive) return;
                if (_ping == null) _ping = new Ping();
                MyPingThread = new Thread(() => {
                    
                    int waited = 0;
                    // The loop stops as soon as all queues are empty; waited counts only turns in
                    // which items remained but none was checked.
                    while (ChecksEnabled && waited < 50 && !QueueIsEmpty)
                    {
                        #region MyRegion

                        Next n = GetNext();
                        // A host already marked as checking by another worker is dequeued and not
                        // put back, so it is not checked twice at once.
                        if (n != null && n.Host != null && !n.Host.IsChecking)
                        {
                            n.Host.IsChecking = true;
                            var rb = Check(n.Host);
                            // Raised on this worker thread, so handlers that touch the UI have to
                            // switch to its thread.
                            if (n.IsScan) OnScanResultOnEvent(n.Host);
                            n.Host.IsChecking = false;
                            // A check resets the idle count, which the increment below then sets
                            // to 1.
                            waited = 0;
                        }
                        #endregion
                        // Each turn sleeps 100 ms, so 50 idle turns take about five seconds.
                        waited++;
                        Thread.Sleep(100);
                    }
                    // Only a stop through ChecksEnabled disposes the Ping; after an idle or
                    // empty-queue exit it is kept for the next Start.
                    if (!ChecksEnabled)
                    {
                        try
                        {
                            _ping.Dispose();
                            _ping = null;
                        }
                        catch (Exception)
                        {
                        }
                        
                    } 
                });
                MyPingThread.Priority = ThreadPriority.Lowest;
                try
                {
                    MyPingThread.Start();
                }
                catch (Exception)
                {
                }
              
            }

            private bool Check(HostItem h)
            {
                // Port 0 means an ICMP check with the configured timeout and retries; any other
                // port means a TCP connect check.
                if (h.Port == 0)  return CheckPing(h, LocalSettings.PingTimeout, LocalSettings.PingRetrys);
                else return CheckPort(h, LocalSettings.PingRetrys);

            }
            private bool CheckPort(HostItem h, int retrys = 4)
            {
                // One ICMP test must succeed before any TCP attempt, so a host that does not
                // answer ping is reported unreachable even if the port is open.
                if (!CheckPing(h, LocalSettings.PingTimeout, 1, true))
                {
                    h.LastResult = new HostsResult(IPStatus.DestinationHostUnreachable, 0);
                    return false;
                }

                int i = 0;
                // With retrys 0 no connection is tried and the result is TimedOut.
                while (i < retrys)
                {
                    try
                    {
                        // One IPv4 TCP socket per attempt, closed by the using block; Connect
                        // throws on failure, which the catch below records.
                        using (Socket tcpClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                        {
                            var stopwatch = new Stopwatch();
                            stopwatch.Start();
                            tcpClient.Connect(h.InputAddress, h.Port);
                            if (tcpClient.Connected)
                            {
                                // The recorded round trip is the time Connect took, in
                                // milliseconds.
                                h.LastResult = new HostsResult(IPStatus.Success, stopwatch.ElapsedMilliseconds);
                                stopwatch.Stop();
                                stopwatch = null;
                                return true;
                            }
                            else
                            {
                                try
                                {
                                    tcpClient.Close();
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                    catch (SocketException ex)
                    {
                        // Timed-out and refused attempts are added to the history as TimeExceeded,
                        // and other socket errors as DestinationPortUnreachable; LastResult is set
                        // only on success or after the last attempt.
                        if (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.ConnectionRefused)
                        {
                            h.LastResultCollection.Add(new HostsResult(IPStatus.TimeExceeded, 0));
                        }
                        else
                        {
                            h.LastResultCollection.Add(new HostsResult(IPStatus.DestinationPortUnreachable, 0));
                            Console.WriteLine(ex.ErrorCode);
                            Console.WriteLine(ex.Message);
                        }
                        
                        // The 200 ms pause spaces out retries after a failed attempt.
                        Thread.Sleep(200);
                    }

                    i++;
                }
                h.LastResult = new HostsResult(IPStatus.TimedOut, 0);
                return false;
            }


            private bool CheckPing(HostItem h, int timeout, int retrys, bool onlytest = false)
            {
                try
                {

                    PingReply reply = null;

                    // Sends up to retrys pings and stops at the first success; otherwise the last
                    // reply is kept.
                    for (int i = 0; i < retrys; i++)
                    {
                        reply = _ping.Send(h.InputAddress, timeout);
                        if (reply != null && reply.Status == IPStatus.Success)
                        {
                            break;
                        }

                    }
                    if (reply != null)
                    {
                        // Any reply, even one with a failure status, updates the host's address
                        // and counts as a completed check, so this returns true unless onlytest
                        // asks for success.
                        h.Ip = reply.Address;
                        if (onlytest) return reply.Status == IPStatus.Success;
                        h.LastResult = new HostsResult(reply.Status, reply.RoundtripTime);
                        return true;

                    }
                    // Reached only when no ping was sent, that is when retrys was 0 or less; the
                    // host then gets Unknown.
                    if (onlytest) return false;
                    h.LastResult = new HostsResult(IPStatus.Unknown, 0);
                    return false;


                }
                catch (Exception exception)
                {
                    // In test mode a failure only returns false; otherwise the host gets BadOption
                    // and a readable message, with the inner exception's message first.
                    if (onlytest) return false;
                    h.LastResult = new HostsResult(IPStatus.BadOption, 0);
                    if (exception.InnerException != null) h.VisibleStatus = exception.InnerException.Message + " " + exception.Message;
                    else h.VisibleStatus = exception.Message;
                    // Errors other than PingException also sound three falling beeps, 3.5 seconds
                    // in all, which block this worker thread.
                    if (exception is PingException == false)
                    {
                        Console.Beep(880, 2000);
                        Console.Beep(440, 1000);
                        Console.Beep(220, 500);

                    }
                    return false;
                }
            }

        }

        private class Next
        {
            public HostItem Host;
            public int Prio = 0;
            /// <summary>
            /// Priority 0 marks an item as a scan, which is what triggers ScanResultOnEvent.
            /// </summary>
            public bool IsScan => Prio == 0;
            public Next(HostItem host, int prio)
            {
                Host = host;
                Prio = prio;
                

            }
        }

        public static event ScanResultOnEventDelegate ScanResultOnEvent;
        private static void OnScanResultOnEvent(HostItem h)
        {
            ScanResultOnEvent?.Invoke(h);
        }
        /// <summary>
        /// Shared by all workers; it counts calls to GetNext to give the lower queues a regular
        /// turn.
        /// </summary>
        private static int dequeueCounter = 0;
        private static Next GetNext()
        {
            

            dequeueCounter++;
            // On every fifth call (the counter reaches 5, then resets to 0) the search starts at
            // queue 1 and goes down to 0, skipping queue 2, so the lower queues are not starved by
            // a busy top queue.
            if (dequeueCounter > 4)
            {
                dequeueCounter = 0;
                for (int i = _q.Length - 2; i >= 0; i--)
                {
                    if (!_q[i].IsEmpty)
                    {
                        if (_q[i].TryDequeue(out HostItem host)) return new Next(host, i);
                    }
                }
            }

            // Normal order is queue 2, then 1, then 0; returns null if every queue is empty or
            // another worker took the last item.
            for (int i = _q.Length - 1; i >= 0; i--)
            {
                if (!_q[i].IsEmpty)
                {
                    if (_q[i].TryDequeue(out HostItem host)) return new Next(host, i);
                }
            }
            return null;
        }
    }
}
