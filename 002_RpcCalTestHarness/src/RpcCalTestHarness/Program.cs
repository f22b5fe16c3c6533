using System;
using System.Diagnostics;
using System.Threading;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.SS.Host.Compact.RpcServices;

namespace RpcCalTestHarness
{
    /// <summary>
    /// The harness waits for the firmware to attach, serves RPC until it detaches, then exits.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            TextWriterTraceListener consoleLogger = new TextWriterTraceListener(Console.Out);
            Debug.Listeners.Add(consoleLogger);

            Program program = new Program();

            if (program.ConfigureEnvironment())
            {
                program.Run();
            }

            program.Shutdown();
        }

        // The core RPC manager is the only RPC server service than MUST be running to signal compatibility
        // with a remote CalTest harness.  The CalTest harness sends a physical break to detect attachment
        // and removal of the remote application. Currently, only the CalTest app's core service is required.
        private ArmadaCoreRpcManager m_rpcManager = null;
        /// <summary>
        /// This event is AutoReset, so each Set releases one WaitOne. The first availability change
        /// ends ConfigureEnvironment, and the next one ends Run.
        /// </summary>
        private EventWaitHandle m_rpcAvailableEvent;
        private bool m_rpcAvailableState = false;

        #region public interface

        public Program()
        {
            m_rpcManager = new ArmadaCoreRpcManager();
            m_rpcAvailableEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        public bool ConfigureEnvironment()
        {
            bool success = false;

            // The handler must be subscribed before Start, because PublishState raises the event
            // without a null check.
            ArmadaCoreRpcManager.OnRpcAvailableChange += OnRpcAvailableChange;

            m_rpcManager.Start();

            Console.WriteLine("*** CalTest harness: Waiting for firmware to connect ***");
            m_rpcAvailableEvent.WaitOne();

            success = m_rpcAvailableState;

            if (!success)
            {
                Console.WriteLine("*** RPC service start FAILED ***");
            }

            return success;
        }

        public void Run()
        {
            Debug.WriteLine("*** CalTest harness: Firmware attached - starting up ***");
            // Releases the core thread that is blocked in WaitBootCompleted inside
            // ServiceStateChange.
            m_rpcManager.SignalBootComplete();
            m_rpcAvailableEvent.WaitOne();
        }

        public void Shutdown()
        {
            Debug.WriteLine("*** CalTest harness: Firmware detached - shutting down ***");
        }

        #endregion public interface

        #region private helpers

        private void OnRpcAvailableChange(bool isAvailable)
        {
            // The state is stored before Set so that the woken thread reads the new value.
            m_rpcAvailableState = isAvailable;
            m_rpcAvailableEvent.Set();
        }

        #endregion

    } // class Program

} // namespace RpcCalTestHarness
