// Stand-in for the calibration framework's services (Agilent.CalTest.ModuleCommon and
// Agilent.CalTest.Common.Services): the interfaces the project calls, the base classes the harness
// overrides, and plain in-memory services for configuration, pause, run info and results.
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.CalTest.ModuleCommon;
using Agilent.Gondor.Base;

namespace Agilent.CalTest.ModuleCommon
{
    #region Interfaces
    public interface IConfigurationService
    {
        /// <summary>The flag's value, null when it is not set.</summary>
        string GetFlag(string name);
        void SetFlag(string name, string value);
        string WorkingDirectory { get; set; }
    }

    public interface IEquipmentService
    {
        object GetDevice(string deviceName, Type deviceType);
    }

    public interface ILoggingService
    {
    }

    public interface ISequenceService
    {
        int PopupDialogBox(string msg, string sk1Title, string sk2Title, string sk3Title, string sk4Title, string sk5Title);
    }

    public interface IPauseService
    {
        /// <summary>Throws OperationAbortedException when an abort is requested.</summary>
        void Check(object requestor);
    }

    public interface IGraphingService
    {
        IXYGraphProperties GetGraphProperties();
        IXYCurveProperties GetCurveProperties();
        void PlotCurveOnGraph(IXYGraphProperties graph, IXYCurveProperties curve);
        void SaveAllGraphsToFiles(bool overwrite);
        void CloseAllGraphs();
    }

    public interface IResultsService
    {
        void Open(object requestor, string name, string type);
        void Open(object requestor, string name, string type, object parent);
        void AddValue(object requestor, string name, object value, params Attribute[] attributes);
        void AddValue(object requestor, string name, object value, string units);
        void Publish(object requestor);
    }

    public interface IRunInfoService
    {
        string CurrentFieldPath { get; set; }
        string RootFieldPath { get; }
    }
    #endregion

    #region Base classes the harness derives from
    /// <summary>Logging: the base does nothing; the harness's RpcLoggingService sends it to the host.</summary>
    public class LoggingService : ILoggingService
    {
        public virtual void OpenLog() { }
        public virtual void CloseLog() { }
        public virtual void WriteLog(string text) { }
        public virtual void OpenRecord() { }
        public virtual void CloseRecord() { }
        public virtual void WriteRecord(string text) { }
    }

    public struct ConditionStruct
    {
        public ConditionStruct(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name;
        public string Value;
    }

    public struct ResultStruct
    {
        public ResultStruct(Dictionary<string, ConditionStruct> conditions, double lowerLimit, double upperLimit, double datum, string units, CalTestStatusEnum result)
        {
            Conditions = conditions;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
            Datum = datum;
            Units = units;
            Result = result;
        }

        public Dictionary<string, ConditionStruct> Conditions;
        public double LowerLimit;
        public double UpperLimit;
        public double Datum;
        public string Units;
        public CalTestStatusEnum Result;
    }

    /// <summary>Operation and condition status. Sited by the module it is added to (and by the one performing).</summary>
    public class StatusService
    {
        internal CalTestModule mModule;

        public virtual void UpdateCalTestStatus(object operation, CalTestStatusEnum status) { }

        public virtual void UpdateConditionStatus(object operation, string condition, double datum, double upperLimit, double lowerLimit, CalTestStatusEnum result) { }

        /// <summary>The module's logging service.</summary>
        protected LoggingService Logger
        {
            get { return mModule == null ? null : (LoggingService)mModule.GetService(typeof(LoggingService)); }
        }

        /// <summary>One line: the conditions (name=value), lower limit, datum, upper limit, units and result.</summary>
        public string GenerateRecordString(ResultStruct result)
        {
            string conditions = result.Conditions == null ? ""
                : string.Join(", ", result.Conditions.Values.Select(c => string.IsNullOrEmpty(c.Value) ? c.Name : c.Name + "=" + c.Value));
            return string.Format("{0}\tLL: {1}\tDatum: {2}\tUL: {3}\t{4}\t{5}", conditions, result.LowerLimit, result.Datum, result.UpperLimit, result.Units, result.Result);
        }
    }

    /// <summary>The sequence: abort requests, error and failure checks, progress and dialogs.</summary>
    public class SequenceService : ISequenceService
    {
        internal CalTestModule mModule;

        public virtual bool AbortRequested { get; set; }

        /// <summary>Returning ends the operation as Failed; throwing ends it as Aborted.</summary>
        public virtual void CheckOnError(object requestor, Exception exception) { }

        /// <summary>Returning keeps the operation Failed; throwing ends it as Aborted.</summary>
        public virtual void CheckOnFail(object requestor) { }

        public virtual void SetPercentComplete(object caller, int percent) { }

        /// <summary>The base answers 1, the first soft key.</summary>
        public virtual int PopupDialogBox(string msg, string sk1Title, string sk2Title, string sk3Title, string sk4Title, string sk5Title)
        {
            return 1;
        }

        /// <summary>The configuration service of the module the service is sited in.</summary>
        protected IConfigurationService ConfigurationService
        {
            get { return mModule == null ? null : mModule.mConfigurationService; }
        }
    }

    public class EquipmentService : IEquipmentService, IDisposable
    {
        public virtual object GetDirectIODevice(string deviceName) { return null; }
        public virtual object GetDevice(string deviceName, Type deviceType) { return null; }
        public void Dispose() { }
    }

    public class DatapointService
    {
        protected DatapointService() { }
    }
    #endregion

    #region The module's own services
    /// <summary>Flags by exact name, and the working directory.</summary>
    public class ConfigurationService : IConfigurationService
    {
        private readonly Dictionary<string, string> mFlags = new Dictionary<string, string>();

        public string GetFlag(string name)
        {
            string value;
            return mFlags.TryGetValue(name, out value) ? value : null;
        }

        public void SetFlag(string name, string value)
        {
            mFlags[name] = value;
        }

        public string WorkingDirectory { get; set; }
    }

    /// <summary>Check throws OperationAbortedException when the module's sequence service asks for an abort.</summary>
    public class PauseService : IPauseService
    {
        private readonly CalTestModule mModule;

        public PauseService(CalTestModule module)
        {
            mModule = module;
        }

        public void Check(object requestor)
        {
            SequenceService sequence = (SequenceService)mModule.GetService(typeof(SequenceService));
            if (sequence != null && sequence.AbortRequested) throw new OperationAbortedException();
        }
    }

    public class RunInfoService : IRunInfoService
    {
        public string CurrentFieldPath { get; set; }
        public string RootFieldPath { get { return "/"; } }
    }

    /// <summary>One results record: its name and the run info's current field path when it was opened.</summary>
    public class ResultRecord
    {
        public string Name;
        public string FieldPath;
    }

    /// <summary>
    /// Results in memory. Open starts a record for the requestor (inside its open one, if any);
    /// AddValue keeps nothing; Publish closes the requestor's innermost open record and adds it to
    /// Published.
    /// </summary>
    public class ResultsService : IResultsService
    {
        private readonly IRunInfoService mRunInfo;
        private readonly Dictionary<object, Stack<ResultRecord>> mOpen = new Dictionary<object, Stack<ResultRecord>>();

        public ResultsService(IRunInfoService runInfo)
        {
            mRunInfo = runInfo;
        }

        public readonly List<ResultRecord> Published = new List<ResultRecord>();

        public void Open(object requestor, string name, string type)
        {
            Open(requestor, name, type, null);
        }

        public void Open(object requestor, string name, string type, object parent)
        {
            Stack<ResultRecord> open;
            if (!mOpen.TryGetValue(requestor, out open)) mOpen[requestor] = open = new Stack<ResultRecord>();
            open.Push(new ResultRecord { Name = name, FieldPath = mRunInfo == null ? null : mRunInfo.CurrentFieldPath });
        }

        public void AddValue(object requestor, string name, object value, params Attribute[] attributes) { }

        public void AddValue(object requestor, string name, object value, string units) { }

        public void Publish(object requestor)
        {
            Stack<ResultRecord> open;
            if (mOpen.TryGetValue(requestor, out open) && open.Count > 0) Published.Add(open.Pop());
        }
    }
    #endregion
}

namespace Agilent.CalTest.Common.Services
{
    /// <summary>
    /// Hands out the drivers ("sub-modules") of an operation by name, cached by name; a derived class
    /// makes them from the equipment service's devices. The module sites it with its configuration service.
    /// </summary>
    public class SubModuleService : IDisposable
    {
        protected IEquipmentService mEquipmentService;
        protected Dictionary<string, object> mDriverDictionary = new Dictionary<string, object>();
        private IConfigurationService mConfigurationService;

        public SubModuleService(IEquipmentService eqService)
        {
            mEquipmentService = eqService;
        }

        protected IConfigurationService ConfigurationService
        {
            get { return mConfigurationService; }
        }

        internal void SetConfigurationService(IConfigurationService configurationService)
        {
            mConfigurationService = configurationService;
        }

        /// <summary>The cached driver of that name, or null (or an exception when asked for).</summary>
        protected object GetSubmodule(object requestor, string moduleName, bool throwException)
        {
            object driver;
            if (mDriverDictionary.TryGetValue(moduleName, out driver)) return driver;
            if (throwException) throw new Exception("SubModuleService has no sub-module named " + moduleName);
            return null;
        }

        /// <summary>The base: the cached driver of that name, or null (or an exception when asked for).</summary>
        public virtual object GetSubmodule(object requestor, string moduleName, Type type, bool throwException)
        {
            return GetSubmodule(requestor, moduleName, throwException);
        }

        public object GetSubmodule(object requestor, string moduleName, Type type)
        {
            return GetSubmodule(requestor, moduleName, type, false);
        }

        /// <summary>Forgets the cached drivers.</summary>
        internal void ReleaseDrivers()
        {
            mDriverDictionary.Clear();
        }

        /// <summary>Forgets the cached drivers (none of them is disposable).</summary>
        public void Dispose()
        {
            ReleaseDrivers();
        }
    }
}
