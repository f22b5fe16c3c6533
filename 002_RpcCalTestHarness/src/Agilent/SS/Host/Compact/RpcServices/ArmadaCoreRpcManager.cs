using System;
using System.Threading ;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.SS.Host.Compact.RpcServices ;


/*
    Sending a function pointer to a native method as the parameter of an RPC is not desirable. 
    Instead, we must setup a callback infrastructure.  One client and one server.  The server is in the RPC library.  
    This is the equivalent of an RPC out.
    The managed application implements the callback (acts just like a RPC function) which will receive the event.

    - A client opens a connection to the Core service, similar to connecting to SA, PS, Utility service.
    - During the open, the client gives its name and revision, and within the core code,
        RpcCommServices::ArmadaCoreRpcManager::CreateClient() creates the clients and adds them to a list.
    - At start up, the core service uses ArmadaCoreRpcDispatch::ConnectClient() to identify each client
        connection.  For each client, it verifies that the same client type and revision is available
        within the library.  We only need the core client to get this verification at startup.
        In a normal system, there is one "request" for each of the clients in this implementation.
        

*/

namespace Agilent.SS.Host.Compact.RpcServices
{
     /// <summary>
    ///  A C# test framework that utilizes native RPC's.  A native code implementation signals this manager upon
    ///  connect/disconnect of the remote application.  The manager spawns services for the remote application
    ///  to call.
    ///  
    ///  Clients created by the firmware are cached within this manager.  The cached library clients are 
    ///  identified by a simple list of names corresponding to their instantiation type (dsp, psd).
    ///  Why plural?  There may one day be a use-case for having more than one client for any given type.
    /// 
    ///  Since the Core Rpc is always running and only started by the firmware, we can count on the firmwares
    ///  version of RpcCommServices.dll matching the C# version of it.  This guarantee is NOT provided
    ///  for library clients and services.  As a result, we must query the remote clients for their revision
    ///  number and generate an error when the expected revision is not found.
    /// 
    ///  This class interacts heavily with ArmadaCoreRpcDispatch.
    /// </summary>
    ///
    ///  Call Start() to begin monitoring the connections.  When ALL clients have connected, the
    ///  ServiceStateChange() method is called with a value of true.  Each service pertaining to the remote core client is subsequently created.
    /// 
    ///  When the remote application closes any of the clients, ServiceStateChange() is called with a value
    ///  of false, signaling the manager to close down the connections.
    /// 
    ///  A call to ServiceStateChange() with a value of true signals the service is already up.  This value
    ///  cannot be false.  Instead, ServiceStateChange() will be called with a value of true upon disconnect.
    ///  This indirect signal is used to prevent core service activity upon disconnect and cleanup.

    /// <summary>
    /// Utility method to convert the ASCII null-terminated string within a byte array to 
    /// a managed .NET Framework string.
    /// </summary>
    /// <param name="byteArray">
    /// A byte[] array of bytes that contains a null-terminated ASCII string.
    /// </param>
    /// <returns>
    /// A .NET Framework string containing a reference to the input string.
    /// </returns>
    class RpcUtilities
    {
        /// <summary>
        /// Returns the ASCII bytes that come before the first zero. If the array has no zero at
        /// all, the result is the whole array.
        /// </summary>
        public static String ConvertBytesToString(byte[] byteArray)
        {
            // ASCII: 0x00 = Null
            int zeroIndex = Array.IndexOf(byteArray, (byte)0x00);
            if (zeroIndex < 0) zeroIndex=byteArray.Length;
            return System.Text.Encoding.ASCII.GetString(byteArray, 0, zeroIndex);
        }
    }


    /// <summary>
    /// The core function implementations.  
    /// 
    /// This class and any future derived classes should always be capable of functioning
    /// with an RpcDriverLib (or Armada) that is a different revision.  The design of the 
    /// services provided here and in derived classes must remain consistent regardless of 
    /// the firmware version particular to an instance of this Manager class.
    /// It should also support a new firmware/core deployment with older SA and PSD/DSP
    /// binaries.
    /// 
    /// If an incompatible change is required within these core functions, consider
    /// implementing them as APIs in the PsdClient class so that they can be easily
    /// queried and used internally.
    /// </summary>
    internal abstract class CoreRpcManager : ICoreRpcDispatch
    {
        #region ICoreRpcDispatch implementation

        /// <summary>
        /// Retrieves the major revision assigned to the core service.
        /// </summary>
        /// <param name="revision">Returns the service revision.</param>
        public bool GetServiceRevision(out int outRevision)
        {
            // m_coreServer is null until StartService runs.
            outRevision = m_coreServer.getRevision();
            return true;
        }

        /// <summary>
        /// Retrieves the number of available services.  This number can be used as the max-
        /// imum input to GetServiceData().
        /// </summary>
        /// <param name="outNumServices">The number of services available through this service.</param>
        /// <returns>True - success.</returns>
        public bool GetServiceCount(out int outNumServices)
        {
            outNumServices = RpcServer.GetServiceCount();
            return true;
        }

        /// <summary>
        /// This method retrieves service properties associated with an individual service.  In particular,
        /// the service name used for identification, revision, and connection port number.
        /// </summary>
        /// <param name="index">The index of the desired service.  Must be less than the value returned from GetServiceCount.</param>
        /// <param name="nameBufLen">The size of the name buffer in bytes.</param>
        /// <param name="nameBuf">An empty buffer that will be filled with a UTF8 encoded service name.
        /// The string is not guaranteed to be zero-terminated (C# String format) and the buffer is not zero-filled.</param>
        /// <param name="outRevision">Returns the service revision from the core firmware.</param>
        /// <param name="outCommId">Returns the connection port used to connect services.</param>
        /// <returns>True - success.</returns>
        public bool GetServiceData(int index, int nameBufLen, byte[] nameBuf, out int outRevision, out int outCommId)
        {
            bool success = false;
            outRevision = -1;
            outCommId = -1;

            // An index out of range returns false and leaves revision and commId at -1.
            if (index >= 0 && index < RpcServer.GetServiceCount())
            {
                String outName = "";
                if (RpcServer.GetServiceData(index, ref outName, ref outRevision, ref outCommId))
                {
                    byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(outName);
                    // The name is truncated to nameBufLen and is not terminated. Bytes beyond the
                    // copied length keep their previous contents.
                    int numRetBytes = (nameBytes.Length < nameBufLen) ? nameBytes.Length : nameBufLen;
                    Buffer.BlockCopy(nameBytes, 0, nameBuf, 0, numRetBytes);
                    success = true;
                }
            }

            return success;
        }


        /// <summary>
        /// 
        /// Upon connection with a library client (CD, PSD, EPSM), validate version number (if applicable).
        /// Upon connection with a firmware client (Core), creating and start corresponding host services.
        /// Upon connection with a firmware client,  queue the client for deletion.  Deleting the clients
        /// from the fast path was causing problems with the library and VS 6.
        /// </summary>
        /// <param name="name">The name of the client.</param>
        /// <param name="nameLen">The length of the name.<param>
        /// <param name="revision">The expected client revision.  This method will verify that an associated
        ///   client with the name passed in has a matching revision.</param>
        /// <param name="connectId">The CommId of the client.  This is used to distinguish a client of a given
        /// type from any others that may be instantiated.  (ex: PSD 1 is separate from PSD 2).</param>
        /// <param name="outSuccess">True when successful.  False otherwise</param>
        /// <param name="outClientRev">The revision of the client at the time of connect.</param>
        public bool ConnectClient(byte[] name, int nameLen, int revision, int connectId, out bool outSuccess, out int outClientRev)
        {
            // This method always returns true. The actual outcome is reported through outSuccess.
            bool success = true;
            System.Text.UTF8Encoding utf = new System.Text.UTF8Encoding();
            String tempName = utf.GetString(name, 0, nameLen);


            RpcClient client = CreateClient(tempName, revision, connectId,
                out outSuccess, out outClientRev);

            if ((client != null) && outSuccess)
            {
                // Only clients that opened successfully are queued, and StopClients later disposes
                // them.
                m_clientList.Enqueue(client);
            }
            return success;
        }

        /// <summary>
        /// Dispose of all RPC clients
        /// </summary>
        public bool StopClients()
        {
            bool success = true;

            // Every queued client is disposed and the queue is then emptied, so a second call does
            // nothing.
            foreach (RpcClient client in m_clientList)
            {
                client.Dispose();
            }
            m_clientList.Clear();

            return success;
        }

        /// <summary>
        /// Stop service from looping against ArmadaHardware
        /// </summary>
        public bool StopServices()
        {
            bool success = true;

            foreach (RpcServer server in m_serviceList)
            {
                server.stop(true);
            }
            m_serviceList.Clear();

            return success;
        }

        /// <summary>
        /// This is the core managed code implementation for ArmadaCoreRpcManager::ServiceStateChange in CommServices.cpp.   It is
        /// called when the remote client connects and disconnects.
        /// </summary>
        /// <param name="rpcAvailable">
        /// A value of true signals that all clients have connected and that services can be attached at this time.
        /// A value of false indicates that at least one of the clients has disconnected, requiring all services and 
        /// connections to be closed.
        ///
        /// The value cannot be false when this method is called.  Instead false is only indicated when this method is
        /// called with a value of true upon disconnect.  This indirection is necessary to prevent the firmware
        /// from receiving error messages estimated to be in the 1000s if we immediately try to issue RPC commands
        /// after a disconnect.
        /// </param>
        public bool ServiceStateChange(bool rpcAvailable)
        {
            bool success = true;

            // Ensure all services are available as soon as the core is ready

            PublishState(rpcAvailable);

            // Close all services, clients after the core is no longer needed.
            if (rpcAvailable)
            {
                WaitBootCompleted();
            }
            else
            {
                // Once the core server stops, coreServiceThread publishes false again after
                // serviceThread returns.
                m_coreServer.stop(false);
            }

            return success;
        }

        #endregion

        #region protected members
        /// <summary>
        /// The core server and its transport are created before CreateServices. With sockets, this
        /// is what records m_sockTransport for later client transports.
        /// </summary>
        protected void StartService(int connectId)
        {
            m_coreServer = new CoreRpcServer(this, CreateListeningTransport(connectId, true));
            CreateServices();

            Thread coreThread = new Thread( new ThreadStart(coreServiceThread) ) ;
            coreThread.Start() ;
        }
        // Utility methods for connection between core service and remote app.
        protected IRpcTransport CreateClientTransport(int connectId)
        {
            IRpcTransport retVal = null;

            // The firmware is server, so we can assume it has a local ip connection
            if (m_isUsingSockets)
            {
                // The client transport reuses the address of the core socket, so it depends on
                // StartService having run first.
                retVal = new SocketRpcTransport(m_sockTransport.GetClientIPAddress(), connectId);
            }
            else
            {
                retVal = new SharedMemoryRpcTransport(connectId);
            }
            return retVal;
        }

        protected IRpcTransport CreateServiceTransport(int connectId)
        {
            return CreateListeningTransport(connectId, false);
        }

        protected void RegisterService(RpcServer server)
        {
            m_serviceList.Enqueue(server);
        }
        #endregion

        #region private members

        /// <summary>
        /// Runs until the core server stops, then clears the server and publishes false. In
        /// Program, that publication ends Run.
        /// </summary>
        private void coreServiceThread()
        {
            m_coreServer.serviceThread();
            m_coreServer = null;
            PublishState(false);
        }

        abstract protected void PublishState(bool rpcAvailable) ;

        /// <summary>
        /// Inherited classes must implement these method to generate an RPC instance of the 
        /// remote clients.  These methods will dynamically cast the client driver into an 
        /// instance of the corresponding RPC and verify the revision.
        /// </summary>
        abstract protected RpcClient CreateClient(String name, int revision, int connectId,
            out bool outSuccess, out int outClientRev) ;

        // queue for communication identifiation and management
        private System.Collections.Generic.Queue<RpcClient> m_clientList = null;

        // queue for communication identifiation and management
        private System.Collections.Generic.Queue<RpcServer> m_serviceList = null;

        // create the remote end of various services - specific to platform
        abstract protected bool CreateServices();

        private IRpcTransport CreateListeningTransport(int connectId, bool isCore)
        {
            IRpcTransport retVal = null;

            if (m_isUsingSockets)
            {
                SocketRpcTransport socketTransport = new SocketRpcTransport(connectId);
                if (isCore)
                {
                    // Only the core transport is kept, because client transports take their
                    // address from it.
                    m_sockTransport = socketTransport;
                }
                retVal = socketTransport;
            }
            else
            {
                retVal = new SharedMemoryRpcTransport(connectId);
            }
            return retVal;
        }

        private SocketRpcTransport m_sockTransport = null;
        private bool m_isUsingSockets = false;
        private CoreRpcServer m_coreServer = null;

        abstract protected void WaitBootCompleted();

        #endregion

        public CoreRpcManager()
        {
            m_clientList = new System.Collections.Generic.Queue<RpcClient>();
            m_serviceList = new System.Collections.Generic.Queue<RpcServer>();
        }

        abstract public void Start();    // To be called in Debug_CmdEntry()
    } // class CoreRpcManager



    /// <summary>
    ///  A C# test framework that utilizes native RPC's.  A native code implementation signals this manager upon
    ///  connect/disconnect of the remote application.  The manager spawns services for the remote application
    ///  to call.
    ///  
    ///  Clients created by the firmware are cached within this manager.  The cached library clients are 
    ///  identified by a simple list of names corresponding to their instantiation type (dsp, psd).
    ///  Why plural?  There may one day be a use-case for having more than one client for any given type.
    /// 
    ///  Since the Core Rpc is always running and only started by the firmware, we can count on the firmwares
    ///  version of RpcCommServices.dll matching the C# version of it.  This guarantee is NOT provided
    ///  for library clients and services.  As a result, we must query the remote clients for their revision
    ///  number and generate an error when the expected revision is not found.
    /// 
    ///  This class interacts heavily with ArmadaCoreRpcDispatch.
    /// </summary>
    ///
    ///  Call Start() to begin monitoring the connections.  When ALL clients have connected, the
    ///  ServiceStateChange() method is called with a value of true.  Each service pertaining to the remote core client is subsequently created.
    /// 
    ///  When the remote application closes any of the clients, ServiceStateChange() is called with a value
    ///  of false, signaling the manager to close down the connections.
    /// 
    ///  A call to ServiceStateChange() with a value of true signals the service is already up.  This value
    ///  cannot be false.  Instead, ServiceStateChange() will be called with a value of true upon disconnect.
    ///  This indirect signal is used to prevent core service activity upon disconnect and cleanup.

    /// Signal objects listeners when a Core (attached) RPC state has changed.  All Factory Test classes
    /// utilizing this interface must conform to this delegate type
    class ArmadaCoreRpcManager : CoreRpcManager
    {
        public delegate void RpcAvailabilityHandler(bool isAvailable);
    
        /// <summary>
        /// This is the connection id the core service listens on.
        /// </summary>
        private const int CORE_RPC_SERVICE_PORT = 5977;

        public static event RpcAvailabilityHandler OnRpcAvailableChange;

        private System.Threading.EventWaitHandle m_bootComplete;

        public ArmadaCoreRpcManager()
            : base()
        {
            m_bootComplete = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        public override void Start()    // To be called in Debug_CmdEntry()
        {
            StartService(CORE_RPC_SERVICE_PORT);
        }

        public void SignalBootComplete()
        {
            m_bootComplete.Set();
        }


        /// <summary>
        /// created the test CalTestSupport remote procedures
        /// </summary>
        protected override bool CreateServices()
        {
            bool success = true;

            RpcServer testCaltestRpc = new CalTestRpcServer(new RpcCalTestHarness.HostCalTestRpcDispatch(),
                CreateServiceTransport(0));
            RegisterService(testCaltestRpc);
            // Each service gets its own thread, so that CreateServices can return while the
            // service runs.
            new Thread(testCaltestRpc.serviceThread).Start();

            return success;
        }


        protected override void PublishState(bool rpcAvailable)
        {
            // Throws NullReferenceException if no handler has been subscribed.
            OnRpcAvailableChange(rpcAvailable);
        }


        protected override void WaitBootCompleted()
        {
            m_bootComplete.WaitOne();
        }


        protected override RpcClient CreateClient(String name, int revision, int connectId,
            out bool outSuccess, out int outClientRev)
        {
            RpcClient client = null;
            outSuccess = false;
            outClientRev = 0;

            IRpcTransport transport = CreateClientTransport(connectId);            

            Type objType = null; // the dynamically cast type has to be a compile-time type

            // Only "CalTestSupport" is recognised. Any other name yields a null client and
            // outSuccess false.
            if (String.Equals(name, "CalTestSupport", StringComparison.Ordinal))
            {
                client = new CalTestSupportRpcClient(transport);
                objType = typeof(CalTestSupportRpcClient);
            }

            if (client != null)
            {
                outClientRev = client.getRevision();
                // On a revision mismatch, the client is disposed, but outClientRev still reports
                // the revision that was actually found.
                if (outClientRev == revision)
                {
                    if (transport.ClientOpen())
                    {
                        // The client is published for the DirectIO devices only after the
                        // transport has opened.
                        RpcCalTestHarness.HostCalTestRpcDispatch.g_testSupportRpc = (CalTestSupportRpcClient)client;
                        outSuccess = true;
                    }
                }
            }

            if (!outSuccess && client != null)
            {
                client.Dispose();
                client = null;
            }

            return client;
        }

    } // class ArmadaCoreRpcManager
}
