using System;
using System.IO;
using System.Text;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.SS.Host.Compact.Rpc;


namespace RpcDrivers
{
    /// <summary>
    /// Direct IO to the DUT through the firmware's CalTestSupport service: commands go out with
    /// WriteSCPI and answers come back with ReadSCPI. The harness hands over the client on the first
    /// CalTest call (HostCalTestRpcDispatch), after the firmware attached, so every read and write
    /// has it.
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
        public void WriteString(string command)
        {
            byte[] commandBytes = Encoding.UTF8.GetBytes(Terminate(command));

            if (!Send(commandBytes))
                throw new IOException(String.Format("Sending \"{0}\" to the {1} failed.", command, Name));
        }

        /// <summary>
        /// Returns the answer to the last query, without its trailing line feed.
        /// </summary>
        public string ReadString()
        {
            byte[] answerBytes = new byte[READ_BUFFER_SIZE];
            int numReturned;

            if (!Receive(answerBytes, out numReturned))
                throw new IOException(String.Format("Reading the {0}'s answer failed.", Name));

            return ToText(answerBytes, numReturned);
        }

        #endregion


        #region Protected methods

        /// <summary>
        /// The instrument's name in error messages.
        /// </summary>
        protected virtual string Name
        {
            get { return "DUT"; }
        }

        /// <summary>
        /// Sends the command's bytes; false when the firmware reports a failure.
        /// </summary>
        protected virtual bool Send(byte[] command)
        {
            bool success;
            mTestSupportRpc.WriteSCPI(command, command.Length, out success);
            return success;
        }

        /// <summary>
        /// Reads the answer into the buffer; false when the firmware reports a failure.
        /// </summary>
        protected virtual bool Receive(byte[] answer, out int numReturned)
        {
            bool success;
            mTestSupportRpc.ReadSCPI(answer.Length, answer, out numReturned, out success);
            return success;
        }

        private static string Terminate(string command)
        {
            return command.EndsWith("\n") ? command : command + "\n";
        }

        /// <summary>
        /// Decodes the returned UTF-8 bytes and drops the trailing line feed (and carriage
        /// return). A count beyond the buffer is clamped to it.
        /// </summary>
        private static string ToText(byte[] buffer, int numReturned)
        {
            return Encoding.UTF8.GetString(buffer, 0, Math.Min(numReturned, buffer.Length)).TrimEnd('\n', '\r');
        }

        #endregion

    } // class RpcDirectIO

} // namespace RpcDrivers
