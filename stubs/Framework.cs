// Stand-in for the calibration framework the module was written against (Agilent.CalTest.ModuleCommon):
// the module base classes, the algorithm attribute and the enums. Only what the project calls, plus
// what makes it work. The services are in FrameworkServices.cs, the measurement base class in
// FrameworkMeasurement.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.ModuleCommon
{
    public enum OperationTypeEnum { SelfTest, Adjustment, Automatic, Calibration, Normal }

    public enum OperationRecoverTypeEnum { NoAction, Preset, OneLevelUp, RecoverAtFailure, TopOfList }

    public enum CalTestStatusEnum { Passed, Failed, Aborted, Closed, PassedOutOfMargin, FailedOutOfMargin }

    public enum DiagnosticFlagsEnum { None }

    /// <summary>Marks a measurement class as an operation of its module.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class CalTestAlgorithmAttribute : Attribute
    {
        public CalTestAlgorithmAttribute(int operationNumber, string operationName, OperationTypeEnum operationType)
            : this(operationNumber, operationName, operationType, OperationRecoverTypeEnum.NoAction)
        {
        }

        public CalTestAlgorithmAttribute(int operationNumber, string operationName, OperationTypeEnum operationType, OperationRecoverTypeEnum recoverType)
        {
            OperationNumber = operationNumber;
            OperationName = operationName;
            OperationType = operationType;
            RecoverType = recoverType;
        }

        public int OperationNumber { get; private set; }
        public string OperationName { get; private set; }
        public OperationTypeEnum OperationType { get; private set; }
        public OperationRecoverTypeEnum RecoverType { get; private set; }

        /// <summary>The attribute of the requestor's class (or of the type itself), null when it has none.</summary>
        public static CalTestAlgorithmAttribute GetAttribute(object requestor)
        {
            if (requestor == null) return null;
            Type type = requestor as Type ?? requestor.GetType();
            return (CalTestAlgorithmAttribute)type.GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true).FirstOrDefault();
        }
    }

    /// <summary>Thrown by the pause service when the sequence asks for an abort; ends the operation as Aborted.</summary>
    public class OperationAbortedException : Exception
    {
        public OperationAbortedException() : base("Abort requested") { }
    }

    /// <summary>A plain object a module can open results for (TBirdCalibrationModuleClass's sequence).</summary>
    public class MeasurementModule
    {
        public MeasurementModule() { }
    }

    /// <summary>
    /// A service container. GetService returns the first added service that is an instance of the
    /// type, else the module's sub-module service when it is one. Every module owns a configuration
    /// service, added first.
    /// </summary>
    public abstract class CalTestModule
    {
        private readonly List<object> mServices = new List<object>();
        internal readonly ConfigurationService mConfigurationService = new ConfigurationService();

        protected CalTestModule()
        {
            Add(mConfigurationService);
        }

        public void Add(object service)
        {
            mServices.Add(service);
            SiteService(service);
        }

        public object GetService(Type serviceType)
        {
            foreach (object service in mServices)
            {
                if (serviceType.IsInstanceOfType(service)) return service;
            }
            Type subModuleType = typeof(Agilent.CalTest.Common.Services.SubModuleService);
            if (serviceType.IsAssignableFrom(subModuleType) || subModuleType.IsAssignableFrom(serviceType))
            {
                object service = SitedSubModuleService();
                if (serviceType.IsInstanceOfType(service)) return service;
            }
            return null;
        }

        /// <summary>Hands the module to the services that need it.</summary>
        internal void SiteService(object service)
        {
            if (service is StatusService) ((StatusService)service).mModule = this;
            if (service is SequenceService) ((SequenceService)service).mModule = this;
        }

        /// <summary>Made on demand rather than held in the list; the base has none.</summary>
        protected virtual Agilent.CalTest.Common.Services.SubModuleService SubModuleService
        {
            get { return null; }
        }

        /// <summary>The module's sub-module service, sited with the module's configuration service.</summary>
        internal Agilent.CalTest.Common.Services.SubModuleService SitedSubModuleService()
        {
            Agilent.CalTest.Common.Services.SubModuleService service = SubModuleService;
            if (service != null) service.SetConfigurationService(mConfigurationService);
            return service;
        }
    }

    /// <summary>
    /// A module whose operations are the classes of its own assembly that carry
    /// CalTestAlgorithmAttribute. Perform runs one of them through its life cycle.
    /// </summary>
    public class TmrCalTestModule : CalTestModule
    {
        private Dictionary<int, Type> mAlgorithmTypes;

        public TmrCalTestModule()
        {
            Add(new PauseService(this));
            Add(new InMemoryGraphingService());
        }

        #region Operations
        /// <summary>Algorithm classes of the module's assembly by id (abstract classes and classes without the attribute left out).</summary>
        private Dictionary<int, Type> AlgorithmTypes
        {
            get
            {
                if (mAlgorithmTypes == null)
                {
                    mAlgorithmTypes = new Dictionary<int, Type>();
                    Type[] types;
                    try { types = GetType().Assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type type in types)
                    {
                        if (type.IsAbstract || !typeof(TmrMeasurementModule).IsAssignableFrom(type)) continue;
                        object[] attributes = type.GetCustomAttributes(typeof(CalTestAlgorithmAttribute), false);
                        if (attributes.Length > 0)
                            mAlgorithmTypes[((CalTestAlgorithmAttribute)attributes[0]).OperationNumber] = type;
                    }
                }
                return mAlgorithmTypes;
            }
        }

        protected virtual Dictionary<int, CalTestAlgorithmAttribute> GetAllPossibleAlgorithms()
        {
            return AlgorithmTypes.ToDictionary(pair => pair.Key, pair => CalTestAlgorithmAttribute.GetAttribute(pair.Value));
        }

        private CalTestAlgorithmAttribute GetAlgorithm(int operationId)
        {
            CalTestAlgorithmAttribute attribute;
            if (!GetAllPossibleAlgorithms().TryGetValue(operationId, out attribute))
                throw new ArgumentException(string.Format("{0} has no operation {1}", GetType().Name, operationId));
            return attribute;
        }

        /// <summary>Every operation id of the module, ascending, whatever the type asked for.</summary>
        public List<int> GetOperationIDs(OperationTypeEnum operationType)
        {
            List<int> ids = GetAllPossibleAlgorithms().Keys.ToList();
            ids.Sort();
            return ids;
        }

        public string GetOperationName(int operationId)
        {
            return GetAlgorithm(operationId).OperationName;
        }

        public OperationRecoverTypeEnum GetOperationRecoverType(int operationId)
        {
            return GetAlgorithm(operationId).RecoverType;
        }

        public virtual string GetOperationGroupName(int operationID)
        {
            return GetType().Name;
        }

        /// <summary>
        /// The names in the [Resource] fields of the operation's class and all its base classes
        /// (private fields included), each once, the most derived class first.
        /// </summary>
        public List<string> GetOperationDevices(int operationId)
        {
            GetAlgorithm(operationId);
            List<string> names = new List<string>();
            for (Type type = AlgorithmTypes[operationId]; type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    foreach (ResourceAttribute resource in field.GetCustomAttributes(typeof(ResourceAttribute), false))
                    {
                        if (!names.Contains(resource.Name)) names.Add(resource.Name);
                    }
                }
            }
            return names;
        }

        public virtual Dictionary<string, List<string>> ExpectedFlagsAndValues
        {
            get { return new Dictionary<string, List<string>>(); }
        }
        #endregion

        #region Services
        protected IRunInfoService RunInfoService
        {
            get { return (IRunInfoService)GetService(typeof(IRunInfoService)); }
        }

        protected IResultsService ResultsService
        {
            get { return (IResultsService)GetService(typeof(IResultsService)); }
        }

        /// <summary>Adds the run-info and results services (in-memory stand-ins) unless there are some.</summary>
        protected void AddTmrServicesToContainer()
        {
            if (RunInfoService == null) Add(new RunInfoService());
            if (ResultsService == null) Add(new ResultsService(RunInfoService));
        }
        #endregion

        #region Sequence and log file
        public virtual void StartSequence() { }

        public virtual void EndSequence() { }

        public virtual void WriteLogfileHeader(TmrMeasurementModule measurement)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, "Test Name: " + measurement.OperationName);
        }

        public virtual void WriteLogfileFooter(TmrMeasurementModule measurement, CalTestStatusEnum outcome)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, "Cal/Test Status: " + outcome.ToString().ToUpper());
        }
        #endregion

        #region Perform
        /// <summary>
        /// Runs one operation: header, UserAssemble, UserSetup, UserRun, UserCleanup (also after an
        /// exception), cal array write-back, footer, status to the status service.
        /// Outcome Pass/Fail/Abort gives Passed/Failed/Aborted. An exception goes to the sequence
        /// service's CheckOnError: Failed when it returns, Aborted when it throws. A Failed outcome
        /// goes to CheckOnFail: Aborted when it throws. An abort from the pause service: Aborted.
        /// </summary>
        public CalTestStatusEnum Perform(int operationId, object[] parameters)
        {
            Type type = AlgorithmTypes[operationId];

            foreach (Type serviceType in new[] { typeof(StatusService), typeof(SequenceService) })
            {
                object shared = GetService(serviceType);
                if (shared != null) SiteService(shared);
            }
            LoggingUtils.Logger = (LoggingService)GetService(typeof(LoggingService));
            LoggingUtils.SetVerbosity(mConfigurationService.GetFlag("LogVerbosity"));
            SequenceService sequence = (SequenceService)GetService(typeof(SequenceService));
            // A new operation gets new drivers, so flags such as "LF Channel" take effect.
            SitedSubModuleService()?.ReleaseDrivers();

            TmrMeasurementModule measurement = null;
            PrimaryOutcome outcome = PrimaryOutcome.Pass;
            Exception failure = null;
            bool assembled = false;
            try
            {
                measurement = (TmrMeasurementModule)Activator.CreateInstance(type, true);
                measurement.Site(this);
                WriteLogfileHeader(measurement);
                assembled = true;
                measurement.RunAssemble();
                measurement.RunSetup();
                outcome = measurement.UserRun(parameters);
            }
            catch (Exception e)
            {
                failure = e;
            }
            if (assembled)
            {
                try { measurement.RunCleanup(); }
                catch (Exception e)
                {
                    if (failure == null) failure = e;
                    else LoggingUtils.logErrorMessage("UserCleanup", e.Message);
                }
            }

            CalTestStatusEnum status;
            if (failure is OperationAbortedException)
            {
                status = CalTestStatusEnum.Aborted;
            }
            else if (failure != null)
            {
                LoggingUtils.logErrorMessage(type.Name, failure.Message);
                status = CalTestStatusEnum.Failed;
                try { if (sequence != null) sequence.CheckOnError(measurement, failure); }
                catch { status = CalTestStatusEnum.Aborted; }
            }
            else
            {
                status = outcome == PrimaryOutcome.Pass ? CalTestStatusEnum.Passed
                       : outcome == PrimaryOutcome.Fail ? CalTestStatusEnum.Failed : CalTestStatusEnum.Aborted;
                if (status == CalTestStatusEnum.Failed)
                {
                    try { if (sequence != null) sequence.CheckOnFail(measurement); }
                    catch { status = CalTestStatusEnum.Aborted; }
                }
            }

            if (measurement != null)
            {
                try { measurement.FinishCalArrays(status == CalTestStatusEnum.Passed); }
                catch (Exception e)
                {
                    LoggingUtils.logErrorMessage("Cal array write-back", e.Message);
                    if (status == CalTestStatusEnum.Passed) status = CalTestStatusEnum.Failed;
                }
                try { WriteLogfileFooter(measurement, status); }
                catch (Exception e) { LoggingUtils.logErrorMessage("WriteLogfileFooter", e.Message); }
            }

            StatusService statusService = (StatusService)GetService(typeof(StatusService));
            if (statusService != null) statusService.UpdateCalTestStatus(measurement, status);
            return status;
        }
        #endregion

        public virtual void Dispose() { }
    }
}
