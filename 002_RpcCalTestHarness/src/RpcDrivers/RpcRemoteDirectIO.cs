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


        #region Protected methods

        protected override string Name
        {
            get { return mType.ToString(); }
        }

        protected override bool Send(byte[] command)
        {
            bool success;
            TestSupportRpc.WriteInstrumentSCPI((int)mType, command, command.Length, out success);
            return success;
        }

        protected override bool Receive(byte[] answer, out int numReturned)
        {
            bool success;
            TestSupportRpc.ReadInstrumentSCPI((int)mType, answer.Length, answer, out numReturned, out success);
            return success;
        }

        #endregion


        #region Public methods

        /// <summary>
        /// Ends the instrument's session. Nothing is done when the instrument never got the client,
        /// and the result is not checked: a session that was never opened has nothing to end.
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
