// Stand-in for the instrument driver libraries the project was written against (Agilent.Etms.* drivers and
// interfaces, and the measurement objects of Agilent.CalTest.Common.CommonTypes). It is not the vendor's code.
// Only the members the project calls are here. Every member speaks SCPI to its IDirectIO (the table in
// DESIGN.md; a query is WriteString then ReadString) and computes what it returns from the instrument's
// answers. Numbers are written and read with the invariant culture.
// Units: the DUT's frequencies are plain numbers in MHz (FREQ, FREQ? MAX, DIAG:POW:MAX?); the power
// sensor's and the analyzer's frequencies are plain numbers in Hz, SCPI's default unit.
// The five frequency-plan members of ITBirdAdjustment are in FrequencyPlan.cs (partial class TBirdDutDriver).

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.Drivers.Interfaces
{
    /// <summary>A message-based connection to one instrument.</summary>
    public interface IDirectIO
    {
        void WriteString(string command);
        string ReadString();
    }

    /// <summary>SCPI helpers shared by the driver stand-ins.</summary>
    internal static class Scpi
    {
        /// <summary>Sends a query and returns the answer without surrounding white space.</summary>
        public static string Query(IDirectIO io, string query)
        {
            io.WriteString(query);
            string answer = io.ReadString();
            return (answer == null) ? "" : answer.Trim();
        }

        public static string Num(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string Bool(bool state)
        {
            return state ? "1" : "0";
        }

        public static double QueryDouble(IDirectIO io, string query)
        {
            string answer = Query(io, query);
            double value;
            if (!double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new FormatException(string.Format("Instrument answered \"{0}\" to {1}; a number was expected.", answer, query));
            return value;
        }

        public static int QueryInt(IDirectIO io, string query)
        {
            return (int)Math.Round(QueryDouble(io, query));
        }

        public static bool QueryBool(IDirectIO io, string query)
        {
            string answer = Query(io, query);
            switch (answer.ToUpperInvariant())
            {
                case "1": case "+1": case "ON": case "TRUE":
                    return true;
                case "0": case "+0": case "OFF": case "FALSE":
                    return false;
            }
            throw new FormatException(string.Format("Instrument answered \"{0}\" to {1}; 1 or 0 was expected.", answer, query));
        }

        /// <summary>Field <paramref name="index"/> (from 0) of a comma separated answer; "" when absent.</summary>
        public static string Field(string answer, int index)
        {
            string[] fields = answer.Split(',');
            return (index < fields.Length) ? fields[index].Trim() : "";
        }
    }
}

namespace Agilent.Etms.DutDrivers.SS
{
    /// <summary>What every T-Bird DUT driver has: the connection and the instrument's identity.</summary>
    public class TBirdDutBase
    {
        protected readonly IDirectIO mDevice;

        protected TBirdDutBase(IDirectIO device)
        {
            mDevice = device;
        }

        /// <summary>Logs the DUT's identity and options.</summary>
        public void DisplayInstrumentInfo()
        {
            string idn = Scpi.Query(mDevice, "*IDN?");
            string options = Scpi.Query(mDevice, "*OPT?");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, "Instrument: " + idn);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, "Options: " + options);
        }
    }

    /// <summary>The T-Bird DUT driver: adjustment members over SCPI.</summary>
    public partial class TBirdDutDriver : TBirdDutBase, ITBirdAdjustment
    {
        private const int MAX_ERRORS_READ = 100;

        public TBirdDutDriver(IDirectIO device)
            : base(device)
        {
        }

        #region Device access

        public void WriteDevice(string command)
        {
            mDevice.WriteString(command);
        }

        public string ReadDevice()
        {
            return mDevice.ReadString();
        }

        public string QueryDevice(string query)
        {
            mDevice.WriteString(query);
            return mDevice.ReadString();
        }

        /// <summary>Reads the error queue until it is empty, logging each error.</summary>
        public void CheckInstErrors()
        {
            for (int i = 0; i < MAX_ERRORS_READ; i++)
            {
                string error = Scpi.Query(mDevice, "SYST:ERR?");
                if (error == "" || error.StartsWith("+0") || error.StartsWith("0"))
                    break;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, "Instrument error: " + error);
            }
        }

        public void AdjustmentPreset()
        {
            mDevice.WriteString("SYST:PRES");
        }

        public void OperationComplete()
        {
            Scpi.Query(mDevice, "*OPC?");
        }

        #endregion

        #region Identity

        public string ModelNumber
        {
            get { return Scpi.Field(Scpi.Query(mDevice, "*IDN?"), 1); }
        }

        public string Options
        {
            get { return Scpi.Query(mDevice, "*OPT?").Trim('"'); }
        }

        public string GetOptionString()
        {
            return Options;
        }

        public string ModuleHWID(string moduleName)
        {
            return Scpi.Query(mDevice, string.Format("DIAG:HWID? \"{0}\"", moduleName));
        }

        public int HbdHwid
        {
            get { return Scpi.QueryInt(mDevice, "DIAG:HWID? \"HBD\""); }
        }

        public int MidHwid
        {
            get { return Scpi.QueryInt(mDevice, "DIAG:HWID? \"MID\""); }
        }

        public int EatHwid
        {
            get { return Scpi.QueryInt(mDevice, "DIAG:HWID? \"EAT\""); }
        }

        #endregion

        #region Output settings

        public bool RFState
        {
            get { return Scpi.QueryBool(mDevice, "OUTP?"); }
            set { mDevice.WriteString("OUTP " + Scpi.Bool(value)); }
        }

        public double Frequency_MHz
        {
            set { mDevice.WriteString("FREQ " + Scpi.Num(value)); }
        }

        public double FastFrequency_MHz
        {
            set { mDevice.WriteString("FREQ " + Scpi.Num(value)); }
        }

        public double FrequencyMax_MHz
        {
            get { return Scpi.QueryDouble(mDevice, "FREQ? MAX"); }
        }

        public double Amplitude_dBm
        {
            get { return Scpi.QueryDouble(mDevice, "POW?"); }
            set { mDevice.WriteString("POW " + Scpi.Num(value)); }
        }

        public double AmplitudeMaxSpecPower_dBm(double frequency_MHz)
        {
            return Scpi.QueryDouble(mDevice, "DIAG:POW:MAX? " + Scpi.Num(frequency_MHz));
        }

        public double AttenTripPoint_dBm
        {
            get { return Scpi.QueryDouble(mDevice, "DIAG:ATT:TRIP?"); }
        }

        public double ModScaleNominal(int hwc)
        {
            return Scpi.QueryDouble(mDevice, "DIAG:MOD:SCAL:NOM? " + hwc.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The state, "true" or "false", is sent as 1 or 0.</summary>
        public void TemperatureCompStateSet(string state)
        {
            mDevice.WriteString("DIAG:TEMP:COMP " + Scpi.Bool(bool.Parse(state)));
        }

        public void AttenHoldModeSet(string mode)
        {
            mDevice.WriteString("DIAG:ATT:HOLD " + mode);
        }

        public bool InternalAlignment
        {
            set { mDevice.WriteString("DIAG:ALIG:INT " + Scpi.Bool(value)); }
        }

        public void FreqBandSet(int band)
        {
            mDevice.WriteString("DIAG:FREQ:BAND " + band.ToString(CultureInfo.InvariantCulture));
        }

        public void FreqModeSet(string mode)
        {
            mDevice.WriteString("DIAG:FREQ:MODE " + mode);
        }

        #endregion

        #region Latches and analog bus

        public double LatchRead(string latchName)
        {
            return Scpi.QueryDouble(mDevice, string.Format("DIAG:LATC? \"{0}\"", latchName));
        }

        public void LatchWrite(string latchName, double value)
        {
            mDevice.WriteString(string.Format("DIAG:LATC \"{0}\",{1}", latchName, Scpi.Num(value)));
        }

        /// <summary>The instrument's own conversion settings are used; the arguments are not sent.</summary>
        public double AbusRead(string abusName, int adcConversions, double settlingTime_us, double averaging)
        {
            return AbusRead(abusName);
        }

        public double AbusRead(string abusName)
        {
            return Scpi.QueryDouble(mDevice, string.Format("DIAG:ABUS? \"{0}\"", abusName));
        }

        #endregion

        #region Cal arrays

        public List<double> CalArrayRead(string calArrayName)
        {
            string query = string.Format("DIAG:CAL:ARR? \"{0}\"", calArrayName);
            string answer = Scpi.Query(mDevice, query);
            List<double> values = new List<double>();
            if (answer == "")
                return values;
            foreach (string field in answer.Split(','))
            {
                double value;
                if (!double.TryParse(field.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    throw new FormatException(string.Format("Instrument answered \"{0}\" to {1}; numbers were expected.", answer, query));
                values.Add(value);
            }
            return values;
        }

        /// <summary>An empty list is written by sizing the array to 0.</summary>
        public void CalArrayWrite(string calArrayName, List<double> values)
        {
            if (values.Count == 0)
            {
                CalArrayResize(calArrayName, 0);
                return;
            }
            List<string> fields = new List<string>();
            foreach (double value in values)
                fields.Add(Scpi.Num(value));
            mDevice.WriteString(string.Format("DIAG:CAL:ARR \"{0}\",{1}", calArrayName, string.Join(",", fields)));
        }

        public int CalArrayGetSize(string calArrayName)
        {
            return Scpi.QueryInt(mDevice, string.Format("DIAG:CAL:ARR:SIZE? \"{0}\"", calArrayName));
        }

        public void CalArrayResize(string calArrayName, int size)
        {
            mDevice.WriteString(string.Format("DIAG:CAL:ARR:SIZE \"{0}\",{1}", calArrayName, size.ToString(CultureInfo.InvariantCulture)));
        }

        public bool CalArrayExist(string calArrayName)
        {
            return CalArrayNames().Contains(calArrayName);
        }

        public void GetCalArrayNamesMatchingExpression(string expression, out List<string> arrayNames)
        {
            arrayNames = CalArrayNames().FindAll(name => Regex.IsMatch(name, expression));
        }

        /// <summary>The first array whose name matches; null when none does.</summary>
        public string GetSingleArrayNameMatchingExpression(string expression)
        {
            List<string> arrayNames;
            GetCalArrayNamesMatchingExpression(expression, out arrayNames);
            return (arrayNames.Count > 0) ? arrayNames[0] : null;
        }

        public void CalRefresh()
        {
            mDevice.WriteString("DIAG:CAL:REFR");
        }

        public void CalStoreToEeprom()
        {
            mDevice.WriteString("DIAG:CAL:STOR");
        }

        /// <summary>The catalog's names, quotes stripped.</summary>
        private List<string> CalArrayNames()
        {
            List<string> names = new List<string>();
            foreach (string field in Scpi.Query(mDevice, "DIAG:CAL:ARR:CAT?").Split(','))
            {
                string name = field.Trim().Trim('"');
                if (name != "")
                    names.Add(name);
            }
            return names;
        }

        #endregion

        #region User flatness

        public int numUserFlatnessPoints
        {
            get { return Scpi.QueryInt(mDevice, "CORR:FLAT:POIN?"); }
        }

        /// <summary>Frequency (Hz) of flatness point <paramref name="index"/>.</summary>
        public double getFlatnessCalFreq(int index)
        {
            return Scpi.QueryDouble(mDevice, "CORR:FLAT:FREQ? " + index.ToString(CultureInfo.InvariantCulture));
        }

        public void FlatnessCalPair(double frequency_Hz, double correction_dB)
        {
            mDevice.WriteString(string.Format("CORR:FLAT:PAIR {0},{1}", Scpi.Num(frequency_Hz), Scpi.Num(correction_dB)));
        }

        #endregion
    }
}

namespace Agilent.Etms.MeasurementDrivers
{
    public enum PwrMtrChannel
    {
        ChannelA,
        ChannelB
    }

    /// <summary>A power meter channel and its sensor.</summary>
    public class PowerSensorWithEPM : IPowerSensor
    {
        private readonly IDirectIO mDevice;

        public PowerSensorWithEPM(IDirectIO device)
        {
            mDevice = device;
        }

        public PwrMtrChannel Channel { get; set; }

        /// <summary>SCPI channel number: 1 for A, 2 for B.</summary>
        private int ChannelNumber
        {
            get { return (Channel == PwrMtrChannel.ChannelB) ? 2 : 1; }
        }

        public string ModelNumber
        {
            get { return Scpi.Field(Scpi.Query(mDevice, "*IDN?"), 1); }
        }

        public bool IsDualRange
        {
            get { return Scpi.QueryBool(mDevice, string.Format("SENS{0}:DUAL?", ChannelNumber)); }
        }

        /// <summary>Sent in Hz.</summary>
        public double Frequency_MHz
        {
            set { mDevice.WriteString(string.Format("SENS{0}:FREQ {1}", ChannelNumber, Scpi.Num(value * 1e6))); }
        }

        public void Reset()
        {
            mDevice.WriteString("*RST");
        }

        /// <summary>True when the meter reports 0 (success).</summary>
        public bool ZeroMeter()
        {
            return Scpi.QueryInt(mDevice, string.Format("CAL{0}:ZERO?", ChannelNumber)) == 0;
        }

        /// <summary>True when the meter reports 0 (success).</summary>
        public bool CalMeter()
        {
            return Scpi.QueryInt(mDevice, string.Format("CAL{0}:AUTO?", ChannelNumber)) == 0;
        }

        public double MeasPower()
        {
            return Scpi.QueryDouble(mDevice, string.Format("FETC{0}?", ChannelNumber));
        }
    }

    /// <summary>An X-series spectrum analyzer.</summary>
    public class XsaSpectrumAnalyzer : ISpectrumAnalyzer
    {
        private readonly IDirectIO mDevice;

        public XsaSpectrumAnalyzer(IDirectIO device)
        {
            mDevice = device;
        }

        public string FWRev
        {
            get { return Scpi.Field(Scpi.Query(mDevice, "*IDN?"), 3); }
        }

        /// <summary>Sent in Hz.</summary>
        public double Frequency_MHz
        {
            set { mDevice.WriteString("FREQ:CENT " + Scpi.Num(value * 1e6)); }
        }

        /// <summary>Sent in Hz.</summary>
        public double FrequencySpan_MHz
        {
            set { mDevice.WriteString("FREQ:SPAN " + Scpi.Num(value * 1e6)); }
        }

        public double Attenuation_dB
        {
            set { mDevice.WriteString("POW:ATT " + Scpi.Num(value)); }
        }

        public double ReferenceLevel_dBm
        {
            set { mDevice.WriteString("DISP:WIND:TRAC:Y:RLEV " + Scpi.Num(value)); }
        }

        /// <summary>Sent in Hz.</summary>
        public double ResolutionBandwidth_MHz
        {
            set { mDevice.WriteString("BAND " + Scpi.Num(value * 1e6)); }
        }

        public double SweepTime_s
        {
            set { mDevice.WriteString("SWE:TIME " + Scpi.Num(value)); }
        }

        public int SweepNumPoints
        {
            set { mDevice.WriteString("SWE:POIN " + value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>0 turns averaging off.</summary>
        public int NumAverages
        {
            set
            {
                if (value > 0)
                    mDevice.WriteString("AVER:COUN " + value.ToString(CultureInfo.InvariantCulture));
                mDevice.WriteString("AVER " + Scpi.Bool(value > 0));
            }
        }

        public bool PreampOnState
        {
            set { mDevice.WriteString("POW:GAIN " + Scpi.Bool(value)); }
        }

        public bool InternalReferenceState
        {
            set { mDevice.WriteString("ROSC:SOUR " + (value ? "INT" : "EXT")); }
        }

        public bool InternalReferenceOutState
        {
            set { mDevice.WriteString("ROSC:OUTP " + Scpi.Bool(value)); }
        }

        public bool SweepContinuousState
        {
            set { mDevice.WriteString("INIT:CONT " + Scpi.Bool(value)); }
        }

        /// <summary>"Band" is the band power marker (BPOW); other names are sent as given.</summary>
        public string MarkerFunction
        {
            set
            {
                string function = string.Equals(value, "Band", StringComparison.OrdinalIgnoreCase) ? "BPOW" : value;
                mDevice.WriteString("CALC:MARK1:FUNC " + function);
            }
        }

        public bool AdcDitherState
        {
            set { mDevice.WriteString("ADC:DITH " + Scpi.Bool(value)); }
        }

        public string TraceDetector
        {
            set { mDevice.WriteString("TRAC:DET " + value); }
        }

        public void InstrumentPreset()
        {
            mDevice.WriteString("*RST");
        }

        /// <summary>Sets automatic alignment: "OFF", "ON", "LIGHT", ...</summary>
        public void Align(string mode)
        {
            mDevice.WriteString("CAL:AUTO " + mode);
        }

        public void OperationComplete()
        {
            Scpi.Query(mDevice, "*OPC?");
        }

        /// <summary>Places the band marker: start and span in the sweep's x unit (seconds in zero span).</summary>
        public void MarkerSetBand(double start, double span)
        {
            mDevice.WriteString("CALC:MARK1:X " + Scpi.Num(start));
            mDevice.WriteString("CALC:MARK1:FUNC:BAND:SPAN " + Scpi.Num(span));
        }

        /// <summary>Takes one sweep and waits for it to end.</summary>
        public void TakeSweep()
        {
            mDevice.WriteString("INIT:IMM");
            Scpi.Query(mDevice, "*OPC?");
        }

        public double MarkerAmplitude_dBm
        {
            get { return Scpi.QueryDouble(mDevice, "CALC:MARK1:Y?"); }
        }
    }
}

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public interface IPowerSensor
    {
        string ModelNumber { get; }
        bool IsDualRange { get; }
        double Frequency_MHz { set; }
        bool ZeroMeter();
        bool CalMeter();
        double MeasPower();
        void Reset();
    }

    public interface ISpectrumAnalyzer
    {
        string FWRev { get; }
        double Frequency_MHz { set; }
        double FrequencySpan_MHz { set; }
        double Attenuation_dB { set; }
        double ReferenceLevel_dBm { set; }
        double ResolutionBandwidth_MHz { set; }
        double SweepTime_s { set; }
        int SweepNumPoints { set; }
        int NumAverages { set; }
        bool PreampOnState { set; }
        bool InternalReferenceState { set; }
        bool InternalReferenceOutState { set; }
        bool SweepContinuousState { set; }
        string MarkerFunction { set; }
        bool AdcDitherState { set; }
        string TraceDetector { set; }
        void InstrumentPreset();
        void Align(string mode);
        void OperationComplete();
        void MarkerSetBand(double start, double span);
        void TakeSweep();
        /// <summary>Marker 1's reading (SpecAnalyzerMeas reads the band marker with it).</summary>
        double MarkerAmplitude_dBm { get; }
    }

    public interface ITBirdBaseAdjustment
    {
        string ModelNumber { get; }
        string Options { get; }
        string GetOptionString();
        string ModuleHWID(string moduleName);
        void WriteDevice(string command);
        string QueryDevice(string query);
        void CheckInstErrors();
        void AdjustmentPreset();
        bool RFState { get; set; }
        double Frequency_MHz { set; }
        void FreqBandSet(int band);
        void FreqModeSet(string mode);
        double LatchRead(string latchName);
        void LatchWrite(string latchName, double value);
        double AbusRead(string abusName, int adcConversions, double settlingTime_us, double averaging);
        List<double> CalArrayRead(string calArrayName);
        void CalArrayWrite(string calArrayName, List<double> values);
        void CalArrayResize(string calArrayName, int size);
        int CalArrayGetSize(string calArrayName);
        bool CalArrayExist(string calArrayName);
        void CalStoreToEeprom();
        void CalRefresh();
        void GetCalArrayNamesMatchingExpression(string expression, out List<string> arrayNames);
        string GetSingleArrayNameMatchingExpression(string expression);
    }

    public interface ITBirdAdjustment : ITBirdBaseAdjustment
    {
        int HbdHwid { get; }
        int MidHwid { get; }
        int EatHwid { get; }
        double Amplitude_dBm { get; set; }
        double FrequencyMax_MHz { get; }
        double FastFrequency_MHz { set; }
        double AttenTripPoint_dBm { get; }
        bool InternalAlignment { set; }
        int numUserFlatnessPoints { get; }
        string ReadDevice();
        void OperationComplete();
        void TemperatureCompStateSet(string state);
        void AttenHoldModeSet(string mode);
        double AmplitudeMaxSpecPower_dBm(double frequency_MHz);
        double ModScaleNominal(int hwc);
        double AbusRead(string abusName);
        double getFlatnessCalFreq(int index);
        void FlatnessCalPair(double frequency_Hz, double correction_dB);

        void GetCalFrequenciesByHwc(ref Dictionary<int, List<int>> frequencyModesByHwc, ref Dictionary<int, List<int>> frequencyBandsByHwc, ref Dictionary<int, Dictionary<int, int>> hwcByFrequencyModeAndBand, ref Dictionary<int, List<double>> calFreqsByHwc, ref Dictionary<int, List<double>> resultFreqsByHwc, ref int totalPathCalFrequencies);
        void GetCalFrequenciesByOutputAttenuatorBand(Dictionary<int, List<int>> frequencyBandsByHwc, ref Dictionary<int, List<int>> hwcByAttenBand, ref Dictionary<int, List<double>> attenCalFreqs, ref Dictionary<int, List<double>> attenResultFreqs, ref int totalAttenFreqs);
        void GetCalFreqsForHwc(List<double> bandLow, List<double> bandHigh, List<int> freqBands, double freqStep, out double minElecIn, out double minElecOut, out long startFreq, out long stopFreq);
        void GetFrequencyModesAndBandByHwc(Dictionary<string, List<double>> hwcToFreqModes, out Dictionary<int, List<int>> freqModeToHwc, out Dictionary<int, List<int>> switchPathToHwc, out Dictionary<int, Dictionary<int, int>> hwcToSwPath);
        void GetCalFrequenciesforAttenBand(Dictionary<int, List<int>> hwcToFreq, List<double> freqBandLow, List<double> freqBandHigh, Dictionary<int, List<int>> switchPathToHwc, int attenBand, double freqStep, out double minElecIn, out double minElecOut, out long attenFreqStart, out long attenFreqEnd);
    }
}

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>A power reading from a power sensor at a given frequency.</summary>
    public class PowerMeterMeas
    {
        private readonly IPowerSensor mSensor;

        /// <summary>
        /// The name and the last three arguments are the callers' measurement settings; this stand-in
        /// reads the sensor as it is and does not use them.
        /// </summary>
        public PowerMeterMeas(IPowerSensor sensor, string name, double arg2, bool arg3, int arg4)
        {
            mSensor = sensor;
        }

        /// <summary>Tunes the sensor's frequency correction, then reads the power (dBm).</summary>
        public double MakeMeas(double frequency_MHz)
        {
            mSensor.Frequency_MHz = frequency_MHz;
            return mSensor.MeasPower();
        }
    }

    /// <summary>A band-marker power reading from a spectrum analyzer.</summary>
    public class SpecAnalyzerMeas : Agilent.CalTest.ModuleCommon.Meas
    {
        private readonly ISpectrumAnalyzer mAnalyzer;
        private readonly double mSpan_MHz;
        private readonly int mNumSweepPoints;
        private readonly int mNumAverages;
        private readonly bool mPreampOn;
        private readonly string mMarkerFunction;
        private readonly string mDetector;

        /// <param name="span_MHz">Frequency span (0: zero span).</param>
        /// <param name="numAverages">Sweeps averaged; 0 averages within the trace with the AVER detector instead.</param>
        /// <param name="preampOn">Preamplifier state.</param>
        /// <param name="detector">Trace detector when sweeps are averaged, e.g. "Normal".</param>
        public SpecAnalyzerMeas(ISpectrumAnalyzer analyzer, string name, double span_MHz, int numSweepPoints, int numAverages, bool preampOn, string markerFunction, string detector)
            : base(name)
        {
            mAnalyzer = analyzer;
            mSpan_MHz = span_MHz;
            mNumSweepPoints = numSweepPoints;
            mNumAverages = numAverages;
            mPreampOn = preampOn;
            mMarkerFunction = markerFunction;
            mDetector = detector;
        }

        public override void SetupMeas()
        {
            mAnalyzer.FrequencySpan_MHz = mSpan_MHz;
            mAnalyzer.SweepNumPoints = mNumSweepPoints;
            mAnalyzer.NumAverages = mNumAverages;
            mAnalyzer.PreampOnState = mPreampOn;
            mAnalyzer.MarkerFunction = mMarkerFunction;
            mAnalyzer.TraceDetector = (mNumAverages == 0) ? "AVER" : mDetector;
            mAnalyzer.OperationComplete();
        }

        /// <summary>Takes a sweep and returns the band marker's reading (dBm).</summary>
        public override double MakeMeas()
        {
            mAnalyzer.TakeSweep();
            return mAnalyzer.MarkerAmplitude_dBm;
        }
    }
}
