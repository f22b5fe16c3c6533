using System;
using System.Collections.Generic;
using System.IO;
using RpcCalTestHarness.Services;
using Agilent.CalTest.Modules.TBirdCalibrationModule;   // MXG-B Calibration
using Agilent.CalTest.Modules.TBird2SelfTest;            // MXG-B Verification
using Agilent.CalTest.Modules.TBird2FuncTest;            // MXG-B Functionality Test
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.ModuleCommon;

using RpcDrivers;


namespace RpcCalTestHarness
{
    /// <summary>
    /// Owns the three CalTest modules and a single instance of each service, shared among them.
    /// </summary>
    class RpcCalTest
    {
        #region Members
        /// <summary>
        /// GetModuleVersion returns this string verbatim.
        /// </summary>
        private const String MODULE_VERSION = "1.25181121";

        private TBirdCalibrationModuleClass        mCalModule;
        private TBird2SelfTestModule                mSelfTestModule;
        private TBird2FuncTestModule                mFuncTestModule;
        private RpcEquipmentService                 mEquipmentService;
        private RpcDatapointService                 mDatapointService;
        private RpcStatusService                    mStatusService;
        private RpcSequenceService                  mSequenceService;
        private RpcLoggingService                   mLoggingService;
        private String                              mWorkingDirectory;
        private String                              WorkingDirectory
        {
            get { return mWorkingDirectory; }
            set { mWorkingDirectory = value; }
        }

        private Dictionary<String, String> mFlags = new Dictionary<String, String>();
        #endregion


        #region Constructor/Destructor
        public RpcCalTest()
        {
            mEquipmentService = new RpcEquipmentService();
            mDatapointService = new RpcDatapointService();
            mStatusService    = new RpcStatusService();
            mLoggingService   = new RpcLoggingService();
            mSequenceService  = new RpcSequenceService();

            mCalModule = new TBirdCalibrationModuleClass();
            mSelfTestModule = new TBird2SelfTestModule();
            mFuncTestModule = new TBird2FuncTestModule();

            // Flags must be read before Initialize, because Initialize copies them into each
            // module's configuration service.
            ReadDiagFlags();

            WorkingDirectory = Directory.GetCurrentDirectory();
            Initialize();
        }
        #endregion


        #region Properties

        public TBirdCalibrationModuleClass CalModule
        {
            get { return mCalModule; }
        }

        public TBird2SelfTestModule SelfTestModule
        {
            get { return mSelfTestModule; }
        }

        public TBird2FuncTestModule FuncTestModule
        {
            get { return mFuncTestModule; }
        }

        public String ModuleVersion
        {
            get { return MODULE_VERSION; }
        }

        #endregion


        #region Private methods

        private void Initialize()
        {
            // Initialize service pointer - services are shared by all three modules.
            List<TmrCalTestModule> modules = new List<TmrCalTestModule>();
            modules.Add(mCalModule);
            modules.Add(mSelfTestModule);
            modules.Add(mFuncTestModule);

            // DUT driver is an MCS2 direct driver and the 2 test equipment drivers are remote Direct driver (for now)
            RpcDirectIO dutBase = new RpcDirectIO();
            RpcRemoteDirectIO analyzerSA = new RpcRemoteDirectIO(RpcRemoteDirectIO.InstType.Analyzer);
            RpcRemoteDirectIO analyzerLF = new RpcRemoteDirectIO(RpcRemoteDirectIO.InstType.Source);

            // Initialize equipment-related services.
            // These services are common across all three modules.
            mEquipmentService.DirectIODevices.Add("DUT", dutBase);
            mEquipmentService.DirectIODevices.Add("SA", analyzerSA);
            mEquipmentService.DirectIODevices.Add("LF", analyzerLF);
            mEquipmentService.DirectIODevices.Add("PowerSensor", analyzerLF);

            // The same service instances are added to every module, so the logging settings made
            // in Perform apply to whichever module runs.
            foreach (TmrCalTestModule module in modules)
            {
                // Add services to the CalTest modules.
                module.Add(mEquipmentService);
                module.Add(mDatapointService);
                module.Add(mStatusService);
                module.Add(mSequenceService);
                module.Add(mLoggingService);

                // ConfigurationService needs to be extra careful - 
                // assign the same flags set in CalTestApp independently to each module's configuration service
                IConfigurationService configService = (IConfigurationService)((TmrCalTestModule)module).GetService(typeof(IConfigurationService));
                // Each module's configuration service receives its own copy of the flags. A later
                // change has to reach all three, which is what HostCalTestRpcDispatch.SetFlag
                // does.
                foreach (String name in mFlags.Keys)
                {
                    configService.SetFlag(name, mFlags[name]);
                }

                // assign the working dir to each module's configuration service
                // CO-007974: this is required in order to have persistent cals
                configService.WorkingDirectory = mWorkingDirectory;
            }
        }

        /// <summary>
        /// Each line has the form name=value, with both sides trimmed, and lines that do not split
        /// into exactly two parts are skipped. A duplicate name throws, which is caught silently,
        /// so the flags read before it are kept and the rest of the file is ignored.
        /// </summary>
        private void ReadDiagFlags()
        {
            // Parse the diag flag file, if any.
            String diagFlagFile = "SYSTEM\\DIAG_FLAGS.TXT";
            if (File.Exists(diagFlagFile))
            {
                using (FileStream fileStream = File.Open(diagFlagFile, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        StreamReader streamReader = new StreamReader(fileStream);
                        while (!streamReader.EndOfStream)
                        {
                            String line = streamReader.ReadLine();
                            String[] nameValue = line.Split(new Char[] { '=' });
                            if (nameValue.Length != 2) continue;

                            // the flag settings are added to the in-memory dictionary
                            // they are used later when each module is initialized with thier config service
                            mFlags.Add(nameValue[0].Trim(), nameValue[1].Trim());
                        }
                    }
                    catch
                    {
                        // Eat the error.
                    }
                    finally
                    {
                        fileStream.Close();
                    }
                }
            }
        }
        #endregion
    }
}
