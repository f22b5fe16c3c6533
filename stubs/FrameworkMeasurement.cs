// Stand-in for the calibration framework's measurement side (Agilent.CalTest.ModuleCommon): the
// measurement base class (life cycle hooks, services through the module it is sited in, cal arrays
// held for read-write with their original values, status, progress), the measurement and setting
// objects, and the offset search. MinimizeOffsetIteration/IterationRoutines are a stand-in: they take
// the target, the tolerance and the number of measurements from the call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.ModuleCommon
{
    public abstract class TmrMeasurementModule : MeasurementModule
    {
        /// <summary>A cal array held for read-write: the list handed out and a copy of its original values.</summary>
        private class HeldArray
        {
            public List<double> Values;
            public List<double> Original;
        }

        private TmrCalTestModule mModule;
        private readonly Dictionary<string, HeldArray> mHeldArrays = new Dictionary<string, HeldArray>();
        private bool mCommitted;
        private int mTotalSteps;
        private int mStepsDone;

        protected TmrMeasurementModule() { }

        /// <summary>The container is not used: a measurement is sited in its module by Perform.</summary>
        protected TmrMeasurementModule(IContainer container) { }

        internal void Site(TmrCalTestModule module)
        {
            mModule = module;
        }

        #region Identity and status
        public virtual int OperationNumber
        {
            get
            {
                CalTestAlgorithmAttribute attribute = CalTestAlgorithmAttribute.GetAttribute(this);
                return attribute == null ? 0 : attribute.OperationNumber;
            }
        }

        public string OperationName
        {
            get
            {
                CalTestAlgorithmAttribute attribute = CalTestAlgorithmAttribute.GetAttribute(this);
                return attribute == null ? GetType().Name : attribute.OperationName;
            }
        }

        /// <summary>Starts as Pass.</summary>
        protected PrimaryOutcome Status { get; set; }

        /// <summary>A false makes the status Fail (an Abort stays); a true never brings it back to Pass.</summary>
        protected void UpdateStatus(bool passed)
        {
            if (!passed && Status != PrimaryOutcome.Abort) Status = PrimaryOutcome.Fail;
        }
        #endregion

        #region Services
        protected object GetService(Type serviceType)
        {
            return mModule == null ? null : mModule.GetService(serviceType);
        }

        private SequenceService Sequence
        {
            get { return (SequenceService)GetService(typeof(SequenceService)); }
        }

        protected bool AbortRequested
        {
            get { return Sequence != null && Sequence.AbortRequested; }
        }

        protected IPauseService PauseService
        {
            get { return (IPauseService)GetService(typeof(IPauseService)); }
        }

        protected IGraphingService GraphingService
        {
            get { return (IGraphingService)GetService(typeof(IGraphingService)); }
        }

        protected IResultsService ResultsService
        {
            get { return (IResultsService)GetService(typeof(IResultsService)); }
        }

        protected Agilent.CalTest.Common.Services.SubModuleService SubmoduleService
        {
            get { return mModule == null ? null : mModule.SitedSubModuleService(); }
        }
        #endregion

        #region Life cycle
        protected virtual void UserAssemble() { }
        protected virtual void UserSetup() { }
        public virtual PrimaryOutcome UserRun(object[] passParameters) { return Status; }
        protected virtual void UserCleanup() { }

        internal void RunAssemble() { UserAssemble(); }
        internal void RunSetup() { UserSetup(); }
        internal void RunCleanup() { UserCleanup(); }
        #endregion

        #region Results
        protected virtual void UpdateIndexedResult(string arrayName, int calArrayIndex, double value, string valueUnits, double uL, double lL) { }
        protected virtual void UpdateFrequencyIndexedResult(string arrayName, double frequency_MHz, double value, string valueUnits, double uL, double lL) { }
        #endregion

        #region Cal arrays
        // The device side: a measurement that holds cal arrays overrides these.
        protected virtual void WriteCalArray(string calArrayName, List<double> array) { }
        protected virtual List<double> GetCalArray(string calArrayName) { return new List<double>(); }
        protected virtual void SetCalArraySize(string calArrayName, int size) { }
        protected virtual int GetCalArraySize(string calArrayName) { return 0; }
        protected virtual void PersistCalArrays() { }
        protected virtual void ApplyCalArrays() { }

        protected List<double> GetCalArrayForRead(string calArrayName)
        {
            return GetCalArray(calArrayName);
        }

        /// <summary>
        /// The array, held until committed: asking again for a held array returns the same list.
        /// </summary>
        protected List<double> GetCalArrayForReadWrite(string calArrayName)
        {
            HeldArray held;
            if (!mHeldArrays.TryGetValue(calArrayName, out held))
            {
                List<double> values = GetCalArray(calArrayName);
                held = new HeldArray { Values = values, Original = new List<double>(values) };
                mHeldArrays.Add(calArrayName, held);
            }
            return held.Values;
        }

        /// <summary>
        /// A passed array is written to the DUT; a failed one gets its original values back (in the
        /// list and on the DUT) when the flag RestoreOriginalDataOnAbortOrFail is "true". Either way
        /// the array is no longer held.
        /// </summary>
        protected void CommitModifiedArrayToDut(bool commit, string calArrayName)
        {
            HeldArray held;
            if (!mHeldArrays.TryGetValue(calArrayName, out held))
            {
                LoggingUtils.logErrorMessage("CommitModifiedArrayToDut", calArrayName + " was not read for read-write");
                return;
            }
            mHeldArrays.Remove(calArrayName);
            mCommitted |= commit;
            if (commit) WriteHeldArray(calArrayName, held.Values, held.Original.Count);
            else if (RestoreOriginalData) Restore(calArrayName, held);
        }

        private bool RestoreOriginalData
        {
            get
            {
                IConfigurationService configuration = (IConfigurationService)GetService(typeof(IConfigurationService));
                string flag = configuration == null ? null : configuration.GetFlag("RestoreOriginalDataOnAbortOrFail");
                return string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase);
            }
        }

        private void WriteHeldArray(string calArrayName, List<double> values, int originalSize)
        {
            if (values.Count != originalSize) SetCalArraySize(calArrayName, values.Count);
            WriteCalArray(calArrayName, values);
        }

        /// <summary>Puts the original values back in the list and on the DUT (nothing to do when unchanged).</summary>
        private bool Restore(string calArrayName, HeldArray held)
        {
            if (held.Values.SequenceEqual(held.Original)) return false;
            int modifiedSize = held.Values.Count;
            held.Values.Clear();
            held.Values.AddRange(held.Original);
            WriteHeldArray(calArrayName, held.Values, modifiedSize);
            return true;
        }

        /// <summary>
        /// End of the operation: the arrays still held are written when it passed; when it did not, they
        /// are restored (flag RestoreOriginalDataOnAbortOrFail "true"; those changed) or left as they are.
        /// Then ApplyCalArrays and PersistCalArrays when the operation wrote arrays (committed during it,
        /// or held ones on a pass), else ApplyCalArrays alone when arrays were restored.
        /// </summary>
        internal void FinishCalArrays(bool passed)
        {
            bool restore = !passed && RestoreOriginalData, written = false;
            foreach (KeyValuePair<string, HeldArray> held in mHeldArrays)
            {
                if (passed) WriteHeldArray(held.Key, held.Value.Values, held.Value.Original.Count);
                else if (restore && Restore(held.Key, held.Value)) written = true;
            }
            if (mCommitted || (passed && mHeldArrays.Count > 0)) { ApplyCalArrays(); PersistCalArrays(); }
            else if (written) ApplyCalArrays();
            mHeldArrays.Clear();
        }
        #endregion

        #region Progress and time
        protected void SetProgressBarTotalSteps(int totalSteps)
        {
            mTotalSteps = totalSteps;
            mStepsDone = 0;
            if (Sequence != null) Sequence.SetPercentComplete(this, 0);
        }

        protected void IncrementProgress()
        {
            mStepsDone++;
            int percent = mTotalSteps > 0 ? System.Math.Min(100, mStepsDone * 100 / mTotalSteps) : 100;
            if (Sequence != null) Sequence.SetPercentComplete(this, percent);
        }

        protected void Sleep(int milliseconds, out bool aborted)
        {
            Thread.Sleep(milliseconds);
            aborted = AbortRequested;
        }
        #endregion
    }

    #region Measurement and setting objects, iteration
    /// <summary>A measurement: SetupMeas once, then MakeMeas for each reading.</summary>
    public class Meas
    {
        public Meas() { }

        public Meas(string name)
        {
            Name = name;
        }

        public string Name { get; protected set; }

        public virtual void SetupMeas() { }

        public virtual double MakeMeas() { return double.NaN; }
    }

    /// <summary>A setting applied within [MinValue, MaxValue]; Value is the last one applied.</summary>
    public class Setting
    {
        public Setting(string name, double initialValue, double minValue, double maxValue, double stepValue)
        {
            Name = name;
            Value = initialValue;
            MinValue = minValue;
            MaxValue = maxValue;
            StepValue = stepValue;
        }

        public string Name { get; private set; }
        public double Value { get; private set; }
        public double MinValue { get; private set; }
        public double MaxValue { get; private set; }
        public double StepValue { get; private set; }

        /// <summary>Clamps the value into the range, applies it and remembers it.</summary>
        public void Apply(double value)
        {
            Value = System.Math.Max(MinValue, System.Math.Min(MaxValue, value));
            ApplyValue(Value);
        }

        protected virtual void ApplyValue(double value) { }
    }

    public class DelegateMeasObj : Meas
    {
        private readonly Func<double> mMeasure;

        public DelegateMeasObj(Func<double> measure, string name)
            : base(name)
        {
            mMeasure = measure;
        }

        public override double MakeMeas()
        {
            return mMeasure();
        }
    }

    public class DelegateSettingObj : Setting
    {
        private readonly Action<double> mApply;

        public DelegateSettingObj(Action<double> apply, string name, double initialValue, double minValue, double maxValue, double stepValue)
            : base(name, initialValue, minValue, maxValue, stepValue)
        {
            mApply = apply;
        }

        protected override void ApplyValue(double value)
        {
            mApply(value);
        }
    }

    /// <summary>
    /// Stand-in: a search of a setting (within [minSetting, maxSetting], in the setting's steps)
    /// that brings a measurement within tolerance of a target. Target, tolerance and the most
    /// measurements to make are taken from the call, in that order after the range.
    /// </summary>
    public class MinimizeOffsetIteration
    {
        public MinimizeOffsetIteration(string name, Setting setting, Meas meas, double initialSetting, double minSetting, double maxSetting, double target, double tolerance, int maxIterations)
        {
            Name = name;
            Setting = setting;
            Measurement = meas;
            SettingValue = initialSetting;
            MinSetting = minSetting;
            MaxSetting = maxSetting;
            Target = target;
            Tolerance = tolerance;
            MaxIterations = maxIterations;
        }

        public string Name { get; private set; }
        public Setting Setting { get; private set; }
        public Meas Measurement { get; private set; }
        public double MinSetting { get; private set; }
        public double MaxSetting { get; private set; }
        public double Target { get; private set; }
        public double Tolerance { get; private set; }
        public int MaxIterations { get; private set; }

        /// <summary>The setting last applied.</summary>
        public double SettingValue { get; private set; }

        /// <summary>The reading at SettingValue (NaN before the first MakeMeas).</summary>
        public double LastMeasurement { get; private set; } = double.NaN;

        /// <summary>Applies the current setting and measures.</summary>
        public void MakeMeas()
        {
            MeasureAt(SettingValue);
        }

        internal void MeasureAt(double setting)
        {
            SettingValue = System.Math.Max(MinSetting, System.Math.Min(MaxSetting, setting));
            Setting.Apply(SettingValue);
            LastMeasurement = Measurement.MakeMeas();
        }

        internal bool WithinTolerance
        {
            get { return System.Math.Abs(LastMeasurement - Target) <= Tolerance; }
        }
    }

    public static class IterationRoutines
    {
        /// <summary>
        /// Secant search from the iteration's current setting: the first step probes one setting
        /// step away to learn the slope. result 0 when the reading ends within tolerance of the
        /// target, 1 when it does not within the iteration's measurements (or the range ends).
        /// computedMinSetting is the setting reached, rounded.
        /// </summary>
        public static void minimizeOffset(MinimizeOffsetIteration iteration, out int computedMinSetting, out int result)
        {
            if (double.IsNaN(iteration.LastMeasurement)) iteration.MakeMeas();
            double step = iteration.Setting.StepValue > 0 ? iteration.Setting.StepValue : 1.0;
            double slope = double.NaN;
            for (int i = 1; i < iteration.MaxIterations && !iteration.WithinTolerance; i++)
            {
                double setting = iteration.SettingValue, reading = iteration.LastMeasurement;
                double next = double.IsNaN(slope) || slope == 0
                    ? (setting + step <= iteration.MaxSetting ? setting + step : setting - step)
                    : setting + System.Math.Round((iteration.Target - reading) / slope / step) * step;
                next = System.Math.Max(iteration.MinSetting, System.Math.Min(iteration.MaxSetting, next));
                if (next == setting) break;
                iteration.MeasureAt(next);
                double newSlope = (iteration.LastMeasurement - reading) / (next - setting);
                if (newSlope != 0 && !double.IsNaN(newSlope)) slope = newSlope;
            }
            computedMinSetting = Convert.ToInt32(iteration.SettingValue);
            result = iteration.WithinTolerance ? 0 : 1;
        }
    }
    #endregion
}
