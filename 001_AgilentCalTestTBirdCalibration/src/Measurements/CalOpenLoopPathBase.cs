/*
 * Drives an open-loop path calibration: subclasses supply the instrument hooks and the per-setup
 * measurement, and this class sweeps, checks, stores, publishes and plots the results.
 * UserAssemble fetches the measurement device, UserSetup brings the DUT to a fixed preset state,
 * and UserRun then loops over each hwc and each path attenuation, getting an amplitude trace
 * (mdBm) and a phase trace (mRad) for each pair. Traces are cached by hwc and attenuation latch
 * value, so an attenuation whose latch value was already measured reuses that data instead of
 * measuring again. StoreResults_dB and StoreResults_rad bound-check and clamp each point and write
 * it into cal arrays held in a results dictionary shared across the run. The amplitude store also
 * records the trace minimum in a path-atten lookup array. A failed store ends both loops, and the
 * run status comes from the combined outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Text.RegularExpressions;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.TMFramework.ComponentModel.SelInstrBase;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.CalTest.Common;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Etms.Drivers.Tbird;
using Agilent.Gondor.Base;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.Math;

namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    public abstract class CalOpenLoopPathBase : TBird1AdjustmentBase
    {
        #region Private members
        /// <summary>
        /// Filled on the first read of ResultArrayNames and reused for every later lookup.
        /// </summary>
        private List<string> mResultArrayNames;
        /// <summary>
        /// Cal array of minimum amplitudes laid out as described at UpdatePathAttenLookup; loaded
        /// on its first write and kept for the rest of the run.
        /// </summary>
        private List<double> mPathAttenLookup;        
        #endregion

        #region Protected members
        protected abstract void EquipmentInitialization();
        protected abstract void GetMeasurementDevice();
        /// <summary>
        /// Must return through its out parameters the amplitude and phase traces for one hwc and
        /// attenuation, with the names of their cal arrays; a null list is neither stored nor
        /// checked by UserRun.
        /// </summary>
        protected abstract void MeasureCalDataForHardwareSetup(int hwc, int atten, double nomAttenValue, double alcScale, List<double> pathIndices,
            out List<double> results_rad, out string resultsName_rad, out List<double> results_dB, out string resultsName_dB);

        /// <summary>
        /// When true, each stored point is also published through UpdateOpenLoopResults with its
        /// raw value and bounds.
        /// </summary>
        protected bool mPushResultsToResultsAdapter = false;
        protected Dictionary<int, List<double>> mAmplReferenceDelta = new Dictionary<int, List<double>>();
        #endregion

        /// <summary>
        /// Amplitude traces by hwc, then by path atten latch value; the first trace for a pair is
        /// kept and never replaced, and IsRedudantPathAtten reads it to skip repeat measurements.
        /// </summary>
        private Dictionary<int, Dictionary<int, List<double>>> mAmplCalDataByHwcAndAtten = new Dictionary<int, Dictionary<int, List<double>>>();
        /// <summary>
        /// Phase counterpart of the cache above, filled in step with it.
        /// </summary>
        private Dictionary<int, Dictionary<int, List<double>>> mPhaseCalDataByHwcAndAtten = new Dictionary<int, Dictionary<int, List<double>>>();
        /// <summary>
        /// Last scale written by SetAlcScale, used only to decide whether to log a change.
        /// </summary>
        private double mScale = 0;

        public CalOpenLoopPathBase(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        
        public CalOpenLoopPathBase()
        {
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            GetMeasurementDevice();
        }
        protected override void UserSetup()
        {
            this.CalibrationBegin();

            this.EquipmentInitialization();
            // The preset runs before the settings that follow, so they start from a known state.
            mDut.AdjustmentPreset();
            mDut.WriteDevice(":DIAGnostic:INSTrument:MODE NORM");
            mDut.TemperatureCompStateSet("false");
            mDut.Frequency_MHz = 1000;
            // Amplitude goes to the maximum spec power at 1000 MHz with RF on before attenuator
            // hold is engaged; the final 5 dBm level is then set with the attenuator held.
            mDut.Amplitude_dBm = mDut.AmplitudeMaxSpecPower_dBm(1000);
            mDut.RFState = true;
            mDut.AttenHoldModeSet("AttenHoldOutput");
            mDut.Amplitude_dBm = 5;

            SetLatchBit("DAC: V6_FW_MOD_CTL_L", 1, false);
            SetLatchBit("DAC: V6_FW_MOD_CTL_L", 3, false);

            // The gate DAC values are read back and written unchanged, rewriting the current
            // values to the latches.
            double Vgate1 = mDut.LatchRead("MID: AMF_VG_DAC1");
            double Vgate2 = mDut.LatchRead("MID: AMF_VG_DAC2");
            mDut.LatchWrite("MID: AMF_VG_DAC1", Vgate1);
            mDut.LatchWrite("MID: AMF_VG_DAC2", Vgate2);
        }

        public List<string> ResultArrayNames
        {
            get
            {
                // Null until the first read; the pattern keeps only SWEPT_AMPL and SWEPT_PHASE
                // names with a numeric suffix.
                if (mResultArrayNames == null)
                {
                    mDut.GetCalArrayNamesMatchingExpression(@"MID: SWEPT_(AMPL|PHASE)_\d+", out mResultArrayNames);
                }
                return mResultArrayNames;
            }
        }

        /// <summary>
        /// Overridable so a subclass can calibrate a subset of PathAttens; UserRun sizes both the
        /// progress bar and the inner loop from it.
        /// </summary>
        protected virtual List<int> PathAttensToMeasure
        {
            get
            {
                return PathAttens;
            }
        }

        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            bool calSuccess = true;
            Dictionary<string, List<double>> results = new Dictionary<string, List<double>>();
            List<double> results_rad, results_dB, pathIndices;
            string resultsName_rad, resultsName_dB;

            // Start offset of each hwc's block within the swept cal arrays, indexed by hwc number;
            // both store methods add the point index to it.
            pathIndices = this.GetCalArrayForRead("MID: SWEPT_PATH_INDICES");
            // One step per hwc and attenuation pair, e.g. 3 hwcs and 8 attens give 24 steps,
            // matching the IncrementProgress call in the inner loop.
            SetProgressBarTotalSteps(this.PathAttensToMeasure.Count * this.CalFreqsByHwc.Count);
            
            foreach (Int32 hwc in CalFreqsByHwc.Keys)
            {
                List<double> outputResults = new List<double>();
                double pathAttenApplied = double.NaN;
                // The nominal modulation scale is multiplied by 10^-0.15, about 0.708, and this
                // one value is passed to every measurement for the hwc.
                double alcScale = mDut.ModScaleNominal(hwc)*Math.Pow(10,-0.15);
                foreach (Int32 atten in this.PathAttensToMeasure)
                {
                    bool retry = false;
                    // Different attenuation indices can map to the same latch value; the latch
                    // value, not the index, keys the trace cache.
                    int attenLatchVal = Convert.ToInt32(PathAttenLatchVal[hwc][atten]);
                    double nomAttenValue = CalculatePathAtten(hwc, attenLatchVal);
                    int numRetries = 1;
                    do
                    {
                        // When both traces for this hwc and latch value are cached, the out
                        // parameters already hold them and the measurement is skipped; otherwise
                        // the measurement hook overwrites them.
                        if (IsRedudantPathAtten(hwc, atten, attenLatchVal, out results_rad, out resultsName_rad, out results_dB, out resultsName_dB) == false)
                        {
                            this.MeasureCalDataForHardwareSetup(hwc, atten, nomAttenValue, alcScale, pathIndices, out results_rad, out resultsName_rad, out results_dB, out resultsName_dB);
                            retry = false;
                        }
                    } while (retry && (numRetries <= 2) && (alcScale > 0.1) );
                    pathAttenApplied = nomAttenValue;

                    outputResults = results_dB;
                    if (results_dB != null)
                    {
                        // A null trace is skipped here, so it cannot fail the calibration.
                        calSuccess &= StoreResults_dB(hwc, atten, pathIndices, resultsName_dB, CalFreqsByHwc[hwc], results_dB, TotalPathCalFrequencies, ref results);
                    }
                    if (results_rad != null)
                    {
                        calSuccess &= StoreResults_rad(hwc, atten, pathIndices, resultsName_rad, CalFreqsByHwc[hwc], results_rad, TotalPathCalFrequencies, ref results);
                    }
                    // The caches are filled after storing; the ContainsKey guards keep the first
                    // trace per latch value. A null trace is cached too, so a later attenuation
                    // with that latch value reuses the null and stores nothing.
                    if (!mAmplCalDataByHwcAndAtten.ContainsKey(hwc)) mAmplCalDataByHwcAndAtten.Add(hwc, new Dictionary<int,List<double>>());
                    if (!mPhaseCalDataByHwcAndAtten.ContainsKey(hwc)) mPhaseCalDataByHwcAndAtten.Add(hwc, new Dictionary<int,List<double>>());
                    if (!mAmplCalDataByHwcAndAtten[hwc].ContainsKey(attenLatchVal)) mAmplCalDataByHwcAndAtten[hwc].Add(attenLatchVal, results_dB);
                    if (!mPhaseCalDataByHwcAndAtten[hwc].ContainsKey(attenLatchVal)) mPhaseCalDataByHwcAndAtten[hwc].Add(attenLatchVal, results_rad);
                    // Pause point between attenuations, checked before progress is counted.
                    PauseService.Check(this);
                    this.IncrementProgress();
                    // A failed store ends the attenuation loop; the matching check after the
                    // graphs are saved then ends the hwc loop.
                    if (!calSuccess) break;
                }

                // Graphs are saved and closed after every hwc, including one that failed, before
                // the outer break.
                GraphingService.SaveAllGraphsToFiles(true);
                GraphingService.CloseAllGraphs();
                if (!calSuccess) break;
            }

            this.UpdateStatus( calSuccess );
            return this.Status;
        }


        /// <summary>
        /// Row-major by attenuation, with a stride equal to the number of hwc entries in
        /// PathAttenLatchVal: with 4 hwcs, atten 2 and hwc 1 land at 4*2+1 = 9.
        /// </summary>
        private void UpdatePathAttenLookup(int hwc, int atten, double value_mdBm)
        {
            if (mPathAttenLookup == null)
            {
                mPathAttenLookup = this.GetCalArrayForReadWrite("MID: PATH_ATTEN_LOOKUP");
            }
            mPathAttenLookup[PathAttenLatchVal.Count * atten + hwc] = value_mdBm;
        }

        /// <summary>
        /// Returns true only when both traces for this hwc and latch value are cached, handing them
        /// back through the out parameters; the array names are looked up in every case.
        /// </summary>
        private bool IsRedudantPathAtten(int hwc, int atten, int attenLatchVal, 
            out List<double> results_rad, out string resultsName_rad,
            out List<double> results_mdB, out string resultsName_dB)
        {
            bool amplFound = false;
            bool phaseFound = false;

            //Get the array name of the ampl and phase results to return
            resultsName_dB = this.ResultArrayNames.Find((string s) => { return Regex.IsMatch(s, String.Format(@".*AMPL.*{0:00}.*", atten)); });
            // atten is formatted as two digits, so atten 3 matches names containing AMPL or PHASE
            // followed later by 03; Find gives the first match in list order, or null if none
            // matches.
            resultsName_rad = this.ResultArrayNames.Find((string s) => { return Regex.IsMatch(s, String.Format(@".*PHASE.*{0:00}.*", atten)); });

            //Initialize out parameters to null
            results_rad = null;
            results_mdB = null;

            //If result is redundant to results from a previous path atten, then fill out return params and return "true"
            if (mAmplCalDataByHwcAndAtten.ContainsKey(hwc)) 
            {
                // TryGetValue sets the out list to null on a miss, so a half hit returns false
                // with one list filled, and the caller measures and overwrites both.
                if (mAmplCalDataByHwcAndAtten[hwc].TryGetValue(attenLatchVal, out results_mdB))
                    amplFound = true;
            }
            if (mPhaseCalDataByHwcAndAtten.ContainsKey(hwc))
            {
                if (mPhaseCalDataByHwcAndAtten[hwc].TryGetValue(attenLatchVal, out results_rad))
                    phaseFound = true;
            }
            // An entry cached as null still counts as found.
            return (amplFound && phaseFound);
        }

        /// <summary>
        /// Stores the amplitude cal data. Results at the band edges that differ from their neighbour by more
        /// than the relative limit are limited, values outside the upper and lower bounds fail and are clipped.
        /// </summary>
        /// <param name="arrayName"></param>
        /// <param name="result"></param>
        protected virtual bool StoreResults_dB(int hwc, int atten, List<double> pathIndices, string arrayName, List<double> calFreqs, List<double> result, int totalNumFreqs,
            ref Dictionary<string, List<double>> results)
        {
            bool calSuccess = true;
            bool ampiOK;
            // The limits are in mdBm: a 2000 step is 2 dB, and stored points stay within -53000 to
            // 43000.
            const double AMPI_DELTA_LIMIT = 2000;
            const int AMPI_UPPER_LIMIT = 43000;
            const int AMPI_LOWER_LIMIT = -53000;

            // Resamples the measured trace from calFreqs onto this hwc's result frequencies; edge
            // limiting, bound checks and stored values use the resampled list, while the graph and
            // the published Datum use the raw result.
            List<double> ampiResultsByFreq = Agilent.Apa.ArrayMath.ResampleArray(calFreqs, result, ResultFreqsByHwc[hwc]);
            Int32 numSweptFreqs = ampiResultsByFreq.Count;
            // Needs at least two resampled points and runs outside the try below, so a shorter
            // list throws to the caller. Example: last two points 1000 and 3500 give a delta of
            // 2500, and the last point becomes 1000+2000 = 3000.
            double delta = ampiResultsByFreq[numSweptFreqs-1] - ampiResultsByFreq[numSweptFreqs-2];
            if (Math.Abs(delta) > AMPI_DELTA_LIMIT)
            {
                ampiResultsByFreq[numSweptFreqs - 1] = ampiResultsByFreq[numSweptFreqs - 2] + Math.Sign(delta) * AMPI_DELTA_LIMIT;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "Limiting Result at upper band edge of HWC " + hwc + " to avoid interpolation error");
            }
            // Lower edge likewise: first -5000 and second -1000 give a delta of -4000, and the
            // first point becomes -1000-2000 = -3000.
            delta = ampiResultsByFreq[0] - ampiResultsByFreq[1];
            if (Math.Abs(delta) > AMPI_DELTA_LIMIT)
            {
                ampiResultsByFreq[0] = ampiResultsByFreq[1] + Math.Sign(delta) * AMPI_DELTA_LIMIT;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "Limiting Result at lower band edge of HWC " + hwc + " to avoid interpolation error");                
            }
            try
            {
                // The results dictionary is shared by all calls of a run, so each cal array is
                // fetched once and later calls write into the same list.
                if (!results.ContainsKey(arrayName)) results.Add(arrayName, this.GetUpdatedArray(arrayName, false));
                Int32 pathIndexOfFirstCalFreq = System.Convert.ToInt32(pathIndices[hwc]);
                // The loop runs over the raw result count but indexes the resampled list. The two
                // lists must have the same length, or the out-of-range exception fails the
                // calibration below and the remaining points are not stored.
                for (Int32 i = 0; i < result.Count; i++)
                {
                    // The first point has no predecessor, so its step check always passes.
                    if (i == 0) delta = 0;
                    else delta = ampiResultsByFreq[i] - ampiResultsByFreq[i-1];

                    // Out-of-bounds points fail the calibration; a step above the relative limit
                    // is only logged and still passes.
                    if (ampiResultsByFreq[i] > AMPI_UPPER_LIMIT || ampiResultsByFreq[i] < AMPI_LOWER_LIMIT)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, string.Format("Result at {0} Hz is fails limit of {2}<{1}<{3}", calFreqs[i], ampiResultsByFreq[i], AMPI_LOWER_LIMIT, AMPI_UPPER_LIMIT));
                        ampiOK = false;
                    }
                    else if (Math.Abs(delta) > AMPI_DELTA_LIMIT)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, string.Format("Result at {0} Hz differs from previous cal point by more than the relative limit of {1} mdB.", calFreqs[i], AMPI_DELTA_LIMIT));
                        ampiOK = true;
                    }
                    else
                        ampiOK = true;

                    calSuccess &= ampiOK;
                    // Clamped to the bounds, so 45000 is written as 43000, at the hwc block offset
                    // plus i: offset 40 and i 3 give slot 43.
                    results[arrayName][pathIndexOfFirstCalFreq+i] = Math.Min(Math.Max(ampiResultsByFreq[i], AMPI_LOWER_LIMIT),AMPI_UPPER_LIMIT);

                    // The published value is the raw measured point, not the resampled or clamped
                    // one.
                    if (mPushResultsToResultsAdapter)
                        this.UpdateOpenLoopResults(arrayName, pathIndexOfFirstCalFreq + i, hwc, atten, calFreqs[i] / 1E6, result[i], "mdBm", AMPI_UPPER_LIMIT, AMPI_LOWER_LIMIT);
                }
                // One graph per hwc, created on first use and cached in mGraphs; each attenuation
                // adds a curve to it.
                string graphName = string.Format("{0} (Hwc={1})", "Ampl", hwc);
                IXYGraphProperties graph;
                if (!mGraphs.TryGetValue(graphName, out graph))
                {
                    this.CreateGraph(graphName, "Frequency (MHz)", string.Format("Extrapolated Full Scale Power ({0})", "mdBm"),
                                                Agilent.Apa.ArrayMath.MinValue(calFreqs) / 1E6,
                                                Agilent.Apa.ArrayMath.MaxValue(calFreqs) / 1E6,
                                                out graph);
                    mGraphs.Add(graphName, graph);
                }
                IXYCurveProperties curve = this.CreateCurve(graph, string.Format("PathAtten={0}", atten));
                curve.XData = Agilent.Apa.ArrayMath.Scale(calFreqs, 1e-6).ToArray();
                curve.YData = result.ToArray();
                GraphingService.PlotCurveOnGraph(graph, curve);
            }
            // The results that were not stored fail the calibration.
            catch { calSuccess = false; }
            // Runs even after a failed store, recording the minimum of the raw trace for this hwc
            // and attenuation.
            UpdatePathAttenLookup(hwc, atten, Agilent.Apa.ArrayMath.MinValue(result));
            return calSuccess;
        }

        /// <summary>
        /// Store the cal results: bounds checking, stores the cal results for read back in Read Write mode
        /// </summary>
        /// <param name="arrayName"></param>
        /// <param name="result"></param>
        protected virtual bool StoreResults_rad(int hwc, int atten, List<double> pathIndices, string arrayName, List<double> calFreqs, List<double> result, int totalNumFreqs,
            ref Dictionary<string, List<double>> results)
        {
            bool calSuccess = true;
            bool phaseOK = true;
            // Phase bounds are in mRad and symmetric about zero; phase gets no resampling, edge
            // limiting or step check.
            const double PHASE_LIMIT = 402.1238596594935;
            const double PHASE_LOWER_LIMIT = -402.1238596594935;
            try
            {
                if (!results.ContainsKey(arrayName)) results.Add(arrayName, this.GetUpdatedArray(arrayName, false));
                Int32 pathIndexOfFirstCalFreq = System.Convert.ToInt32(pathIndices[hwc]);
                for (Int32 pathIndex = 0; pathIndex < result.Count; pathIndex++)
                {
                    if (result[pathIndex] > PHASE_LIMIT || result[pathIndex] < PHASE_LOWER_LIMIT)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, string.Format("Result at {0} Hz is fails limit of {2}<{1}<{3}", calFreqs[pathIndex], result[pathIndex], PHASE_LOWER_LIMIT, PHASE_LIMIT));
                        phaseOK = false;
                    }
                    calSuccess &= phaseOK;
                    // The clamped raw value is written at the hwc block offset plus the point
                    // index, the same layout as the amplitude arrays.
                    results[arrayName][pathIndexOfFirstCalFreq + pathIndex] = Math.Min(Math.Max(result[pathIndex], PHASE_LOWER_LIMIT), PHASE_LIMIT);

                    if (mPushResultsToResultsAdapter)
                        this.UpdateOpenLoopResults(arrayName, pathIndexOfFirstCalFreq + pathIndex, hwc, atten, calFreqs[pathIndex] / 1E6, result[pathIndex], "mRad", PHASE_LIMIT, PHASE_LOWER_LIMIT);
                }
                string graphName = string.Format("{0} (Hwc={1})", "Phase", hwc);
                IXYGraphProperties graph;
                if (!mGraphs.TryGetValue(graphName, out graph))
                {
                    this.CreateGraph(graphName, "Frequency (MHz)", string.Format("Phase ({0})", "mRad"),
                                                Agilent.Apa.ArrayMath.MinValue(calFreqs) / 1E6,
                                                Agilent.Apa.ArrayMath.MaxValue(calFreqs) / 1E6,
                                                out graph);
                    mGraphs.Add(graphName, graph);
                }
                IXYCurveProperties curve = this.CreateCurve(graph, string.Format("PathAtten={0}", atten));
                curve.XData = Agilent.Apa.ArrayMath.Scale(calFreqs, 1e-6).ToArray();
                curve.YData = result.ToArray();
                GraphingService.PlotCurveOnGraph(graph, curve);
            }
            // The results that were not stored fail the calibration.
            catch { calSuccess = false; }
            return calSuccess;
        }

        /// <summary>
        /// Publishes one calibration point: a CalPoint record with identifying fields and the raw
        /// value as Datum, and a Limit record holding the bounds in the same units.
        /// </summary>
        protected void UpdateOpenLoopResults(string arrayName, double arrayIndex, int hwc, int pathAtten, double frequency_MHz, double value, string valueUnits, double uL, double lL)
        {
            this.ResultsService.Open(this, "CalPoint", "TestPoint");
            this.ResultsService.AddValue(this, "ArrayName", arrayName, new Agilent.TMDeveloper.ComponentModel.PropertyKindAttribute(Agilent.TMDeveloper.ComponentModel.PropertyKinds.Information));
            this.ResultsService.AddValue(this, "Frequency", frequency_MHz, new Agilent.TMDeveloper.ComponentModel.PropertyKindAttribute(Agilent.TMDeveloper.ComponentModel.PropertyKinds.Information), new Agilent.TMDeveloper.ComponentModel.UnitsAttribute("MHz"));
            this.ResultsService.AddValue(this, "Hwc", hwc, new Agilent.TMDeveloper.ComponentModel.PropertyKindAttribute(Agilent.TMDeveloper.ComponentModel.PropertyKinds.Information), new Agilent.TMDeveloper.ComponentModel.UnitsAttribute("None"));
            this.ResultsService.AddValue(this, "ArrayIndex", arrayIndex, new Agilent.TMDeveloper.ComponentModel.PropertyKindAttribute(Agilent.TMDeveloper.ComponentModel.PropertyKinds.Information), new Agilent.TMDeveloper.ComponentModel.UnitsAttribute("None"));
            this.ResultsService.AddValue(this, "PathAtten", pathAtten, new Agilent.TMDeveloper.ComponentModel.PropertyKindAttribute(Agilent.TMDeveloper.ComponentModel.PropertyKinds.Information), new Agilent.TMDeveloper.ComponentModel.UnitsAttribute("None"));
            this.ResultsService.AddValue(this, "Datum", value, new Agilent.TMDeveloper.ComponentModel.PropertyKindAttribute(Agilent.TMDeveloper.ComponentModel.PropertyKinds.Datum), new Agilent.TMDeveloper.ComponentModel.UnitsAttribute(valueUnits));

            this.ResultsService.Open(this, "Limit", "Limit");
            this.ResultsService.AddValue(this, "UL", uL, valueUnits);
            this.ResultsService.AddValue(this, "LL", lL, valueUnits);

            // Two Publish calls, one for each Open above.
            this.ResultsService.Publish(this);
            this.ResultsService.Publish(this);
        }

        #region Latch related helper functions
        /// <summary>
        /// Sets the ALC scale of the TBird
        /// </summary>
        /// <param name="scale"></param>
        protected void SetAlcScale(double scale)
        {
            // mScale starts at 0, so the first nonzero scale is logged.
            if (mScale != scale)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("Setting Mod Scale to: {0}", scale));

            // Maps the scale onto the 16-bit range: 1.0 gives 65535, and 0.5 gives 32767.5, which
            // Convert.ToInt32 rounds half to even, to 32768.
            int decimalModScale = Convert.ToInt32(65535 * scale);

            mDut.LatchWrite("DAC: V6_FW_MOD_LEVEL", Convert.ToDouble(decimalModScale));
            mScale = scale;
        }

        /// <summary>
        /// Gets the path attens to cal.
        /// </summary>
        /// <param name="pathAttensToCal"></param>
        protected virtual void GetPathAttensToCal(out List<int> pathAttensToCal)
        {
            pathAttensToCal = this.PathAttens;
        }

        protected void SetPathAtten(double atten)
        {
            // The attenuation latch is written first, then the trigger latch is set to 1, and the
            // 100 sleep follows the trigger before returning.
            mDut.LatchWrite("DAC: V6_FW_PATH_ATTEN", atten);
            mDut.LatchWrite("DAC: V604_FW_TRIGGER", 1d);
            bool timedOut;
            this.Sleep(100, out timedOut);
        }
        #endregion

        /// <summary>
        /// Writes every hwc and atten-band frequency list as one tab-separated column each, rounded
        /// to whole numbers, so the cal points can be viewed side by side.
        /// </summary>
        protected static void PrintCalFrequencies(Dictionary<int,List<double>> CalFreqsByHwc, Dictionary<int, List<double>> attenBandCalFreqs)
        {
            Dictionary<string, List<long>> outputData = new Dictionary<string, List<long>>();
            int maxNumCalPoints = 0;
            foreach (int key in CalFreqsByHwc.Keys)
            {
                // An exception from one hwc's list is swallowed, keeping whatever part of its
                // column was already added.
                try
                {
                    string hwc = string.Format("Hwc_{0}",key);
                    foreach (double freq in CalFreqsByHwc[key])
                    {
                        long value = Convert.ToInt64(freq);
                        // A column is created on its first frequency only, so an empty list gives
                        // no column.
                        if (!outputData.ContainsKey(hwc)) outputData.Add(hwc, new List<long>());
                        outputData[hwc].Add(value);
                    }
                    if (outputData.ContainsKey(hwc)) maxNumCalPoints = Math.Max(maxNumCalPoints, outputData[hwc].Count);
                }
                catch { }
            }
            // There is no try here, so a conversion failure in an atten band list reaches the
            // caller.
            foreach (int key in attenBandCalFreqs.Keys)
            {
                string hwc = string.Format("AttenBand_{0}",key);
                foreach (double freq in attenBandCalFreqs[key])
                {
                    long value = Convert.ToInt64(freq);
                    if (!outputData.ContainsKey(hwc)) outputData.Add(hwc, new List<long>());
                    outputData[hwc].Add(value);
                    if (outputData.ContainsKey(hwc)) maxNumCalPoints = Math.Max(maxNumCalPoints, outputData[hwc].Count) ;
                }
            }

            // Fixed output path, recreated and truncated on each call.
            FileStream fs = new FileStream(@"c:\TBirdCalPoints.txt", FileMode.Create);
            StreamWriter sw = new StreamWriter(fs);
            string titleLine = "";
            foreach (string hwc in outputData.Keys)
            {
                // Header and rows both start with a tab, leaving an empty first column; both walk
                // outputData.Keys, so the columns line up.
                titleLine += "\t" + hwc;
            }
            sw.WriteLine( titleLine );
            for (int i = 0; i < maxNumCalPoints; i++)
            {
                string lineStr = "";
                foreach (string hwc in outputData.Keys)
                {
                    try
                    {
                        // Shorter columns are padded with empty cells up to maxNumCalPoints rows;
                        // columns of 3 and 5 give 5 rows, the last two with an empty first cell.
                        if (outputData[hwc].Count > i)
                            lineStr = string.Format("{0}\t{1}", lineStr, outputData[hwc][i]);
                        else
                            lineStr = string.Format("{0}\t{1}", lineStr, "");
                    }
                    catch { }
                }
                sw.WriteLine(lineStr);
            }
            // Flushes the writer's buffer into the stream before the stream is closed.
            sw.Flush();
            fs.Flush();
            fs.Close();
        }
    }
}
