using System;
using Agilent.CalTest.ModuleCommon;
using System.Text;

namespace RpcCalTestHarness.Services {
    /// <summary>
    /// A service for opening, writing to and closing log files.
    /// </summary>
    internal class RpcLoggingService : LoggingService {
        /// <summary>
        /// Tracks only what the host reported; a failed OpenLog leaves this false so WriteLog and
        /// CloseLog do nothing.
        /// </summary>
        private bool mLogFileOpen = false;
        private bool mAppend = false;
        private string mLogFileName;

        private int mOpId;
        private HostCalTestRpcDispatch.OperationStatus mStatus;
        private bool mRecordOpen = false;

        #region ILoggingService Members
        public override void OpenLog() {
            bool success;
            if ((mLogFileName == null) || (mLogFileName == "")) {
                LogErrorMessage("Error opening logfile.  Need to set the name first.");
                return;
            }

            // The host keeps a single log, so an open one is closed before opening the next.
            if (mLogFileOpen) CloseLog();

            byte[] filenameBytes = System.Text.Encoding.UTF8.GetBytes(mLogFileName);

            // The file name crosses the remote call as UTF-8 bytes plus a byte count, not as a
            // string.
            HostCalTestRpcDispatch.g_testSupportRpc.OpenLog(filenameBytes, filenameBytes.Length, mAppend, out success);

            if (!success) {
                LogErrorMessage("Error opening logfile.");            
            }
            
            mLogFileOpen = success;
        }
        public override void CloseLog() {
            bool success;

			if (mLogFileOpen) {
				HostCalTestRpcDispatch.g_testSupportRpc.CloseLog(out success);
				if (!success) {
					LogErrorMessage("Error closing logfile.");
				}
				mLogFileOpen = false;
			}
        }
		public override void WriteLog(string text) {
			bool success;

			if (mLogFileOpen) {
				// Bare line feeds become CR LF; text that already has CR LF keeps it.
				text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
				HostCalTestRpcDispatch.g_testSupportRpc.WriteLog(bytes, bytes.Length, out success);
				if (!success) {
					LogErrorMessage("Error writing to open logfile.");
				}
			}
		}

        public override void OpenRecord() {
            bool success;
			if (mRecordOpen) CloseRecord();

			HostCalTestRpcDispatch.g_testSupportRpc.OpenRecord(mOpId,
				out success);
            if (!success) {
                LogErrorMessage("Error opening record.");
            }
			// Like the log flag, the record counts as open only when the host opened it.
			mRecordOpen = success;
        }

        public override void CloseRecord() {
            bool success;

            if (mRecordOpen) {
                // The status set through Status is sent with the close; it defaults to the first
                // OperationStatus value if never set.
                HostCalTestRpcDispatch.g_testSupportRpc.CloseRecord(mOpId, (int)mStatus,
                    out success);
                if (!success) {
					LogErrorMessage("Error closing record.");
				}
				mRecordOpen = false;
            }
        }

		public override void WriteRecord(string text) {
			bool success;

			if (mRecordOpen) {
				text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
				HostCalTestRpcDispatch.g_testSupportRpc.WriteRecord(mOpId, bytes, bytes.Length, out success);
				if (!success) {
					LogErrorMessage("Error writing to open record.");
				}
			}
		}

		/// <summary>
		/// Unlike WriteRecord, the condition text is sent without line-ending conversion.
		/// </summary>
		public void WriteRecordWithLimits(string condition, double datum, double lowerLimit, double upperLimit) {
			bool success;

			if (mRecordOpen) {
				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(condition);
				HostCalTestRpcDispatch.g_testSupportRpc.WriteRecordWithLimits(mOpId, bytes, bytes.Length, datum, lowerLimit, upperLimit, out success);
				if (!success) {
					LogErrorMessage("Error writing to open record.");
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the log file is open
		/// </summary>
		/// <value><c>true</c> if this instance is open; otherwise, <c>false</c>.</value>
		public bool IsOpen {
			get { return mLogFileOpen; }
		}

		/// <summary>
		/// Gets and sets the current LogFile's file name.
		/// </summary>
		public string FileName {
			get { return mLogFileName; }
			set { mLogFileName = value; }
		}

		/// <summary>
		/// Gets and sets whether we are appending to the log file or overwriting it while we are writing to the log file.
		/// This is set to "False" by default 
		/// </summary>
		public bool Append {
			get { return mAppend; }
			set { mAppend = value; }
		}

		/// <summary>
		/// Sets the status of the current record.
		/// </summary>
		public HostCalTestRpcDispatch.OperationStatus Status {
			set { mStatus = value; }
		}

		public int OperationId {
			set { mOpId = value; }
		}

		#endregion

		private void LogErrorMessage(string message) {
			// Errors are reported to the host as a SCPI error report command; any quote in message
			// ends up inside the quoted string unescaped.
			string core = string.Format("DIAG:ERR:REPORT \"Err_RpcHarness_CalTestErrorCritical\", \"{0}\"\n", message);
			byte[] writeBytes = System.Text.Encoding.UTF8.GetBytes(core);
			bool success;
			// The result of this report is ignored, so a failure here is silent.
			HostCalTestRpcDispatch.g_testSupportRpc.WriteSCPI(writeBytes, writeBytes.Length, out success);
		}
	}
}
