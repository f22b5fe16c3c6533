using System;
using System.IO;
using System.Text;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.SS.Host.Compact.Rpc;


namespace RpcDrivers
{
    /// <summary>
    /// Direct IO to the DUT through the firmware's CalTestSupport service: commands go out with
    /// WriteSCPI and answers come back with ReadSCPI. The harness hands over the client once it
    /// has opened (HostCalTestRpcDispatch), so no call can be made before that.
    /// </summary>
    public class RpcDirectIO : IDirectIO
    {
        /// <summary>
        /// Size of the buffer an answer is read into; a longer answer arrives cut at this many
        /// bytes.
        /// </summary>
        protected const int READ_BUFFER_SIZE = 65536;

        private CalTestSupportRpcClient mTestSupportRpc = null;


        #region Constructor

        public RpcDirectIO()
        {
        }

        #endregion


        #region Properties

        /// <summary>
        /// The firmware's CalTestSupport client that carries the SCPI.
        /// </summary>
        public CalTestSupportRpcClient TestSupportRpc
        {
            get { return mTestSupportRpc; }
            set { mTestSupportRpc = value; }
        }

        #endregion


        #region IDirectIO members

        /// <summary>
        /// Sends one SCPI message; a line feed is added when the command has none.
        /// </summary>
        public virtual void WriteString(string command)
        {
            byte[] commandBytes = Encoding.UTF8.GetBytes(Terminate(command));
            bool success;

            Client.WriteSCPI(commandBytes, commandBytes.Length, out success);

            if (!success)
                throw new IOException(String.Format("Sending \"{0}\" to the DUT failed.", command));
        }

        /// <summary>
        /// Returns the answer to the last query, without its trailing line feed.
        /// </summary>
        public virtual string ReadString()
        {
            byte[] answerBytes = new byte[READ_BUFFER_SIZE];
            int numReturned;
            bool success;

            Client.ReadSCPI(answerBytes.Length, answerBytes, out numReturned, out success);

            if (!success)
                throw new IOException("Reading the DUT's answer failed.");

            return ToText(answerBytes, numReturned);
        }

        #endregion


        #region Protected methods

        /// <summary>
        /// The client, or an exception naming the missing link when the harness has not handed
        /// one over yet.
        /// </summary>
        protected CalTestSupportRpcClient Client
        {
            get
            {
                if (mTestSupportRpc == null)
                    throw new InvalidOperationException("No CalTestSupport client: the firmware has not connected yet.");
                return mTestSupportRpc;
            }
        }

        protected static string Terminate(string command)
        {
            return command.EndsWith("\n") ? command : command + "\n";
        }

        /// <summary>
        /// Decodes the returned UTF-8 bytes and drops the trailing line feed (and carriage
        /// return). A count beyond the buffer is clamped to it.
        /// </summary>
        protected static string ToText(byte[] buffer, int numReturned)
        {
            int length = Math.Max(0, Math.Min(numReturned, buffer.Length));
            return Encoding.UTF8.GetString(buffer, 0, length).TrimEnd('\n', '\r');
        }

        #endregion

    } // class RpcDirectIO

} // namespace RpcDrivers
