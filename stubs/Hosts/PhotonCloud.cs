/*
 * Stand-in for the Photon cloud (a game's server, not rebuilt): one UDP region server a region on
 * this machine, each echoing a datagram after its own delay or never, and a name server that
 * answers any request with the region list "code=host:port;...". The host starts it and points
 * AppSettings.Server and Port at NameServer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
namespace Photon.Realtime {
    public class PhotonCloud : IDisposable {
        readonly List<UdpClient> sockets = new List<UdpClient>();
        public readonly IPEndPoint NameServer;
        /// <summary>
        /// regions: each code with its answer delay in milliseconds, or null for never.
        /// </summary>
        public PhotonCloud(IEnumerable<KeyValuePair<string, int?>> regions) {
            List<string> list = new List<string>();
            foreach (var region in regions) {
                UdpClient server = Open();
                list.Add(region.Key + "=" + server.Client.LocalEndPoint);
                if (region.Value != null) Serve(server, region.Value.Value, data => data);
            }
            UdpClient names = Open();
            NameServer = (IPEndPoint)names.Client.LocalEndPoint;
            byte[] answer = Encoding.UTF8.GetBytes(string.Join(";", list));
            Serve(names, 0, data => answer);
        }
        UdpClient Open() {
            UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            sockets.Add(socket);
            return socket;
        }
        async void Serve(UdpClient socket, int delay, Func<byte[], byte[]> answer) {
            try {
                while (true) {
                    UdpReceiveResult request = await socket.ReceiveAsync();
                    byte[] reply = answer(request.Buffer);
                    var _ = Task.Delay(delay).ContinueWith(t => socket.Send(reply, reply.Length, request.RemoteEndPoint));
                }
            } catch (ObjectDisposedException) {
            } catch (SocketException) {
            }
        }
        public void Dispose() { foreach (UdpClient socket in sockets) socket.Dispose(); }
    }
}
