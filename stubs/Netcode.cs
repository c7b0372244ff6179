// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections: a host that
// listens on the loopback address and a port, clients that connect to it, and named messages
// between them. Received messages are handled on the main thread in NetworkManager.Update.
// Only named messages cross; the game's own state sync is not rebuilt.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        private int position;

        public FastBufferWriter(int size, Collections.Allocator allocator)
        {
            buffer = new byte[size];
            position = 0;
        }

        private void Put(byte[] bytes)
        {
            if (position + bytes.Length > buffer.Length)
                throw new OverflowException($"Writing {bytes.Length} bytes past the end of a {buffer.Length}-byte buffer.");
            Array.Copy(bytes, 0, buffer, position, bytes.Length);
            position += bytes.Length;
        }

        public void WriteValueSafe(byte value) => Put(new[] { value });
        public void WriteValueSafe(bool value) => Put(new[] { value ? (byte)1 : (byte)0 });
        public void WriteValueSafe(int value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(float value) => Put(BitConverter.GetBytes(value));

        public void WriteValueSafe(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            WriteValueSafe(bytes.Length);
            Put(bytes);
        }

        public byte[] ToArray() => buffer.Take(position).ToArray();
        /// <summary>
        /// Does nothing, since the buffer is a managed array. Netcode's writer frees native memory
        /// here, and using it afterwards is an error there.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] data;
        private int position;

        public FastBufferReader(byte[] data)
        {
            this.data = data;
            position = 0;
        }

        private byte[] Take(int n)
        {
            if (n < 0 || position + n > data.Length) throw new OverflowException("Reading past the end of the message.");
            var bytes = new byte[n];
            Array.Copy(data, position, bytes, 0, n);
            position += n;
            return bytes;
        }

        public void ReadValueSafe(out byte value) => value = Take(1)[0];
        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;
        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4), 0);
        public void ReadValueSafe(out float value) => value = BitConverter.ToSingle(Take(4), 0);

        public void ReadValueSafe(out string value)
        {
            ReadValueSafe(out int length);
            value = Encoding.UTF8.GetString(Take(length));
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// The delivery argument is ignored, and every message goes over TCP, reliable and in
        /// order. Netcode chooses the transport channel from it.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery) =>
            manager.Send(clientId, name, writer.ToArray());

        public void SendNamedMessageToAll(string name, FastBufferWriter writer, NetworkDelivery delivery)
        {
            foreach (ulong id in manager.ConnectedClientsIds.ToList()) manager.Send(id, name, writer.ToArray());
        }

        /// <summary>A process without a handler for the name drops the message, as a peer without the mod does.</summary>
        internal void Deliver(ulong sender, string name, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data));
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong OwnerClientId;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }
        /// <summary>
        /// Only sets the flag. Netcode's Spawn also registers the object and replicates it to
        /// clients.
        /// </summary>
        public void Spawn() => IsSpawned = true;

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsHost => IsServer;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>
        /// Also readable on a client here, where it holds just that client's own id. Netcode throws
        /// when a client reads ConnectedClientsIds.
        /// </summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        /// <summary>
        /// Only the host raises this, and only for joining clients. Netcode also raises it on a
        /// client for its own connection.
        /// </summary>
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private readonly List<ulong> connected = new List<ulong>();
        // Host: one stream per client; client: the server's stream under id 0.
        private readonly ConcurrentDictionary<ulong, NetworkStream> streams = new ConcurrentDictionary<ulong, NetworkStream>();
        private readonly Dictionary<ulong, string> clientNames = new Dictionary<ulong, string>();
        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        private TcpListener listener;
        private long nextClientId;

        private void Awake() => Singleton = this;

        /// <summary>The name a client gave when it connected (host only).</summary>
        public string ClientName(ulong clientId) => clientNames.TryGetValue(clientId, out var n) ? n : null;

        /// <summary>Hosts on the loopback address; port 0 picks a free port. Returns the port.</summary>
        public int StartHost(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            IsServer = IsListening = true;
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            connected.Add(ServerClientId);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Connects to a host on the loopback address and waits for the client id it assigns.</summary>
        public void StartClient(int port, string playerName)
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            var stream = tcp.GetStream();
            WriteFrame(stream, playerName, new byte[0]);
            var (_, idBytes) = ReadFrame(stream);
            LocalClientId = BitConverter.ToUInt64(idBytes, 0);
            streams[ServerClientId] = stream;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            connected.Add(LocalClientId);
            new Thread(() => ReadLoop(ServerClientId, stream)) { IsBackground = true }.Start();
        }

        public void Shutdown()
        {
            IsListening = IsServer = false;
            listener?.Stop();
            foreach (var s in streams.Values) s.Close();
            streams.Clear();
            connected.Clear();
        }

        private void OnDestroy() => Shutdown();

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var stream = listener.AcceptTcpClient().GetStream();
                    var (playerName, _) = ReadFrame(stream);
                    ulong id = (ulong)Interlocked.Increment(ref nextClientId);
                    WriteFrame(stream, "", BitConverter.GetBytes(id));
                    streams[id] = stream;
                    inbox.Enqueue(() =>
                    {
                        connected.Add(id);
                        clientNames[id] = playerName;
                        Debug($"client {id} ({playerName}) connected");
                        OnClientConnectedCallback?.Invoke(id);
                    });
                    new Thread(() => ReadLoop(id, stream)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        private void ReadLoop(ulong from, NetworkStream stream)
        {
            try
            {
                while (true)
                {
                    var (name, data) = ReadFrame(stream);
                    inbox.Enqueue(() => CustomMessagingManager?.Deliver(from, name, data));
                }
            }
            catch (Exception)
            {
                streams.TryRemove(from, out _);
                inbox.Enqueue(() =>
                {
                    if (IsServer)
                    {
                        connected.Remove(from);
                        Debug($"client {from} disconnected");
                        OnClientDisconnectCallback?.Invoke(from);
                    }
                    else if (IsListening)
                    {
                        Debug("disconnected from the host");
                        Shutdown();
                    }
                });
            }
        }

        /// <summary>Handles what arrived since the last frame, on the main thread.</summary>
        private void Update()
        {
            while (inbox.TryDequeue(out var action)) action();
        }

        internal void Send(ulong clientId, string name, byte[] data)
        {
            // A message to this process's own client is delivered locally.
            if (clientId == LocalClientId) { inbox.Enqueue(() => CustomMessagingManager.Deliver(LocalClientId, name, data)); return; }
            if (!IsListening) return;
            var target = IsServer ? clientId : ServerClientId;
            if (streams.TryGetValue(target, out var stream))
                lock (stream) WriteFrame(stream, name, data);
        }

        private static void WriteFrame(Stream s, string name, byte[] data)
        {
            var w = new BinaryWriter(s, Encoding.UTF8, true);
            w.Write(name);
            w.Write(data.Length);
            w.Write(data);
            w.Flush();
        }

        private static (string, byte[]) ReadFrame(Stream s)
        {
            var r = new BinaryReader(s, Encoding.UTF8, true);
            string name = r.ReadString();
            int length = r.ReadInt32();
            var data = r.ReadBytes(length);
            if (data.Length < length) throw new EndOfStreamException();
            return (name, data);
        }

        private static void Debug(string msg) => Console.WriteLine("[Info:Netcode] " + msg);
    }
}
