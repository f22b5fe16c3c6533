// Stand-in for the instrument's RPC library (shared memory replaced by loopback TCP). Not the real library.
//
// A transport is a loopback TCP port (connectId; 0 = any free port, bound when the server is made and
// reported as the service's commId). A call is a method name and its arguments, sent as a length-prefixed
// BinaryFormatter message; the server invokes the method of that name on its dispatch object by reflection
// and replies with the return value and every argument (out values and filled buffers). Calls wait for
// their reply without a timeout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace Agilent.SS.Host.Compact.Rpc
{
    public interface IRpcTransport
    {
        bool ClientOpen();
    }

    /// <summary>
    /// Loopback TCP on port connectId. A server listens on it; a client connects to it in ClientOpen.
    /// </summary>
    public class SocketRpcTransport : IRpcTransport
    {
        private readonly string m_address;
        private readonly int m_port;
        private TcpListener m_listener;
        private TcpClient m_client;
        private string m_peerAddress;

        public SocketRpcTransport(int connectId) : this("127.0.0.1", connectId) { }

        public SocketRpcTransport(string ipAddress, int connectId)
        {
            m_address = ipAddress;
            m_port = connectId;
        }

        /// <summary>Connects to the server's port; false when nothing listens there.</summary>
        public bool ClientOpen()
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(m_address, m_port);
            }
            catch (SocketException)
            {
                client.Close();
                return false;
            }
            client.NoDelay = true;
            m_client = client;
            return true;
        }

        /// <summary>The address of the connected peer (the last client accepted); null before any.</summary>
        public string GetClientIPAddress()
        {
            return m_peerAddress;
        }

        internal int Listen()
        {
            m_listener = new TcpListener(IPAddress.Loopback, m_port);
            // Mono's ReuseAddress also sets SO_REUSEPORT on Linux, which lets a second harness share the port.
            // Only SO_REUSEADDR is set, so a port still in TIME_WAIT can be bound again at once.
            int on = 1;
            setsockopt(m_listener.Server.Handle, SOL_SOCKET, SO_REUSEADDR, ref on, sizeof(int));
            m_listener.Start();
            return ((IPEndPoint)m_listener.LocalEndpoint).Port;
        }

        const int SOL_SOCKET = 1, SO_REUSEADDR = 2;

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int setsockopt(IntPtr socket, int level, int name, ref int value, int length);

        internal TcpClient Accept()
        {
            TcpClient client = m_listener.AcceptTcpClient();
            client.NoDelay = true;
            m_peerAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            return client;
        }

        internal void StopListening()
        {
            m_listener.Stop();
        }

        internal Stream ClientStream
        {
            get
            {
                if (m_client == null) throw new InvalidOperationException("RPC transport is not open");
                return m_client.GetStream();
            }
        }

        internal void ClientClose()
        {
            if (m_client != null) m_client.Close();
            m_client = null;
        }
    }

    /// <summary>Stands in for shared memory: the same loopback TCP connection on port connectId.</summary>
    public class SharedMemoryRpcTransport : SocketRpcTransport
    {
        public SharedMemoryRpcTransport(int connectId) : base(connectId) { }
    }

    /// <summary>Length-prefixed BinaryFormatter messages.</summary>
    internal static class RpcWire
    {
        internal static void Write(Stream stream, object message)
        {
            MemoryStream body = new MemoryStream();
            new BinaryFormatter().Serialize(body, message);
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((int)body.Length);
            writer.Write(body.GetBuffer(), 0, (int)body.Length);
            writer.Flush();
        }

        internal static object Read(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            int length = reader.ReadInt32();
            byte[] body = reader.ReadBytes(length);
            if (body.Length < length) throw new EndOfStreamException();
            return new BinaryFormatter().Deserialize(new MemoryStream(body));
        }
    }

    public interface ICoreRpcDispatch { }

    public interface ICalTestRpcDispatch { }

    /// <summary>
    /// Serves the public methods of a dispatch object. Registered (name, revision, commId) from construction
    /// until stop.
    /// </summary>
    public class RpcServer
    {
        private static readonly List<RpcServer> s_services = new List<RpcServer>();

        private readonly string m_name;
        private readonly int m_revision;
        private readonly object m_dispatch;
        private readonly SocketRpcTransport m_transport;
        private readonly int m_commId;
        private readonly List<TcpClient> m_connections = new List<TcpClient>();
        private readonly ManualResetEvent m_done = new ManualResetEvent(false);
        private bool m_stopped = false;

        public RpcServer(string name, int revision, object dispatch, IRpcTransport transport)
        {
            m_name = name;
            m_revision = revision;
            m_dispatch = dispatch;
            m_transport = (SocketRpcTransport)transport;
            m_commId = m_transport.Listen();
            lock (s_services) s_services.Add(this);
        }

        public int getRevision()
        {
            return m_revision;
        }

        /// <summary>The port the server listens on.</summary>
        public int getCommId()
        {
            return m_commId;
        }

        public static int GetServiceCount()
        {
            lock (s_services) return s_services.Count;
        }

        public static bool GetServiceData(int index, ref string name, ref int revision, ref int commId)
        {
            lock (s_services)
            {
                if (index < 0 || index >= s_services.Count) return false;
                RpcServer server = s_services[index];
                name = server.m_name;
                revision = server.m_revision;
                commId = server.m_commId;
                return true;
            }
        }

        /// <summary>
        /// Accepts connections (each served on its own thread) until stop; returns when every connection has
        /// ended.
        /// </summary>
        public void serviceThread()
        {
            List<Thread> threads = new List<Thread>();
            while (true)
            {
                TcpClient connection;
                try
                {
                    connection = m_transport.Accept();
                }
                catch (Exception) // the listener was stopped
                {
                    break;
                }
                lock (m_connections)
                {
                    if (m_stopped)
                    {
                        connection.Close();
                        break;
                    }
                    m_connections.Add(connection);
                }
                Thread thread = new Thread(() => Serve(connection));
                threads.Add(thread);
                thread.Start();
            }
            foreach (Thread thread in threads) thread.Join();
            m_done.Set();
        }

        /// <summary>
        /// Unregisters, stops listening and ends every connection after its current call (the reply is still
        /// sent). With wait, returns when serviceThread has returned.
        /// </summary>
        public void stop(bool wait)
        {
            lock (s_services) s_services.Remove(this);
            lock (m_connections)
            {
                if (!m_stopped)
                {
                    m_stopped = true;
                    m_transport.StopListening();
                    foreach (TcpClient connection in m_connections)
                    {
                        try { connection.Client.Shutdown(SocketShutdown.Receive); }
                        catch (SocketException) { }
                    }
                }
            }
            if (wait) m_done.WaitOne();
        }

        private void Serve(TcpClient connection)
        {
            try
            {
                Stream stream = connection.GetStream();
                while (true)
                {
                    object[] call = (object[])RpcWire.Read(stream);
                    string method = (string)call[0];
                    object[] args = (object[])call[1];
                    object result = Dispatch(method, args);
                    RpcWire.Write(stream, new object[] { result, args });
                }
            }
            catch (IOException) { }            // the client closed the connection, or stop ended it
            catch (ObjectDisposedException) { }
            lock (m_connections) m_connections.Remove(connection);
            connection.Close();
        }

        private object Dispatch(string method, object[] args)
        {
            try
            {
                MethodInfo info = m_dispatch.GetType().GetMethod(method);
                if (info == null) throw new MissingMethodException(m_dispatch.GetType().Name, method);
                return info.Invoke(m_dispatch, args);
            }
            catch (Exception e)
            {
                Exception cause = (e is TargetInvocationException && e.InnerException != null) ? e.InnerException : e;
                Console.WriteLine("RPC {0}.{1} failed: {2}", m_name, method, cause);
                return false;
            }
        }
    }

    public class CoreRpcServer : RpcServer
    {
        public const int Revision = 1;

        public CoreRpcServer(ICoreRpcDispatch dispatch, IRpcTransport transport)
            : base("Core", Revision, dispatch, transport) { }
    }

    public class CalTestRpcServer : RpcServer
    {
        public const int Revision = 1;

        public CalTestRpcServer(ICalTestRpcDispatch dispatch, IRpcTransport transport)
            : base("CalTest", Revision, dispatch, transport) { }
    }

    /// <summary>
    /// Calls a server by method name. The transport is opened with its ClientOpen; calls from several threads
    /// take turns.
    /// </summary>
    public class RpcClient
    {
        private readonly SocketRpcTransport m_transport;
        private readonly int m_revision;
        private readonly object m_lock = new object();

        public RpcClient(IRpcTransport transport, int revision)
        {
            m_transport = (SocketRpcTransport)transport;
            m_revision = revision;
        }

        /// <summary>The revision of the service this client is built for.</summary>
        public int getRevision()
        {
            return m_revision;
        }

        /// <summary>
        /// Calls method with args and waits for the reply. Out values come back in args; an array argument
        /// (a buffer) is filled in place.
        /// </summary>
        public object Call(string method, object[] args)
        {
            lock (m_lock)
            {
                Stream stream = m_transport.ClientStream;
                RpcWire.Write(stream, new object[] { method, args });
                object[] reply = (object[])RpcWire.Read(stream);
                object[] replyArgs = (object[])reply[1];
                for (int i = 0; i < args.Length; i++)
                {
                    Array sent = args[i] as Array;
                    Array back = replyArgs[i] as Array;
                    if (sent != null && back != null && sent.Length == back.Length)
                        Array.Copy(back, sent, sent.Length);
                    else
                        args[i] = replyArgs[i];
                }
                return reply[0];
            }
        }

        public void Dispose()
        {
            lock (m_lock) m_transport.ClientClose();
        }
    }

    /// <summary>The calls the harness makes on the firmware's CalTestSupport service.</summary>
    public class CalTestSupportRpcClient : RpcClient
    {
        public const int Revision = 1;

        public CalTestSupportRpcClient(IRpcTransport transport) : base(transport, Revision) { }

        public void ReportStatus(int status)
        {
            Call("ReportStatus", new object[] { status });
        }

        public void OpenLog(byte[] fileName, int fileNameLength, bool append, out bool success)
        {
            object[] a = { fileName, fileNameLength, append, false };
            Call("OpenLog", a);
            success = (bool)a[3];
        }

        public void CloseLog(out bool success)
        {
            object[] a = { false };
            Call("CloseLog", a);
            success = (bool)a[0];
        }

        public void WriteLog(byte[] text, int textLength, out bool success)
        {
            object[] a = { text, textLength, false };
            Call("WriteLog", a);
            success = (bool)a[2];
        }

        public void OpenRecord(int operationId, out bool success)
        {
            object[] a = { operationId, false };
            Call("OpenRecord", a);
            success = (bool)a[1];
        }

        public void CloseRecord(int operationId, int status, out bool success)
        {
            object[] a = { operationId, status, false };
            Call("CloseRecord", a);
            success = (bool)a[2];
        }

        public void WriteRecord(int operationId, byte[] text, int textLength, out bool success)
        {
            object[] a = { operationId, text, textLength, false };
            Call("WriteRecord", a);
            success = (bool)a[3];
        }

        public void WriteRecordWithLimits(int operationId, byte[] condition, int conditionLength, double datum,
            double lowerLimit, double upperLimit, out bool success)
        {
            object[] a = { operationId, condition, conditionLength, datum, lowerLimit, upperLimit, false };
            Call("WriteRecordWithLimits", a);
            success = (bool)a[6];
        }

        public void WriteSCPI(byte[] command, int commandLength, out bool success)
        {
            object[] a = { command, commandLength, false };
            Call("WriteSCPI", a);
            success = (bool)a[2];
        }

        /// <summary>The DUT's answer to its last query.</summary>
        public void ReadSCPI(int bufSize, byte[] buf, out int numReturned, out bool success)
        {
            object[] a = { bufSize, buf, 0, false };
            Call("ReadSCPI", a);
            numReturned = (int)a[2];
            success = (bool)a[3];
        }

        public void WriteInstrumentSCPI(int instType, byte[] command, int commandLength, out bool success)
        {
            object[] a = { instType, command, commandLength, false };
            Call("WriteInstrumentSCPI", a);
            success = (bool)a[3];
        }

        public void ReadInstrumentSCPI(int instType, int bufSize, byte[] buf, out int numReturned, out bool success)
        {
            object[] a = { instType, bufSize, buf, 0, false };
            Call("ReadInstrumentSCPI", a);
            numReturned = (int)a[3];
            success = (bool)a[4];
        }

        /// <summary>Ends that instrument's session; its next command opens it again.</summary>
        public void DisconnectInstrument(int instType, out bool success)
        {
            object[] a = { instType, false };
            Call("DisconnectInstrument", a);
            success = (bool)a[1];
        }

        public void CheckAbortCondition(out bool abortRequested)
        {
            object[] a = { false };
            Call("CheckAbortCondition", a);
            abortRequested = (bool)a[0];
        }

        public void SetPercentComplete(int percent)
        {
            Call("SetPercentComplete", new object[] { percent });
        }

        public void ShowDialog(byte[] message, int messageLength, byte[] sk1, int sk1Length, byte[] sk2, int sk2Length,
            byte[] sk3, int sk3Length, byte[] sk4, int sk4Length, byte[] sk5, int sk5Length, out int choice)
        {
            object[] a = { message, messageLength, sk1, sk1Length, sk2, sk2Length, sk3, sk3Length, sk4, sk4Length,
                sk5, sk5Length, 0 };
            Call("ShowDialog", a);
            choice = (int)a[12];
        }
    }
}
