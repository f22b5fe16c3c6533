using Agilent.CalTest.ModuleCommon;
using System;
using System.Text;

namespace RpcCalTestHarness.Services {
    /// <summary>
    /// A service for viewing and utilizing the CalTest cal sequence.
    /// </summary>
    internal class RpcSequenceService : SequenceService {
        /// <summary>
        /// Gets a value indicating whether the user has requested an abort.
        /// </summary>
        /// <value><c>true</c> if an abort was requested; otherwise, <c>false</c>.</value>
        public override bool AbortRequested {
            get {
                bool result;
                // Each read asks the host, so the value can change between reads; the setter
                // discards assignments.
                HostCalTestRpcDispatch.g_testSupportRpc.CheckAbortCondition(out result);
                return result;
            }
            set {}
        }

        #region ISequenceService Members

        public override void CheckOnError(object requestor, Exception exception) {
            //Get the Stop On Fail as reported by test sequence in the calptn file
            bool stopOnFailFlag = false;
            try {
                // A missing or unparsable StopOnFail flag is treated as false, which skips the
                // prompt altogether.
                stopOnFailFlag = Convert.ToBoolean(ConfigurationService.GetFlag("StopOnFail"));
            } catch {
            } 

            //Get the attribute of the algorithm
            CalTestAlgorithmAttribute attribute = CalTestAlgorithmAttribute.GetAttribute(requestor);

            //if we have the attribute and we need to check
            if ((attribute != null) && (stopOnFailFlag)) {
                //Construct message to user
                string message = string.Format("Operation Number {0} '{1}' is reporting the following error:\n{2}\n\nDo you want to abort?",
                    attribute.OperationNumber, attribute.OperationName, exception.Message);
                //Convert message
                byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(message);
                // Button 1 is Yes and button 2 is No; the three unused soft keys go as null with
                // zero length.
                byte[] messageYes = System.Text.Encoding.UTF8.GetBytes("Yes");
                byte[] messageNo = System.Text.Encoding.UTF8.GetBytes("No");
                int choice;
                HostCalTestRpcDispatch.g_testSupportRpc.ShowDialog(messageBytes, messageBytes.Length, 
                    messageYes, messageYes.Length, messageNo, messageNo.Length, null, 0, null, 0, null, 0, out choice);

                //Check the response 
                if (choice == 1) throw exception;
            }
        }

        /// <summary>
        /// Same prompt as CheckOnError but for a failing measurement; an abort is raised as a new
        /// exception because no exception exists yet.
        /// </summary>
        public override void CheckOnFail(object requestor) {
            //Get the Stop On Fail as reported by test sequence in the calptn file
            bool stopOnFailFlag = false;
            try {
                stopOnFailFlag = Convert.ToBoolean(ConfigurationService.GetFlag("StopOnFail"));
            }
            catch {
            }

            //Get the attribute of the algorithm
            CalTestAlgorithmAttribute attribute = CalTestAlgorithmAttribute.GetAttribute(requestor);

            //if we have the attribute and we need to check
            if ((attribute != null) && (stopOnFailFlag)) {
                //Construct message to user
                string message = string.Format("Operation Number {0} '{1}' is going to fail.\n\nDo you want to abort?",
                    attribute.OperationNumber, attribute.OperationName);
                //Convert message
                byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(message);
                byte[] messageYes = System.Text.Encoding.UTF8.GetBytes("Yes");
                byte[] messageNo = System.Text.Encoding.UTF8.GetBytes("No");
                int choice;
                HostCalTestRpcDispatch.g_testSupportRpc.ShowDialog(messageBytes, messageBytes.Length,
                    messageYes, messageYes.Length, messageNo, messageNo.Length, null, 0, null, 0, null, 0, out choice);

                //Check the response 
                if (choice == 1) throw new Exception("Abort requested by user because operation is failing");
            }
        }

        /// <summary>
        /// Sets the percent complete.
        /// </summary>
        /// <param name="caller">The caller.</param>
        /// <param name="percent">The percent.</param>
        public override void SetPercentComplete(object caller, int percent) {
            // The percent is passed through unchecked; caller is not used.
            HostCalTestRpcDispatch.g_testSupportRpc.SetPercentComplete(percent);
        }

        /// <summary>
        /// Build a soft key popup box based on the array of inputted strings.
        /// Return the button pressed as an integer.
        /// </summary>
        /// <param name="msg">The main message to be displayed</param>
        /// <param name="sk1Title">Soft key option number 1</param>
        /// <param name="sk2Title">Soft key option number 2</param>
        /// <param name="sk3Title">Soft key option number 3</param>
        /// <param name="sk4Title">Soft key option number 4</param>
        /// <param name="sk5Title">Soft key option number 5</param>
        public override int PopupDialogBox(string msg, string sk1Title, string sk2Title, string sk3Title, string sk4Title, string sk5Title) {
            // Every title is encoded, so a null title has no empty-button path here, unlike the
            // null, 0 pairs that CheckOnError passes.
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(msg);
            byte[] sk1TitleBytes = System.Text.Encoding.UTF8.GetBytes(sk1Title);
            byte[] sk2TitleBytes = System.Text.Encoding.UTF8.GetBytes(sk2Title);
            byte[] sk3TitleBytes = System.Text.Encoding.UTF8.GetBytes(sk3Title);
            byte[] sk4TitleBytes = System.Text.Encoding.UTF8.GetBytes(sk4Title);
            byte[] sk5TitleBytes = System.Text.Encoding.UTF8.GetBytes(sk5Title);
            int choice;
            HostCalTestRpcDispatch.g_testSupportRpc.ShowDialog(messageBytes, messageBytes.Length,
                sk1TitleBytes, sk1TitleBytes.Length, sk2TitleBytes, sk2TitleBytes.Length, sk3TitleBytes, sk3TitleBytes.Length,
                sk4TitleBytes, sk4TitleBytes.Length, sk5TitleBytes, sk5TitleBytes.Length, out choice);
            // The host's button number is returned unchanged, 1 for the first soft key.
            return choice;
        }
        #endregion
    }
}
