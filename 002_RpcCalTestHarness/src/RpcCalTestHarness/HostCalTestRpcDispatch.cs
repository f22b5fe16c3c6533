/*
 * Answers calibration and test requests that arrive through the CalTest RPC server by handing them
 * to one of three modules held in a single RpcCalTest instance. GetCalTestModule maps each
 * request's integer opType to the self-test, calibration or functional-test module; an unknown
 * opType yields no module, and the request then returns false. Text replies are UTF-8 encoded into
 * buffers the caller supplies and cut to the buffer size, with no terminating zero. Perform wraps
 * one module operation in a log record and then disconnects the remote analyzers it used. The
 * static g_testSupportRpc is set when the CalTestSupport client connects, and the first module
 * lookup pushes it into the DirectIO devices.
 */
using System;
using System.Collections.Generic ;
using System.Text;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.SS.Host.Compact.RpcServices;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.ModuleCommon;
using RpcCalTestHarness.Services;
using RpcDrivers;


namespace RpcCalTestHarness
{
    class HostCalTestRpcDispatch : ICalTestRpcDispatch
    {
        /// <summary>
        /// Result of a module operation, stored in the logging service's Status; ConvertStatus
        /// folds the module's wider set of statuses into these three.
        /// </summary>
        public enum OperationStatus
        {
            Failed  = 0,
            Passed  = 1,
            Aborted = 2
        }

        /// <summary>
        /// Values of the opType argument taken by every module-specific request; for example,
        /// opType 2 selects the functional-test module.
        /// </summary>
        enum OperationType
        {
            SelfTest    = 0,
            Calibration = 1,
            FuncTest    = 2
        }

        /// <summary>
        /// Values returned through GetOperationRecoverType's recoverType argument.
        /// </summary>
        enum RecoverType
        {
            NoAction = 0,
            Preset   = 1
        }


        /// <summary>
        /// Built once per dispatcher. Constructing it creates the three modules, attaches the
        /// shared equipment, datapoint, status, sequence and logging services, and copies the flags
        /// read from the diag flag file into each module's configuration.
        /// </summary>
        private RpcCalTest mRpcCalTest = new RpcCalTest();

        /// <summary>
        /// Becomes true after the first module lookup has copied g_testSupportRpc into the DirectIO
        /// devices, and is never cleared.
        /// </summary>
        private bool mSessionsHaveTestSupportRpcHandle = false;

        /// <summary>
        /// Assigned by ArmadaCoreRpcManager.CreateClient once a CalTestSupport client with the
        /// expected revision has opened its transport.
        /// </summary>
        public static CalTestSupportRpcClient g_testSupportRpc = null;



        #region ICalTestRpcDispatch members

        /// <summary>
        /// Returns false with count 0 when opType matches no module; otherwise count is the size of
        /// the list that GetOperationIds copies from, so callers can size idArray from it.
        /// </summary>
        public bool GetNumOperationIds(int opType, out int count)
        {
            count = 0;
            bool success = false ;

            TmrCalTestModule module = GetCalTestModule(opType);
            if (module != null)
            {
                List<int> opIdArray = module.GetOperationIDs(OperationTypeEnum.SelfTest);
                count = opIdArray.Count;
                success = true;
            }

            return success;
        }

        public bool GetOperationIds(int opType, int maxNumIdsToReturn, int[] idArray, out int numIdsReturned)
        {
            numIdsReturned = 0;
            bool success = false;

            TmrCalTestModule module = GetCalTestModule(opType);
            if (module != null)
            {
                List<int> opIdList = module.GetOperationIDs(OperationTypeEnum.SelfTest);

                // Copies at most maxNumIdsToReturn ids; for example, 12 ids with a limit of 5
                // returns only the first 5, so idArray must hold at least that many.
                numIdsReturned = (opIdList.Count > maxNumIdsToReturn) ? maxNumIdsToReturn : opIdList.Count;
                opIdList.CopyTo(0, idArray, 0, numIdsReturned);
                success = true;
            }

            return success;
        }

        public bool GetOperationName(int opType, int operationId, int nameBufSize, byte[] nameBuf, out int nameBufNumReturned)
        {
            nameBufNumReturned = 0;
            bool success = false;

            TmrCalTestModule module = GetCalTestModule(opType);
            if (module != null)
            {
                string name = module.GetOperationName(operationId);
                byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
                // Truncates to the buffer: a 9-byte name with nameBufSize 4 returns 4 bytes. No
                // zero is appended, and bytes past the returned count are left as they were.
                nameBufNumReturned = (nameBytes.Length < nameBufSize) ? nameBytes.Length : nameBufSize;
                Buffer.BlockCopy(nameBytes, 0, nameBuf, 0, nameBufNumReturned);
                success = true;
            }

            return success;
        }

        public bool GetOperationGroupName(int opType, int operationId, int nameBufSize, byte[] nameBuf, out int nameBufNumReturned)
        {
            nameBufNumReturned = 0;
            bool success = false;

            TmrCalTestModule module = GetCalTestModule(opType);
            if (module != null)
            {
                // Uses the same truncation rule as GetOperationName.
                string name = module.GetOperationGroupName(operationId);
                byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
                nameBufNumReturned = (nameBytes.Length < nameBufSize) ? nameBytes.Length : nameBufSize;
                Buffer.BlockCopy(nameBytes, 0, nameBuf, 0, nameBufNumReturned);
                success = true;
            }

            return success;
        }

        public bool GetOperationRecoverType(int opType, int operationId, out int recoverType)
        {
            recoverType = 0;
            bool success = false;

            TmrCalTestModule module = GetCalTestModule(opType);
            if (module != null)
            {
                OperationRecoverTypeEnum type = module.GetOperationRecoverType(operationId);
                // Maps the module's enum onto RecoverType case by case, not by its numeric value.
                switch (type)
                {
                    case OperationRecoverTypeEnum.Preset:
                        recoverType = (int)RecoverType.Preset;
                        success = true;
                        break;
                    case OperationRecoverTypeEnum.NoAction:
                        recoverType = (int)RecoverType.NoAction;
                        success = true;
                        break;
                    // An unrecognised type still yields NoAction but leaves success false, so the
                    // caller can tell that the type was not known.
                    default:
                        // Unknown recover type - default to RecoverType.NoAction.
                        recoverType = (int)RecoverType.NoAction;
                        break;
                }
            }            

            return success;
        }

        /// <summary>
        /// Returns true whenever a module was found. The operation's pass or fail outcome is
        /// recorded only in the logging service's Status and is not returned to the caller.
        /// </summary>
        public bool Perform(int opType, int operationId)
        {
            bool success = false;

            TmrCalTestModule module = GetCalTestModule(opType);

            // Set up the logging service - for each perform, we only log one test.

            // For now, we have no need to remove the service after perform.

            RpcEquipmentService driversService = (RpcEquipmentService)module?.GetService(typeof(IEquipmentService));

            if (module != null)
            {
                RpcLoggingService loggingService = (RpcLoggingService)module.GetService(typeof(ILoggingService));
                List<String> operationDevices = module.GetOperationDevices(operationId);

                // Names the log by kind and zero-padded id: opType 0 with id 7 gives
                // LogTest0007.txt. Calibration and functional test both use Cal, so opType 2 with
                // id 12 gives LogCal0012.txt.
                loggingService.FileName = String.Format("Log{0}{1:d4}.txt",
                    ((opType == (int)OperationType.SelfTest) ? "Test" : "Cal"), operationId);
                loggingService.OperationId = operationId;

                // SPECIAL CASES!!! We do this because Logging service doesn't support turning OFF logging for now.
                // Turning off logging when it's already off crashes the logging when we close the log here.
                String logverbosity = ((IConfigurationService)((CalTestModule)module).GetService(typeof(IConfigurationService))).GetFlag("LogVerbosity");
                // OpenLog runs only when the LogVerbosity flag exists and is not OFF in any letter
                // case. If the flag is missing, the log stays unopened, but the record is still
                // opened and timestamped.
                if (logverbosity != null && !logverbosity.Equals("OFF", StringComparison.InvariantCultureIgnoreCase))
                    loggingService.OpenLog();
                loggingService.OpenRecord();
                loggingService.WriteLog(DateTime.Now.ToLongTimeString() + "\n");

                CalTestStatusEnum moduleStatus = module.Perform(operationId, null);
                loggingService.Status = ConvertStatus(moduleStatus);

                loggingService.WriteLog(DateTime.Now.ToLongTimeString() + "\n");
                loggingService.CloseRecord();
                loggingService.CloseLog();

                // The device list is read from the module before Perform runs. Only entries named
                // SA or LF are disconnected afterwards; any other name, such as DUT, is left as it
                // is.
                foreach (String deviceName in operationDevices)
                {
                    // Disconnect from device.
                    if (deviceName == "SA")
                    {
                        RpcRemoteDirectIO analyzer = (RpcRemoteDirectIO)driversService.GetDevice("SA", typeof(Agilent.Etms.Drivers.Interfaces.IDirectIO));
                        analyzer.Disconnect();
                    }
                    if (deviceName == "LF")
                    {
                        RpcRemoteDirectIO analyzerlf = (RpcRemoteDirectIO)driversService.GetDevice("LF", typeof(Agilent.Etms.Drivers.Interfaces.IDirectIO));
                        analyzerlf.Disconnect();
                    }
                }
                success = true;
            }

            return success;
        }

        public bool GetModuleVersion(int versionBufSize, byte[] versionBuf, out int versionBufNumReturned)
        {
            bool success = false;

            // Reports the fixed version string kept in RpcCalTest, truncated to versionBufSize
            // like the other text replies.
            String moduleVersion = ((RpcCalTest)mRpcCalTest).ModuleVersion;
            byte[] tempBuf = System.Text.Encoding.UTF8.GetBytes(moduleVersion);
            versionBufNumReturned = (tempBuf.Length < versionBufSize) ? tempBuf.Length : versionBufSize;
            Buffer.BlockCopy(tempBuf, 0, versionBuf, 0, versionBufNumReturned);

            success = true;

            return success;
        }

        public bool GetModuleName(int nameBufSize, byte[] nameBuf, out int nameBufNumReturned)
        {
            bool success = false;

            // Fixed display name, truncated to nameBufSize like the other text replies.
            String moduleName = "MXG-B Calibration/Test Module";
            byte[] tempBuf = System.Text.Encoding.UTF8.GetBytes(moduleName);
            nameBufNumReturned = (tempBuf.Length < nameBufSize) ? tempBuf.Length : nameBufSize;
            Buffer.BlockCopy(tempBuf, 0, nameBuf, 0, nameBufNumReturned);

            success = true;

            return success;
        }

        /// <summary>
        /// Decodes name and value from the given byte counts, so no terminating zero is needed. The
        /// pair is written into all three modules' configuration services, so a later read from any
        /// module sees the same value.
        /// </summary>
        public bool SetFlag(byte[] nameBuf, int nameBufSize, byte[] flagBuf, int flagBufSize)
        {
            bool success = false;

            String name = System.Text.Encoding.UTF8.GetString(nameBuf, 0, nameBufSize);
            String value = System.Text.Encoding.UTF8.GetString(flagBuf, 0, flagBufSize);

            IConfigurationService selfTestConfig = (IConfigurationService)((CalTestModule)((RpcCalTest)mRpcCalTest).SelfTestModule).GetService(typeof(IConfigurationService));
            selfTestConfig.SetFlag(name, value);

            IConfigurationService funcTestConfig = (IConfigurationService)((CalTestModule)((RpcCalTest)mRpcCalTest).FuncTestModule).GetService(typeof(IConfigurationService));
            funcTestConfig.SetFlag(name, value);

            IConfigurationService calConfig = (IConfigurationService)((CalTestModule)((RpcCalTest)mRpcCalTest).CalModule).GetService(typeof(IConfigurationService));
            calConfig.SetFlag(name, value);

            success = true;

            return success;
        }

        public bool GetFlag(byte[] nameBuf, int nameBufSize, int flagBufSize, byte[] flagBuf, out int flagBufNumReturned)
        {
            bool success = false;

            String name = System.Text.Encoding.UTF8.GetString(nameBuf, 0, nameBufSize);

            // Reads only the calibration module's configuration; SetFlag writes each flag to all
            // three modules.
            IConfigurationService calConfig = (IConfigurationService)((CalTestModule)((RpcCalTest)mRpcCalTest).CalModule).GetService(typeof(IConfigurationService));
            String value = calConfig.GetFlag(name);
            byte[] tempBuf;
            // An unset flag returns zero bytes with success still true, so the caller sees it the
            // same way as an empty value.
            if (value != null)
                tempBuf = System.Text.Encoding.UTF8.GetBytes(value);
            else
                tempBuf = new byte[0];
            flagBufNumReturned = (tempBuf.Length < flagBufSize) ? tempBuf.Length : flagBufSize;
            Buffer.BlockCopy(tempBuf, 0, flagBuf, 0, flagBufNumReturned);

            success = true;

            return success;
        }

        #endregion


        #region Utility methods

        /// <summary>
        /// On the first call that selects a module, this also hands g_testSupportRpc to every
        /// DirectIO device in the shared equipment service.
        /// </summary>
        private TmrCalTestModule GetCalTestModule(int opType)
        {
            TmrCalTestModule calTestModule = null;

            // Any other integer matches no case and leaves the result null.
            switch ((OperationType)opType)
            {
                case OperationType.SelfTest:
                    calTestModule = (TmrCalTestModule)((RpcCalTest)mRpcCalTest).SelfTestModule;
                    break;

                case OperationType.FuncTest:
                    calTestModule = (TmrCalTestModule)((RpcCalTest)mRpcCalTest).FuncTestModule;
                    break;

                case OperationType.Calibration:
                    calTestModule = (TmrCalTestModule)((RpcCalTest)mRpcCalTest).CalModule;
                    break;
            }

            // Because the flag is never cleared, a value assigned to g_testSupportRpc after this
            // first lookup is not passed on to the devices.
            if (calTestModule != null && !mSessionsHaveTestSupportRpcHandle)
            {
                RpcEquipmentService driversService = (RpcEquipmentService)((CalTestModule)calTestModule).GetService(typeof(RpcEquipmentService));
                foreach (RpcDirectIO direct in driversService.DirectIODevices.Values)
                {
                    direct.TestSupportRpc = g_testSupportRpc;
                }
                mSessionsHaveTestSupportRpcHandle = true;
            }

            return calTestModule;
        }

        /// <summary>
        /// Passed and PassedOutOfMargin become Passed; Failed, FailedOutOfMargin and Closed become
        /// Failed; Aborted stays Aborted.
        /// </summary>
        private OperationStatus ConvertStatus(CalTestStatusEnum status)
        {
            switch (status)
            {
                case CalTestStatusEnum.Passed:
                case CalTestStatusEnum.PassedOutOfMargin:
                    return OperationStatus.Passed;

                case CalTestStatusEnum.Failed:
                case CalTestStatusEnum.Closed:
                case CalTestStatusEnum.FailedOutOfMargin:
                    return OperationStatus.Failed;

                case CalTestStatusEnum.Aborted:
                    return OperationStatus.Aborted;

                // Any other module status is reported as Passed.
                default:
                    return OperationStatus.Passed;
            }
        }

        #endregion

    } // class HostCalTestRpcDispatch



} // namespace RpcCalTestHarness
