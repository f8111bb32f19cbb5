/*
 * Stand-in for the Photon PUN and Realtime client, not the client: PhotonNetwork's state, the
 * LoadBalancingClient, regions, RegionPinger, rooms, players and Hashtable, with the members that
 * the plug-in, the game and the lobby mod call. It speaks plain UDP to the cloud stand-in
 * (PhotonCloud): the name server at AppSettings.Server:Port answers the region list, and a region
 * server echoes each datagram after its own delay, so pings are real round trips.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using ExitGames.Client.Photon;
using Photon.Realtime;
namespace ExitGames.Client.Photon {
    public enum ConnectionProtocol { Udp }
    /// <summary>
    /// A missing key reads as null.
    /// </summary>
    public class Hashtable : Dictionary<object, object> {
        public new object this[object key] {
            get { object value; return TryGetValue(key, out value) ? value : null; }
            set { base[key] = value; }
        }
    }
}
namespace Photon.Realtime {
    public enum DisconnectCause { None, DisconnectByClientLogic }
    public class AppSettings {
        public string AppIdRealtime, AppVersion, FixedRegion, Server;
        public int Port;
        public AppSettings CopyTo(AppSettings target) {
            foreach (FieldInfo field in typeof(AppSettings).GetFields()) field.SetValue(target, field.GetValue(this));
            return target;
        }
    }
    public class Region {
        public string Code, HostAndPort;
        public int Ping;
        public Region(string code, string address) { Code = code; HostAndPort = address; }
    }
    public class RegionHandler {
        public List<Region> EnabledRegions = new List<Region>();
        public bool IsPinging;
        /// <summary>
        /// Reads the name server's answer, "code=host:port;...".
        /// </summary>
        internal static RegionHandler Parse(string list) {
            RegionHandler handler = new RegionHandler();
            foreach (string pair in list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] parts = pair.Split('=');
                handler.EnabledRegions.Add(new Region(parts[0], parts[1]));
            }
            return handler;
        }
    }
    public class RegionPinger {
        /// <summary>
        /// The ping given to a region that did not answer within this many milliseconds.
        /// </summary>
        public static int PingWhenFailed = 2000;
        readonly Region region;
        readonly Action<Region> onDone;
        volatile bool done;
        public bool Done { get { return done; } }
        public RegionPinger(Region region, Action<Region> onDoneCallback) { this.region = region; onDone = onDoneCallback; }
        public bool Start() {
            IPEndPoint target = Udp.Parse(region.HostAndPort);
            Udp.Run(() => {
                region.Ping = Udp.Time(target, PingWhenFailed) ?? PingWhenFailed;
                done = true;
                onDone(region);
                return 0;
            });
            return true;
        }
    }
    static class Udp {
        /// <summary>
        /// Runs a blocking exchange on its own thread, so the pool stays free for the servers.
        /// </summary>
        internal static Task<T> Run<T>(Func<T> work) { return Task.Factory.StartNew(work, TaskCreationOptions.LongRunning); }
        internal static IPEndPoint Parse(string hostAndPort) {
            int colon = hostAndPort.LastIndexOf(':');
            return new IPEndPoint(IPAddress.Parse(hostAndPort.Substring(0, colon)), int.Parse(hostAndPort.Substring(colon + 1)));
        }
        /// <summary>
        /// Sends one datagram and waits for the answer; null when none comes within timeout ms.
        /// </summary>
        internal static string Exchange(IPEndPoint target, string message, int timeout) {
            using (UdpClient client = new UdpClient(target.AddressFamily)) {
                client.Client.ReceiveTimeout = timeout;
                byte[] data = Encoding.UTF8.GetBytes(message);
                IPEndPoint from = null;
                try {
                    client.Send(data, data.Length, target);
                    return Encoding.UTF8.GetString(client.Receive(ref from));
                } catch (SocketException) {
                    return null;
                }
            }
        }
        /// <summary>
        /// The round trip in whole milliseconds, at least 1, or null without an answer.
        /// </summary>
        internal static int? Time(IPEndPoint target, int timeout) {
            Stopwatch clock = Stopwatch.StartNew();
            if (Exchange(target, "ping", timeout) == null) return null;
            return Math.Max(1, (int)clock.ElapsedMilliseconds);
        }
    }
    public class LoadBalancingClient {
        public string AppId, AppVersion, CloudRegion;
        public RegionHandler RegionHandler;
        public bool IsConnected { get; private set; }
        internal int ping;
        Task<string> regions;
        public LoadBalancingClient(ConnectionProtocol protocol = ConnectionProtocol.Udp) { }
        static IPEndPoint NameServer() {
            AppSettings settings = Photon.Pun.PhotonNetwork.PhotonServerSettings.AppSettings;
            return string.IsNullOrEmpty(settings.Server) ? null : new IPEndPoint(IPAddress.Parse(settings.Server), settings.Port);
        }
        /// <summary>
        /// Asks the name server for the region list; Service picks up the answer.
        /// </summary>
        public bool ConnectToNameServer() {
            IPEndPoint server = NameServer();
            if (server == null || string.IsNullOrEmpty(AppId)) return false;
            string appId = AppId;
            regions = Udp.Run(() => Udp.Exchange(server, appId, 10000));
            IsConnected = true;
            return true;
        }
        public void Service() {
            if (regions == null || !regions.IsCompleted) return;
            if (regions.Result != null) RegionHandler = RegionHandler.Parse(regions.Result);
            regions = null;
        }
        /// <summary>
        /// Connects to the region that settings fix, else to the first one, and measures its ping.
        /// </summary>
        internal bool Connect(AppSettings settings) {
            AppId = settings.AppIdRealtime; AppVersion = settings.AppVersion;
            IPEndPoint server = NameServer();
            string list = server == null || string.IsNullOrEmpty(AppId) ? null : Udp.Exchange(server, AppId, 2000);
            if (list == null) return false;
            RegionHandler = RegionHandler.Parse(list);
            Region region = string.IsNullOrEmpty(settings.FixedRegion) ? RegionHandler.EnabledRegions[0] : RegionHandler.EnabledRegions.Find(r => r.Code == settings.FixedRegion);
            int? time = region == null ? null : Udp.Time(Udp.Parse(region.HostAndPort), RegionPinger.PingWhenFailed);
            if (time == null) return false;
            ping = time.Value; CloudRegion = region.Code; IsConnected = true;
            return true;
        }
        public void Disconnect(DisconnectCause cause = DisconnectCause.DisconnectByClientLogic) {
            regions = null; CloudRegion = null; IsConnected = false;
        }
    }
    public class Player {
        public int ActorNumber;
        public string NickName;
        public bool IsLocal, IsInactive;
        public Hashtable CustomProperties = new Hashtable();
        public Player(int actorNumber, string nickName, bool isLocal) { ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal; }
        /// <summary>
        /// Stores the values; only in a room are they sent, which the true result tells.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) {
            foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            return Pun.PhotonNetwork.InRoom;
        }
    }
    public class Room {
        public string Name;
        public int MasterClientId;
        public Dictionary<int, Player> Players = new Dictionary<int, Player>();
    }
}
namespace Photon.Pun {
    public class ServerSettings : UnityEngine.Object {
        public AppSettings AppSettings = new AppSettings();
    }
    public static class PhotonNetwork {
        public static ServerSettings PhotonServerSettings = new ServerSettings();
        public static LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static Player LocalPlayer = new Player(1, "", true);
        public static Room CurrentRoom;
        public static bool OfflineMode;
        public static bool IsConnected { get { return NetworkingClient.IsConnected; } }
        public static bool IsConnectedAndReady { get { return NetworkingClient.CloudRegion != null; } }
        public static bool InRoom { get { return CurrentRoom != null; } }
        public static bool IsMasterClient { get { return InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber; } }
        public static string CloudRegion { get { return NetworkingClient.CloudRegion; } }
        public static int GetPing() { return NetworkingClient.ping; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ConnectUsingSettings(AppSettings appSettings, bool startInOfflineMode = false) {
            return NetworkingClient.Connect(appSettings);
        }
        public static void Disconnect() {
            CurrentRoom = null;
            NetworkingClient.Disconnect();
        }
        /// <summary>
        /// The creator of a room is its master client.
        /// </summary>
        public static bool CreateRoom(string roomName) {
            if (!IsConnectedAndReady || InRoom) return false;
            CurrentRoom = new Room { Name = roomName, MasterClientId = LocalPlayer.ActorNumber };
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            return true;
        }
    }
}
