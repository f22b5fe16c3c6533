using System;
using System.IO;
using System.Text;


namespace RpcDrivers
{
    /// <summary>
    /// Direct IO to a test instrument that the firmware reaches on the harness's behalf. The
    /// instrument is named by its InstType on every call; the firmware opens its session on the
    /// first command and Disconnect ends it (the next command opens it again).
    /// </summary>
    public class RpcRemoteDirectIO : RpcDirectIO
    {
        /// <summary>
        /// These numbers cross the RPC boundary as the instrument selector.
        /// </summary>
        public enum InstType
        {
            Analyzer = 0,
            Source   = 1
        }

        private InstType mType;


        #region Constructor

        public RpcRemoteDirectIO(InstType type)
        {
            mType = type;
        }

        #endregion


        #region Properties

        public InstType Type
        {
            get { return mType; }
        }

        #endregion


        #region IDirectIO members

        public override void WriteString(string command)
        {
            byte[] commandBytes = Encoding.UTF8.GetBytes(Terminate(command));
            bool success;

            Client.WriteInstrumentSCPI((int)mType, commandBytes, commandBytes.Length, out success);

            if (!success)
                throw new IOException(String.Format("Sending \"{0}\" to the {1} failed.", command, mType));
        }

        public override string ReadString()
        {
            byte[] answerBytes = new byte[READ_BUFFER_SIZE];
            int numReturned;
            bool success;

            Client.ReadInstrumentSCPI((int)mType, answerBytes.Length, answerBytes, out numReturned, out success);

            if (!success)
                throw new IOException(String.Format("Reading the {0}'s answer failed.", mType));

            return ToText(answerBytes, numReturned);
        }

        #endregion


        #region Public methods

        /// <summary>
        /// Ends the instrument's session. Nothing is done before the firmware has connected, and
        /// the result is not checked: a session that was never opened has nothing to end.
        /// </summary>
        public void Disconnect()
        {
            if (TestSupportRpc == null)
                return;

            bool success;
            TestSupportRpc.DisconnectInstrument((int)mType, out success);
        }

        #endregion

    } // class RpcRemoteDirectIO

} // namespace RpcDrivers
