/*
 * Runs a join-time comparison of plugin packs between a host and each joining client over Unity
 * Netcode named messages. Once the client's local player exists, it builds its manifest in a
 * background job and queues it in chunks as a Hello. The host parses the Hello off the main path
 * and diffs it against its own snapshot. It may then send a Request for differing config files and
 * wait for Detail, and finally it builds a report, writes files and optionally returns a Verdict.
 * Tick drives both sides each frame (timeouts, hello timing) and drains the shared Out queue four
 * chunks at a time. A random session id in every chunk lets each side discard results from a
 * superseded join attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PackCheck
{
    // Join-time pack check over NGO's named messages. The joiner sends its manifest once it is in the
    // game; a per-join-attempt session id keeps an aborted attempt from crossing with the next one.
    internal static class Net
    {
        /// <summary>
        /// Hello and Detail travel client to host, Request and Verdict host to client;
        /// EnsureRegistered binds each name to its Protocol type byte, and Receive rejects a
        /// reassembled message whose type differs from the channel it came in on.
        /// </summary>
        internal const string HelloMsg = "talvotor.packcheck.hello";
        internal const string RequestMsg = "talvotor.packcheck.request";
        internal const string DetailMsg = "talvotor.packcheck.detail";
        internal const string VerdictMsg = "talvotor.packcheck.verdict";
        /// <summary>
        /// Seconds a session may sit in WaitingDetail after RequestAt before HostTick builds the
        /// report with no client detail.
        /// </summary>
        private const float DetailTimeout = 30f;
        /// <summary>
        /// Grace after ConnectedAt before a Steam joiner without a fingerprint is announced; the
        /// session still keeps waiting for a Hello until the hello timeout.
        /// </summary>
        private const float NoClientAnnounceSeconds = 5f;

        /// <summary>
        /// One reassembler for all senders; Forget drops a disconnected client's partial chunks and
        /// Reset clears everything.
        /// </summary>
        private static readonly Reassembler Re = new Reassembler();
        /// <summary>
        /// Draws client session ids; ClientTick takes a lock on it around Next.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        // ----- stage 0 evidence (from the join approval message) -----
        internal class Stage0Info
        {
            /// <summary>
            /// Realtime clock value when the approval was seen.
            /// </summary>
            public float Time;
            /// <summary>
            /// Set when the approval payload has at least two comma-separated fields.
            /// </summary>
            public bool SteamMode;
            public bool HasPc;
            public int NsgIndex;      // LogWatch.Count at the time (repairs since = during this join)
            public string Fingerprint = "";
            public string SteamId = "";
            /// <summary>
            /// Human-readable sentence chosen in OnApproval from the fingerprint comparison.
            /// </summary>
            public string Result = "";
            /// <summary>
            /// Defaults to true; OnApproval overwrites it with the game's decision.
            /// </summary>
            public bool Approved = true;
            public string Reason = "";
        }
        /// <summary>
        /// Filled by OnApproval per client id; NewSession moves the entry into the new session and
        /// removes it, so each record feeds at most one session.
        /// </summary>
        private static readonly Dictionary<ulong, Stage0Info> Stage0 = new Dictionary<ulong, Stage0Info>();

        // ----- host-side sessions -----
        internal enum HState { WaitingHello, Processing, WaitingDetail, Done, TimedOut }
        /// <summary>
        /// Host-side state for one connected client, from connect to report; the heavy manifest
        /// fields are held only between AfterHello and BuildReport.
        /// </summary>
        internal class HostSession
        {
            public ulong ClientId;
            /// <summary>
            /// Taken from each Hello; results from worker jobs are dropped when their captured id
            /// no longer equals this.
            /// </summary>
            public uint SessionId;
            /// <summary>
            /// Usual path is WaitingHello, Processing, optionally WaitingDetail and Processing
            /// again, then Done; WaitingHello can also end in TimedOut, and RepeatOrRerun puts a
            /// session back to WaitingHello.
            /// </summary>
            public HState State;
            /// <summary>
            /// Start of the hello-timeout clock; RepeatOrRerun resets it when re-asking for a
            /// manifest.
            /// </summary>
            public float ConnectedAt;
            public float HelloAt;
            public float RequestAt;
            public Stage0Info Stage0;
            /// <summary>
            /// Position in LogWatch; LogWatch.Since(NsgIndex) returns the repair entries logged
            /// after it.
            /// </summary>
            public int NsgIndex;
            public bool NoPackCheck;     // Steam join, no fingerprint in the request → PackCheck isn't installed there
            /// <summary>
            /// Set once chat has told the host about a missing reply; prevents a second chat line
            /// and stops the disconnect handler writing another failed report.
            /// </summary>
            public bool Announced;
            public bool WantsVerdict;
            /// <summary>
            /// Set by BuildReport and cleared by each new Hello, so a disconnect during a rerun
            /// still gets a failed report.
            /// </summary>
            public bool Reported;
            public Manifest Client;
            public Manifest Host;
            public List<CfgFile> HostConfigs;
            /// <summary>
            /// BytesIn counts reassembled payload bytes, while BytesOut counts whole chunk lengths
            /// as queued by Send.
            /// </summary>
            public long BytesIn;
            public long BytesOut;
            /// <summary>
            /// Number of config files asked for in the Request; zero means no detail round.
            /// </summary>
            public int Requested;
        }
        /// <summary>
        /// Open host sessions keyed by client id; entries are removed only on disconnect or cleared
        /// by Reset.
        /// </summary>
        private static readonly Dictionary<ulong, HostSession> Hosted = new Dictionary<ulong, HostSession>();

        // join-start detection (client)
        private static float _joinedAt = -1f;
        /// <summary>
        /// Zero means no attempt; ClientTick draws from Rng.Next(1, int.MaxValue), so a live id is
        /// never zero.
        /// </summary>
        private static uint _clientSession;
        /// <summary>
        /// Guards the single Hello per join attempt; OnRequest sets it again before resending.
        /// </summary>
        private static bool _helloSent;

        /// <summary>
        /// Verdict lines from the host, kept across Reset so the report key can replay them.
        /// </summary>
        internal static string[] LastVerdict;
        /// <summary>
        /// Host's most recent report and the client it was for, used by RepeatOrRerun.
        /// </summary>
        internal static JoinReport LastReport;
        internal static ulong LastReportClient;

        // ------------------------------------------------------------------ registration

        private static CustomMessagingManager _registeredOn;
        /// <summary>
        /// Manager whose connect and disconnect events are currently subscribed.
        /// </summary>
        private static NetworkManager _hookedNm;

        // Hooks the connect/disconnect callbacks and registers the named messages, once per manager.
        internal static void EnsureRegistered(NetworkManager nm)
        {
            // Rehooks only when the manager instance changes, unsubscribing from the old one first
            // so handlers are not attached to two managers.
            if (_hookedNm != nm)
            {
                if (_hookedNm != null)
                {
                    try
                    {
                        _hookedNm.OnClientConnectedCallback -= OnClientConnected;
                        _hookedNm.OnClientDisconnectCallback -= OnClientDisconnect;
                    }
                    catch { }
                }
                _hookedNm = nm;
                nm.OnClientConnectedCallback += OnClientConnected;
                nm.OnClientDisconnectCallback += OnClientDisconnect;
            }
            CustomMessagingManager cmm = nm.CustomMessagingManager;
            // Registration is tracked per CustomMessagingManager instance; a null one is retried
            // on the next tick and a new instance gets fresh handlers.
            if (cmm == null || cmm == _registeredOn) return;
            _registeredOn = cmm;
            // Each lambda fixes the expected protocol type so Receive can check it against the
            // reassembled header.
            cmm.RegisterNamedMessageHandler(HelloMsg, (s, r) => Receive(Protocol.Hello, s, r));
            cmm.RegisterNamedMessageHandler(RequestMsg, (s, r) => Receive(Protocol.Request, s, r));
            cmm.RegisterNamedMessageHandler(DetailMsg, (s, r) => Receive(Protocol.Detail, s, r));
            cmm.RegisterNamedMessageHandler(VerdictMsg, (s, r) => Receive(Protocol.Verdict, s, r));
            Plugin.Log.LogInfo("Join check messages registered (" +
                               (nm.IsServer ? "host" : "client") + ").");
        }

        /// <summary>
        /// Clears all per-connection state on both sides: sessions, pending stage 0 records, queued
        /// chunks, partial reassembly and the client join clock.
        /// </summary>
        internal static void Reset()
        {
            Hosted.Clear();
            Stage0.Clear();
            // Queued chunks belong to the old connection and would otherwise go to the next one.
            Out.Clear();
            Re.Clear();
            _joinedAt = -1f;
            _helloSent = false;
            _clientSession = 0;
            // LastReport/LastVerdict survive on purpose: the report key still shows the last result.
        }

        // ------------------------------------------------------------------ tick

        internal static void Tick()
        {
            // Called every frame; this is the only place queued chunks are actually sent.
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
            {
                // Resets once when leaving a connection, and only if a client clock, host session
                // or queued chunk remains, so idle frames do no work.
                if (_joinedAt >= 0 || Hosted.Count > 0 || Out.Count > 0) Reset();
                return;
            }
            // With CheckOnJoin off, nothing is registered, ticked or sent, and queued chunks wait.
            if (!Plugin.CheckOnJoin.Value) return;
            EnsureRegistered(nm);

            // Unity realtime keeps counting regardless of timeScale, so timeouts use wall time.
            float now = Time.realtimeSinceStartup;
            if (nm.IsServer) HostTick(now);
            else ClientTick(nm, now);

            // Send a few queued chunks per frame.
            for (int i = 0; i < 4 && Out.Count > 0; i++)
            {
                // Four chunks per frame at most; at 60 frames per second that is up to 240 chunks
                // a second.
                Outgoing o = Out.Dequeue();
                try
                {
                    // The writer is sized to exactly one chunk and disposed by the using block
                    // after the send.
                    using (FastBufferWriter w = new FastBufferWriter(o.Data.Length, Allocator.Temp))
                    {
                        w.WriteBytesSafe(o.Data);
                        // Fragmented sequenced delivery lets NGO split a chunk bigger than one
                        // packet while keeping order within the channel.
                        nm.CustomMessagingManager.SendNamedMessage(o.Name, o.Target, w,
                                                                   NetworkDelivery.ReliableFragmentedSequenced);
                    }
                }
                catch (Exception e)
                {
                    // Only the first send failure of the run is logged.
                    if (!_loggedSendError)
                    {
                        _loggedSendError = true;
                        Plugin.Log.LogWarning("Couldn't send " + o.Name + " to " + o.Target + ": " +
                                              e.Message);
                    }
                    // Drop whatever is still queued for that target.
                    List<Outgoing> rest = Out.Where(x => x.Target != o.Target).ToList();
                    // Rebuilds the queue from the filtered list, keeping the other targets' chunks
                    // in their original order.
                    Out.Clear();
                    foreach (Outgoing r in rest) Out.Enqueue(r);
                }
            }
        }

        private static void ClientTick(NetworkManager nm, float now)
        {
            // Waits until connected and the local player controller exists, so the hello clock
            // starts when the player is in the game.
            if (!nm.IsConnectedClient) return;
            GameNetworkManager gnm = GameNetworkManager.Instance;
            if (gnm == null || gnm.localPlayerController == null) return; // still joining/spawning

            // First qualifying tick of a join attempt: start the clock and pick a new session id.
            if (_joinedAt < 0)
            {
                _joinedAt = now;
                _helloSent = false;
                lock (Rng) { _clientSession = (uint)Rng.Next(1, int.MaxValue); }
            }
            // Example: player spawned at 100.0 s; the Hello goes no earlier than 101.0 s, and if
            // the initial scan is unfinished it waits until 160.0 s and then sends with pending
            // hashes.
            if (_helloSent || now < _joinedAt + 1f) return;

            bool snapshotReady = Core.InitialDone && Core.Plugins != null;
            if (!snapshotReady && now < _joinedAt + 60f) return; // give the initial scan time to finish
            // Set before SendHello so the Hello is queued once per attempt even though the build
            // finishes later.
            _helloSent = true;
            SendHello(!snapshotReady);
        }

        /// <summary>
        /// Snapshots plugins and prepares the build job on the calling thread, then runs the job,
        /// serialization, compression and chunking through Worker; the finished chunks enter Out
        /// via Worker.ToMain.
        /// </summary>
        private static void SendHello(bool pending)
        {
            Core.SnapshotPlugins();
            Func<Scanner.BuildResult> job = Core.PrepareBuild(true);
            bool wants = Plugin.ShowReportWhenClient.Value;
            // Captured now so a job that finishes after a new join attempt started is discarded.
            uint session = _clientSession;
            // ChunkKB is in kilobytes; 64 gives chunks of 65536 bytes.
            int chunk = Plugin.ChunkKB.Value * 1024;
            Action run = () =>
            {
                Scanner.BuildResult res = job();
                // Tells the host whether to send back a Verdict; AfterHello reads it into
                // WantsVerdict.
                res.Manifest.Header["wantsVerdict"] = wants ? "1" : "0";
                string text = res.Manifest.Serialize(false);
                // The gz flag is carried in every chunk header so the receiver knows whether to
                // decompress.
                byte[] raw = Protocol.Encode(text, out bool gz);
                List<byte[]> chunks = Protocol.Split(Protocol.Hello, gz, session, raw, chunk);
                Worker.ToMain(() =>
                {
                    if (session != _clientSession) return; // a new join attempt started meanwhile
                    foreach (byte[] c in chunks)
                        Out.Enqueue(new Outgoing { Name = HelloMsg, Target = NetworkManager.ServerClientId, Data = c });
                    Plugin.Log.LogInfo("Sent pack manifest to the host: " + (text.Length / 1024) + " KB (" +
                                       (raw.Length / 1024) + " KB " + (gz ? "compressed" : "uncompressed") + ", " +
                                       chunks.Count + " chunk" + (chunks.Count == 1 ? "" : "s") + ")" +
                                       (res.Manifest.AnyPending ? ", some hashes still pending" : "") + ".");
                });
            };
            // The pending case goes through Worker.RunAside instead of the shared Worker.Enqueue
            // queue.
            if (pending) Worker.RunAside("hello (pending)", run);
            else Worker.Enqueue("hello", run);
        }

        /// <summary>
        /// Applies the three host timeouts to a snapshot list of sessions each frame.
        /// </summary>
        private static void HostTick(float now)
        {
            foreach (HostSession s in Hosted.Values.ToList())
            {
                // Steam join with no fingerprint: after 5 s, announce once and write a failed
                // report, but keep WaitingHello so a late Hello is still compared.
                if (s.NoPackCheck && !s.Announced && s.State == HState.WaitingHello && now > s.ConnectedAt + NoClientAnnounceSeconds)
                {
                    s.Announced = true;
                    string who = NameOf(s.ClientId);
                    Runner.Chat(who + " has no PackCheck (no fingerprint in the join request), so the packs weren't compared.");
                    Plugin.Log.LogInfo("Client " + who + " joined without a PackCheck fingerprint (not installed, or SendJoinFingerprint off). Still listening for a reply.");
                    WriteFailedReport(s, "No PackCheck fingerprint in the join request: PackCheck isn't installed on their side, or SendJoinFingerprint is off.");
                }
                // Example: ConnectedAt 200 s and HelloTimeoutSeconds 20 give a timeout after 220
                // s; if the no-fingerprint case already announced, no second chat line is sent.
                if (s.State == HState.WaitingHello && now > s.ConnectedAt + Plugin.HelloTimeoutSeconds.Value)
                {
                    s.State = HState.TimedOut;
                    string who = NameOf(s.ClientId);
                    if (!s.Announced) Runner.Chat("No PackCheck reply from " + who + " (not installed, disabled, or still loading).");
                    s.Announced = true;
                    Plugin.Log.LogInfo("No PackCheck reply from " + who + " within " + Plugin.HelloTimeoutSeconds.Value + " s.");
                    WriteFailedReport(s, "No PackCheck reply within " + Plugin.HelloTimeoutSeconds.Value + " s of connecting (not installed, disabled, or still loading).");
                }
                // BuildReport sets Done, so this branch fires once per request.
                if (s.State == HState.WaitingDetail && now > s.RequestAt + DetailTimeout)
                {
                    Plugin.Log.LogWarning("No config detail from " + NameOf(s.ClientId) + " within " + DetailTimeout + " s; reporting without it.");
                    BuildReport(s, null);
                }
            }
        }

        // ------------------------------------------------------------------ receive

        private static void Receive(byte type, ulong sender, FastBufferReader reader)
        {
            // Entry point for all four channels; any exception ends in one DropOnce warning rather
            // than reaching NGO.
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !Plugin.CheckOnJoin.Value) return;
                // Hello and Detail are accepted only by a server from a remote client; Request and
                // Verdict only by a client from the server.
                bool toHost = type == Protocol.Hello || type == Protocol.Detail;
                if (toHost)
                {
                    if (!nm.IsServer || sender == NetworkManager.ServerClientId || sender == nm.LocalClientId) return;
                }
                else if (nm.IsServer || sender != NetworkManager.ServerClientId) return;

                int available = reader.Length - reader.Position;
                // Caps each received chunk at 1048576 bytes (1 MiB); empty chunks are dropped too.
                if (available <= 0 || available > 1048576)
                {
                    DropOnce("bad message size " + available);
                    return;
                }
                byte[] data = new byte[available];
                reader.ReadBytesSafe(ref data, available);
                // Add returns false until every chunk of a message from this sender has arrived,
                // or when it rejects one.
                if (!Re.Add(sender, data, out Reassembler.Message msg))
                {
                    if (Re.Dropped > 0 && !_loggedDrop) DropOnce(Re.LastDropReason);
                    return;
                }
                // A message whose header type differs from the channel it came in on is discarded.
                if (msg.Type != type) { DropOnce("type mismatch"); return; }

                switch (type)
                {
                    case Protocol.Hello: OnHello(msg); break;
                    case Protocol.Request: OnRequest(msg); break;
                    case Protocol.Detail: OnDetail(msg); break;
                    case Protocol.Verdict: OnVerdict(msg); break;
                }
            }
            catch (Exception e)
            {
                DropOnce("error reading message: " + e.Message);
            }
        }

        private static bool _loggedDrop;
        private static bool _loggedSendError;
        /// <summary>
        /// Logs only the first drop; the flag is not cleared by Reset, so later drops stay silent.
        /// </summary>
        private static void DropOnce(string why)
        {
            if (_loggedDrop) return;
            _loggedDrop = true;
            Plugin.Log.LogWarning("Dropped a PackCheck message (" + why + "). Further drops aren't logged.");
        }

        // host: the client's manifest arrived (reassembled + decompressed off-thread)
        private static void OnHello(Reassembler.Message msg)
        {
            // A Hello without an open session (no connect callback seen) creates one here.
            if (!Hosted.TryGetValue(msg.Sender, out HostSession s)) s = NewSession(msg.Sender);
            // Adopts the client's session id; AfterHello and OnDetail drop results carrying an
            // older id.
            s.SessionId = msg.Session;
            s.HelloAt = Time.realtimeSinceStartup;
            s.BytesIn += msg.Payload.Length;
            s.State = HState.Processing;
            // Cleared so that a disconnect during this new exchange still writes a failed report.
            s.Reported = false;

            // host snapshot for the comparison
            Core.SnapshotPlugins();
            Func<Scanner.BuildResult> hostJob = Core.PrepareBuild(true);
            // Rules and the client's name tag are read now and captured for the background job.
            Rules rules = Plugin.Rules;
            ulong id = msg.Sender;
            uint session = msg.Session;
            string tag = Util.SafeName(NameOf(id));

            Worker.Enqueue("join: manifest from client " + id, () =>
            {
                string text = Protocol.Decode(msg.Payload, msg.Gzip);
                Manifest client = Manifest.Parse(text);
                // A protocol version other than ours is recorded in the client header so the report
                // shows it.
                if (msg.ProtocolVersion != Protocol.Version) client.Header["protocol"] = msg.ProtocolVersion.ToString();
                Scanner.BuildResult host = hostJob();
                // Paths of config files whose contents differ under the current rules; these are
                // requested as detail.
                List<string> request = JoinDiff.ConfigsToRequest(host.Manifest, client, rules);

                // Saving the friend's manifest is best effort: a failure only warns and the
                // comparison continues.
                try { Directory.CreateDirectory(Plugin.OutDir); File.WriteAllText(Path.Combine(Plugin.OutDir, "friend-manifest-" + tag + ".txt"), text); }
                catch (Exception e) { Worker.Warn("Couldn't save the friend's manifest: " + e.Message); }

                Worker.ToMain(() => AfterHello(id, session, client, host, request));
            });
        }

        private static void AfterHello(ulong id, uint session, Manifest client, Scanner.BuildResult host, List<string> request)
        {
            // Drops the result if the client left or a newer Hello replaced the session id.
            if (!Hosted.TryGetValue(id, out HostSession s) || s.SessionId != session) return;
            s.Client = client;
            s.Host = host.Manifest;
            s.HostConfigs = host.Configs;
            s.WantsVerdict = client.H("wantsVerdict") == "1";
            // Counts only packages from the mods yml when the client has one, otherwise those from
            // the manifest.
            Plugin.Log.LogInfo("Manifest from " + NameOf(id) + ": " + client.Plugins.Count + " plugins, " +
                               client.Packages.Count(p => p.Source == (client.HasModsYml ? "yml" : "manifest")) +
                               " packages, " + client.Configs.Count + " configs, fingerprint " +
                               client.H("fingerprint") + ". " + request.Count + " config file(s) differ.");
            // No config file differs, so the report is built at once without a detail round.
            if (request.Count == 0)
            {
                BuildReport(s, null);
                return;
            }
            StringBuilder sb = new StringBuilder();
            // One Q line per requested path; the client's OnRequest reads the second field as the
            // file.
            foreach (string f in request) sb.Append(Util.Line("Q", f)).Append('\n');
            // Queues the Request chunks and adds their lengths to the session's BytesOut.
            Send(RequestMsg, Protocol.Request, id, session, sb.ToString(), ref s.BytesOut);
            s.Requested = request.Count;
            s.State = HState.WaitingDetail;
            s.RequestAt = Time.realtimeSinceStartup;
        }

        // client: asked for detail or a fresh manifest
        private static void OnRequest(Reassembler.Message msg)
        {
            // Requests for any session other than the current attempt are dropped.
            if (msg.Session != _clientSession) { DropOnce("request for an old session"); return; }
            string text = Protocol.Decode(msg.Payload, msg.Gzip);
            List<string> files = new List<string>();
            bool refresh = false;
            // An A line asks for a fresh manifest and Q lines name files; empty lines are skipped.
            foreach (string l in text.Split('\n'))
            {
                if (l.Length == 0) continue;
                string[] f = Util.Fields(l);
                if (f[0] == "A") refresh = true;
                else if (f[0] == "Q" && f.Length > 1) files.Add(f[1]);
            }
            // A wins over any Q lines in the same request.
            if (refresh)
            {
                Plugin.Log.LogInfo("Host asked for a fresh manifest.");
                // Re-send even if the first attempt already went out (it may have been lost).
                _helloSent = true;
                // Hashes still pending means the Hello takes the pending path again.
                SendHello(!Core.InitialDone || Core.Plugins == null);
                return;
            }
            // A request with no usable lines gets no reply.
            if (files.Count == 0) return;

            ScanPaths paths = Plugin.ScanPaths;
            Rules rules = Plugin.Rules;
            // MaxDetailKB caps the detail text in bytes; files beyond it are left out and listed
            // in omitted.
            int cap = Plugin.MaxDetailKB.Value * 1024;
            int chunk = Plugin.ChunkKB.Value * 1024;
            uint session = msg.Session;
            Worker.Enqueue("detail for host", () =>
            {
                List<string> omitted;
                // Parses only the requested files from the config folder.
                List<CfgFile> parsed = Scanner.ScanConfigs(paths.ConfigDir, rules, files);
                string text = Manifest.BuildDetail(parsed, cap, out omitted);
                byte[] raw = Protocol.Encode(text, out bool gz);
                List<byte[]> chunks = Protocol.Split(Protocol.Detail, gz, session, raw, chunk);
                Worker.ToMain(() =>
                {
                    // Chunks for an attempt that has since ended are not queued.
                    if (session != _clientSession) return;
                    foreach (byte[] c in chunks)
                        Out.Enqueue(new Outgoing { Name = DetailMsg, Target = NetworkManager.ServerClientId, Data = c });
                    Plugin.Log.LogInfo("Sent config detail for " + parsed.Count + " file(s) to the host: " +
                                       (text.Length / 1024) + " KB (" + (raw.Length / 1024) + " KB on the wire, " +
                                       chunks.Count + " chunks)" + (omitted.Count > 0 ? "; " + omitted.Count + " left out (over MaxDetailKB)" : "") + ".");
                });
            });
        }

        // host: config detail from the client
        private static void OnDetail(Reassembler.Message msg)
        {
            // Detail is accepted only for the current session while it waits for detail; one
            // arriving after the 30 s timeout finds state Done and is dropped.
            if (!Hosted.TryGetValue(msg.Sender, out HostSession s) || s.SessionId != msg.Session || s.State != HState.WaitingDetail)
            {
                DropOnce("detail for no open request");
                return;
            }
            s.BytesIn += msg.Payload.Length;
            // Moving to Processing stops the detail timeout from firing while the detail is
            // parsed.
            s.State = HState.Processing;
            Worker.Enqueue("join: detail", () =>
            {
                Manifest detail = Manifest.Parse(Protocol.Decode(msg.Payload, msg.Gzip));
                Worker.ToMain(() =>
                {
                    // The session may have ended or been replaced while the detail was parsed.
                    if (Hosted.ContainsKey(s.ClientId) && s.SessionId == msg.Session) BuildReport(s, detail);
                });
            });
        }

        // client: the host's verdict about its own comparison ("you" = host, "them" = me)
        private static void OnVerdict(Reassembler.Message msg)
        {
            if (msg.Session != _clientSession) return;
            // Blank and whitespace-only lines are removed before storing.
            LastVerdict = Protocol.Decode(msg.Payload, msg.Gzip).Split('\n').Where(l => l.Trim().Length > 0).ToArray();
            Plugin.Log.LogInfo("Host's PackCheck summary: " + string.Join(" | ", LastVerdict));
            if (Plugin.ShowReportWhenClient.Value)
                Runner.ChatLines(LastVerdict.Select(l => "Host's check: " + l));
        }

        // host: compare, store, show, write the file, optional verdict to the client
        private static void BuildReport(HostSession s, Manifest detail)
        {
            // Marks Done and Reported first, so HostTick's timeouts and the disconnect handler
            // skip this session from now on.
            s.State = HState.Done;
            s.Reported = true;
            // Names, rules, stage 0 text and repair entries are gathered here, before the
            // background job runs.
            JoinInput inp = new JoinInput
            {
                Host = s.Host,
                Client = s.Client,
                Rules = Plugin.Rules,
                HostName = LocalName(),
                ClientName = NameOf(s.ClientId),
                Stage0 = Stage0Text(s),
                NetSyncGuard = LogWatch.Since(s.NsgIndex),
                RerunKey = Plugin.ReportKey.Value,
                HostVersion = Plugin.Version,
                Time = DateTime.Now,
                DetailReceived = detail != null
            };
            float now = Time.realtimeSinceStartup;
            // Example: ConnectedAt 10.0, HelloAt 12.5, now 13.2 gives 3200 ms connected to report
            // and 700 ms exchange.
            inp.Timing = "Connected to report: " + ((now - s.ConnectedAt) * 1000).ToString("0") + " ms; " +
                         "exchange (HELLO to report): " + ((now - s.HelloAt) * 1000).ToString("0") + " ms; " +
                         "bytes received " + s.BytesIn + ", sent " + s.BytesOut +
                         (s.Requested > 0 ? "; details requested for " + s.Requested + " config file(s)" +
                                            (detail == null ? " (not received)" : "") : "") + ".";
            // Host config details are keyed by path for the comparison.
            if (s.HostConfigs != null) foreach (CfgFile c in s.HostConfigs) inp.HostDetail[c.Path] = c;
            if (detail != null)
            {
                foreach (KeyValuePair<string, CfgFile> kv in detail.Details) inp.ClientDetail[kv.Key] = kv.Value;
                // Header entries from the detail overwrite the client's manifest header values.
                foreach (KeyValuePair<string, string> kv in detail.Header) s.Client.Header[kv.Key] = kv.Value;
            }
            // big objects can go now
            s.Host = null;
            s.Client = null;
            s.HostConfigs = null;

            // Copies the values the job needs, because the session may change or go before it
            // ends.
            ulong id = s.ClientId;
            uint session = s.SessionId;
            bool wants = s.WantsVerdict;
            int lines = Plugin.ChatLines.Value;
            int keep = Plugin.KeepFiles.Value;

            Worker.Enqueue("join: report", () =>
            {
                // Runs the comparison and renders the full text inside the worker job.
                JoinReport report = JoinDiff.Compare(inp);
                string full = report.FullText();
                // release the heavy inputs before the file and UI steps
                inp.HostDetail = new Dictionary<string, CfgFile>();
                inp.ClientDetail = new Dictionary<string, CfgFile>();
                inp.Host = new Manifest();
                inp.Client = new Manifest();
                WriteJoinFiles(inp.ClientName, full, keep);
                // The stored, shown and optionally sent parts go through Worker.ToMain.
                Worker.ToMain(() => ShowReport(id, session, report, lines, wants));
            });
        }

        /// <summary>
        /// Stores the report for the report key, publishes the summary, logs up to 30 mismatch
        /// lines and shows chat output.
        /// </summary>
        private static void ShowReport(ulong id, uint session, JoinReport r, int lines, bool wants)
        {
            LastReport = r;
            LastReportClient = id;
            string[] summary = r.Summary(lines);
            Api.SetJoin(summary);
            Plugin.Log.LogInfo("Join report for " + r.Input.ClientName + ": " +
                               (r.Matches ? "match" : r.Tip()) + " Full report: BepInEx/PackCheck/join-latest.txt");
            foreach (DiffItem i in r.Items.Where(i => i.Level == Level.Mismatch).Take(30))
                Plugin.Log.LogInfo("  " + i.Full);
            ShowSummary(r, lines);

            // Sends the summary back only if the client asked for it and its session is still
            // open; the first line tells the client how to read "you" and "them".
            if (wants && Hosted.TryGetValue(id, out HostSession s))
            {
                Send(VerdictMsg, Protocol.Verdict, id, session,
                     "(as seen by the host: \"you\" = host, \"them\" = you)\n" + string.Join("\n", summary), ref s.BytesOut);
            }
        }

        /// <summary>
        /// On a match, at least one line is shown even when lines is 0; on a mismatch, lines of 0
        /// shows only the tip.
        /// </summary>
        internal static void ShowSummary(JoinReport r, int lines)
        {
            if (r.Matches)
            {
                Runner.ChatLines(r.ChatLines(Math.Max(1, lines))); // one line; nothing to tip
                return;
            }
            if (Plugin.ShowTip.Value) Runner.Tip("PackCheck", r.Tip());
            if (lines > 0) Runner.ChatLines(r.ChatLines(lines));
        }

        /// <summary>
        /// Writes a timestamped copy and overwrites join-latest.txt with WriteAtomic, then prunes
        /// join and friend-manifest files to keep each.
        /// </summary>
        private static void WriteJoinFiles(string name, string text, int keep)
        {
            try
            {
                Directory.CreateDirectory(Plugin.OutDir);
                string stamped = "join-" + Util.Stamp(DateTime.Now) + "-" + Util.SafeName(name) + ".txt";
                File.WriteAllText(Path.Combine(Plugin.OutDir, stamped), text);
                Files.WriteAtomic(Path.Combine(Plugin.OutDir, "join-latest.txt"), text);
                Files.Prune(Plugin.OutDir, "join-", ".txt", keep, null);
                Files.Prune(Plugin.OutDir, "friend-manifest-", ".txt", keep, null);
            }
            catch (Exception e) { Worker.Warn("Couldn't write the join report: " + e.Message); }
        }

        // No comparison possible: still write a small report with the stage 0 result and the
        // NetSyncGuard repairs logged during this join.
        private static void WriteFailedReport(HostSession s, string why)
        {
            // Builds the text now while the session is at hand; only the file writing goes to the
            // worker.
            string name = NameOf(s.ClientId);
            StringBuilder sb = new StringBuilder();
            sb.Append("PackCheck ").Append(Plugin.Version).Append(" join report, ")
              .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(" (local time)\n");
            sb.Append("Client: ").Append(name).Append(" (client id ").Append(s.ClientId).Append(")\n");
            sb.Append("Result: NOT COMPARED. ").Append(why).Append('\n');
            sb.Append("\n== Join fingerprint (stage 0)\n").Append(Stage0Text(s)).Append('\n');
            AppendRepairs(sb, LogWatch.Since(s.NsgIndex));
            sb.Append("\nFor more, check BepInEx/LogOutput.log on both PCs around this time.\n");
            string text = sb.ToString();
            int keep = Plugin.KeepFiles.Value;
            // KeepFiles is read here and passed to the job.
            Worker.Enqueue("join: failed report", () => WriteJoinFiles(name, text, keep));
        }

        // The NetSyncGuard section of a join report, failed or full.
        internal static void AppendRepairs(StringBuilder sb, List<string> nsg)
        {
            // Shared by failed and full reports; an empty list still prints a line saying no
            // repairs were logged.
            sb.Append("\n== NetSyncGuard during this join\n");
            if (nsg.Count == 0) sb.Append("No repairs logged.\n");
            else
            {
                sb.Append("NetSyncGuard repaired ").Append(nsg.Count).Append(" object(s):\n");
                foreach (string l in nsg) sb.Append("  ").Append(l).Append('\n');
            }
        }

        /// <summary>
        /// Null Stage0 means no approval was recorded for this client before its session opened.
        /// </summary>
        private static string Stage0Text(HostSession s)
        {
            Stage0Info i = s.Stage0;
            if (i == null) return "No join request seen for this client (joined before PackCheck was listening?).";
            StringBuilder b = new StringBuilder();
            b.Append(i.Result);
            if (!i.Approved) b.Append(" The game refused the join: ").Append(i.Reason);
            if (i.SteamId != "") b.Append(" (Steam id ").Append(i.SteamId).Append(")");
            return b.ToString();
        }

        /// <summary>
        /// Encodes, splits and queues one message; bytesOut is passed by ref so the session's
        /// counter grows by each chunk's length.
        /// </summary>
        private static void Send(string name, byte type, ulong target, uint session, string text, ref long bytesOut)
        {
            byte[] raw = Protocol.Encode(text, out bool gz);
            foreach (byte[] c in Protocol.Split(type, gz, session, raw, Plugin.ChunkKB.Value * 1024))
            {
                Out.Enqueue(new Outgoing { Name = name, Target = target, Data = c });
                bytesOut += c.Length;
            }
        }

        /// <summary>
        /// One queued chunk: channel name, target client id and the bytes to send.
        /// </summary>
        private struct Outgoing { public string Name; public ulong Target; public byte[] Data; }
        /// <summary>
        /// Shared by host and client paths; only Tick drains it, and it is filtered on disconnect
        /// or send failure.
        /// </summary>
        private static readonly Queue<Outgoing> Out = new Queue<Outgoing>();

        // ------------------------------------------------------------------ session start / stage 0

        private static HostSession NewSession(ulong clientId)
        {
            Stage0.TryGetValue(clientId, out Stage0Info s0); // moves into the session (evidence for the report)
            Stage0.Remove(clientId);
            HostSession s = new HostSession
            {
                ClientId = clientId,
                ConnectedAt = Time.realtimeSinceStartup,
                Stage0 = s0,
                NsgIndex = s0 != null ? s0.NsgIndex : LogWatch.Count,
                NoPackCheck = s0 != null && s0.SteamMode && !s0.HasPc
            };
            // Replaces any existing session for this id.
            Hosted[clientId] = s;
            return s;
        }

        // host: a client connected, open its session
        private static void OnClientConnected(ulong clientId)
        {
            // The host does not open a session for itself, and nothing opens while CheckOnJoin is
            // off.
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer || clientId == nm.LocalClientId || !Plugin.CheckOnJoin.Value) return;
                NewSession(clientId);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Client connected handler: " + e.Message); }
        }

        /// <summary>
        /// On a client, this only resets the join clock; on the host, it clears the client's
        /// partial chunks, queued chunks and session.
        /// </summary>
        private static void OnClientDisconnect(ulong clientId)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null) return;
                if (!nm.IsServer)
                {
                    // The next connection then starts a new attempt with a fresh session id.
                    if (clientId == nm.LocalClientId) { _joinedAt = -1f; _helloSent = false; }
                    return;
                }
                // Partial chunks from the departed client are discarded.
                Re.Forget(clientId);
                if (Out.Count > 0)
                {
                    List<Outgoing> keep = Out.Where(x => x.Target != clientId).ToList();
                    Out.Clear();
                    foreach (Outgoing o in keep) Out.Enqueue(o);
                }
                if (Hosted.TryGetValue(clientId, out HostSession s))
                {
                    // A failed report is written only if no report or announcement was made yet.
                    if (!s.Reported && !s.Announced && Plugin.CheckOnJoin.Value)
                    {
                        Plugin.Log.LogInfo("Client " + clientId + " disconnected before the pack check finished (" + s.State + ").");
                        WriteFailedReport(s, "Disconnected before the check finished (state " + s.State +
                                             "). If the join failed while loading, the stage 0 result and NetSyncGuard repairs below may help.");
                    }
                    Hosted.Remove(clientId);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Client disconnect handler: " + e.Message); }
        }

        // host: the game's join approval result; payload is the client's connection data (if any).
        internal static void OnApproval(ulong clientId, byte[] payload, bool approved, string reason)
        {
            // Records stage 0 evidence from the join approval and, when the game refused, writes a
            // failed report at once.
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || clientId == nm.LocalClientId) return;
            // Example payload "x,123,PC1:abc" splits into three fields: Steam mode, Steam id
            // "123", fingerprint "abc".
            string pay = payload != null ? Encoding.ASCII.GetString(payload) : "";
            string[] bits = pay.Split(',');
            Stage0Info s = new Stage0Info
            {
                Time = Time.realtimeSinceStartup,
                NsgIndex = LogWatch.Count,
                Approved = approved,
                Reason = reason ?? ""
            };
            s.SteamMode = bits.Length >= 2; // more than one field: Steam join, the second is the Steam id
            if (bits.Length >= 2) s.SteamId = bits[1];
            foreach (string b in bits)
                if (b.StartsWith("PC1:", StringComparison.Ordinal)) { s.HasPc = true; s.Fingerprint = b.Substring(4); }
            string mine = Core.Fingerprint;
            // Checked in order: no fingerprint, theirs pending, ours pending, equal, different.
            if (!s.HasPc) s.Result = s.SteamMode
                ? "No PackCheck fingerprint (not installed, or SendJoinFingerprint off)."
                : "LAN mode: no fingerprint is sent.";
            else if (s.Fingerprint == "pending") s.Result = "Their fingerprint was still pending (hashing not finished on their side).";
            else if (mine == "pending") s.Result = "Fingerprint " + s.Fingerprint + " received; yours was still pending.";
            else if (s.Fingerprint == mine) s.Result = "Fingerprint matches (" + mine + "): same game build and plugin builds.";
            else s.Result = "Fingerprint differs (you " + mine + ", them " + s.Fingerprint + "): game build or plugins differ.";
            // A later approval for the same id overwrites an earlier one.
            Stage0[clientId] = s;
            Plugin.Log.LogInfo("Join request from client " + clientId + ": " + s.Result +
                               (approved ? "" : " Join refused by the game: " + reason));
            if (!approved && Plugin.CheckOnJoin.Value)
            {
                // This session is never added to Hosted; it only carries the id and stage 0 data
                // into WriteFailedReport.
                HostSession phantom = new HostSession { ClientId = clientId, Stage0 = s, NsgIndex = s.NsgIndex };
                WriteFailedReport(phantom, "The game refused the join: " + reason);
            }
        }

        // ------------------------------------------------------------------ names / gui

        internal static string NameOf(ulong clientId)
        {
            // Tries the in-game username through the client-to-index map with bounds and null
            // checks; any exception falls through to the Steam id, then to the numeric id.
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor != null && sor.ClientPlayerList != null && sor.ClientPlayerList.TryGetValue(clientId, out int idx) &&
                    sor.allPlayerScripts != null && idx >= 0 && idx < sor.allPlayerScripts.Length &&
                    sor.allPlayerScripts[idx] != null)
                {
                    string u = sor.allPlayerScripts[idx].playerUsername;
                    if (!string.IsNullOrEmpty(u)) return Util.Plain(u, 32);
                }
            }
            catch { }
            if (Hosted.TryGetValue(clientId, out HostSession hs) && hs.Stage0 != null && hs.Stage0.SteamId != "")
                return "Steam " + hs.Stage0.SteamId;
            return "client " + clientId;
        }

        /// <summary>
        /// The local player's username, or "host" if there is no player or name yet.
        /// </summary>
        private static string LocalName()
        {
            try
            {
                GameNetcodeStuff.PlayerControllerB pc = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (pc != null && !string.IsNullOrEmpty(pc.playerUsername)) return Util.Plain(pc.playerUsername, 32);
            }
            catch { }
            return "host";
        }

        // Report key: the host reshows the last report and re-asks the friend if hashes were pending;
        // a client reshows the host's verdict.
        internal static void RepeatOrRerun()
        {
            // Host: replay the last report, and re-ask the client if hashes were pending. Client:
            // replay the host's verdict.
            NetworkManager nm = NetworkManager.Singleton;
            bool host = nm != null && nm.IsListening && nm.IsServer;
            if (host && LastReport != null)
            {
                ShowSummary(LastReport, Math.Max(1, Plugin.ChatLines.Value));
                // Sends an A request under the existing session id and restarts the hello clock,
                // so the normal hello timeout applies to the rerun.
                if (LastReport.HostPending || LastReport.ClientPending)
                {
                    if (Hosted.TryGetValue(LastReportClient, out HostSession s))
                    {
                        Runner.Chat("Re-running the check with " + NameOf(s.ClientId) + "...");
                        Send(RequestMsg, Protocol.Request, s.ClientId, s.SessionId, "A\n", ref s.BytesOut);
                        s.State = HState.WaitingHello;
                        s.ConnectedAt = Time.realtimeSinceStartup;
                    }
                }
                return;
            }
            if (!host && LastVerdict != null)
            {
                Runner.ChatLines(LastVerdict.Select(l => "Host's check: " + l));
                return;
            }
            // Runner.Chat returns false when chat could not be used, and the message then goes to
            // the log.
            if (!Runner.Chat(host ? "No join report yet." : "No join report here: the host makes the report (ShowReportWhenClient shows it on your side)."))
                Plugin.Log.LogInfo("No join report yet.");
        }
    }
}
