using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Tm.Operations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Agilent.Apa;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;


namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    /// <summary>
    /// Provides open loop absolute amplitude calibration for the open loop paths as a function of module attenuator setting 
    /// with the power measurement made with the module's internal alc detector.
    /// <para>This operation requires special hardware setup and should not be part of standard produciton calibration but done as needed (returned to manufacturing).</para>
    /// </summary>
    /// <inheritdoc />
    [DesignerCategory("Code")]
    [CalTestAlgorithm(404, "Open Loop Absolute Amplitude with Internal Detector", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.OneLevelUp)]
    public class CalOpenLoopAbsoluteAmplInternal : CalOpenLoopPathBase
    {
        #region Measurement Objects

        //If more than one meas object - create properties for each and override the PowerMeas property
        private Meas mPowerMeas;

        //Setting object for controlling the path attenuator - created lazily
        private Setting mPathAttenSetting;

        #endregion Measurement Objects

        /// <summary>
        /// Cached per-hardware-configuration amplitude deltas with the path correction at the found
        /// attenuator removed. Filled on the first call for each hwc; later attenuator settings
        /// reuse it and only add their own correction.
        /// </summary>
        private Dictionary<int, List<double>> mDeltaByHwc = new Dictionary<int, List<double>>();

        /// <inheritdoc />
        /// <remarks>Calls <see cref="CalOpenLoopPathBase.CalOpenLoopPathBase(IContainer)"/></remarks>
        public CalOpenLoopAbsoluteAmplInternal(IContainer container)
            : base(container)
        {
        }

        /// <inheritdoc />
        /// <remarks>Calls <see cref="CalOpenLoopPathBase.CalOpenLoopPathBase()"/></remarks>
        public CalOpenLoopAbsoluteAmplInternal()
        {
        }

        /// <summary>
        /// Returns the <see cref="Meas"/> object used to make RF power measurements. 
        /// Observes full eventing model, such that the object is re-instantiated if it has previously run.
        /// Delegate method and object parameters should be converted to appropriate measurement device call and settings.
        /// </summary>
        protected virtual Meas PowerMeas
        {
            // Created once and then reused; nothing here clears the field, so the same object
            // serves every later call.
            get
            {
                //Re-instatiate the measurement object if it has run (e.g. due to a break)
                if (null == mPowerMeas)
                    mPowerMeas = new DelegateMeasObj(ReadPowerAtAlcDetector, "Open Loop Power Reference");
                return mPowerMeas;
            }
        }

        /// <summary>
        /// Gets the submodule to use for power measurements.
        /// </summary>
        protected override void GetMeasurementDevice()
        {
        }

        /// <summary>
        /// Initializes the power measurement device.
        /// </summary>
        protected override void EquipmentInitialization()
        {
        }

        /// <summary>
        /// Sets the frequency on the power measurement device.
        /// </summary>
        /// <param name="frequency">The frequency.</param>
        protected virtual void SetMeasDeviceFrequency(double frequency)
        {
        }

        #region Settings

        /// <summary>
        /// Returns the <see cref="Setting"/> object used to alter the module attenuator. 
        /// Observes full eventing model, such that the object is re-instantiated if it has previously run.
        /// Delegate method and object parameters should be converted to appropriate measurement device call and settings.
        /// </summary>
        protected virtual Setting PathAttenSetting
        {
            // Arguments after the name are passed to DelegateSettingObj as 5.0, 0.0, 21.0 and 1.0;
            // the 5.0 matches the initial path attenuation used in CollectAmpDataLoop.
            get
            {
                //Re-instatiate the setting object if it has run (e.g. due to a break)
                if (null == mPathAttenSetting)
                    mPathAttenSetting = new DelegateSettingObj(
                        SetPathAtten,
                        "Path Atten Setting",
                        5.0,
                        0.0,
                        21.0,
                        1.0);
                return mPathAttenSetting;
            }
        }

        #endregion Settings

        /// <summary>
        /// Performs class instantiation and as well as professional test equipment instantiation.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            // Runs after base assembly so the base cannot overwrite the flag.
            mDut.InternalAlignment = true;
        }

        /// <summary>
        /// Executes various calibration algorithms.
        /// </summary>
        /// <param name="vars">Measurement variables as defined in the measurementConfig and configured manually.</param>
        /// <returns>Pass or fail or aborted, depending on the results of the algorithms run.</returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            PrimaryOutcome status = base.UserRun(vars);
            // Quiescent temperatures go into every third slot, one per compensation sensor; the
            // array must have at least 3 × sensor-count entries or the indexing throws.
            List<double> tempQuiescent = GetUpdatedArray(ResultsMIDKeywords[(int)MostRecentNames.CalQuiescentTemp], false);
            // The circuit temperature sensor is added only for the AT2 option with EAT hardware ID
            // 3 or later and MID hardware ID 4 or later.
            if (mDut.GetOptionString().Contains("AT2") && mDut.EatHwid >= 3 && mDut.MidHwid >= 4)
            {
                mTempCompSensors.Add(ResultsEATKeywords[(int)MostRecentNames.CircuitTemp]);
            }
            int i = 0;
            foreach (string compSensor in mTempCompSensors)
            {
                tempQuiescent[3 * i] = mDut.AbusRead(compSensor);
                i++;
            }

            // The delta-from-nominal result array is reset to zeros rather than filled from a
            // measurement.
            tempQuiescent = GetUpdatedArray(ResultsMIDKeywords[(int)MostRecentNames.DeltaFromNominal], false);
            ArrayMath.DefaultArray(ref tempQuiescent, 0.0);

            return status;
        }

        /// <inheritdoc />
        protected override void MeasureCalDataForHardwareSetup(int hwc, int atten, double nomAttenValue, double alcScale, List<double> pathIndices, out List<double> results_rad, out string resultsName_rad, out List<double> results_amp, out string resultsName_dB)
        {
            // Result names are matched by the attenuator setting in two digits, e.g. atten 3
            // matches names containing AMPL and "03"; Find returns null when none matches.
            resultsName_dB = ResultArrayNames.Find(x => Regex.IsMatch(x, string.Format(".*AMPL.*{0:00}.*", atten)));
            resultsName_rad = ResultArrayNames.Find(x => Regex.IsMatch(x, string.Format(".*PHASE.*{0:00}.*", atten)));
            // This operation measures amplitude only, so no phase results are produced.
            results_rad = null;
            results_amp = CollectAmpDataLoop(hwc, atten, nomAttenValue, alcScale);
        }

        /// <inheritdoc />
        protected override void SetFrequency(double frequency_Hz, int hwc)
        {
            // The hardware configuration is selected before tuning so the frequency applies to the
            // right path.
            SetHwc(hwc);
            mDut.FastFrequency_MHz = frequency_Hz / 1E6;
        }

        #region Private Methods

        /// <summary>
        /// Sets the frequency and iteratively finds the ALC scale setting to achieve the nominal power level.
        /// </summary>
        /// <param name="hwc">The hardware configuration being calibrated.</param>
        /// <param name="atten">The module attenuator setting being used in this operation.</param>
        /// <param name="alcScale">The alc dac scale that was used to levelize the power</param>
        /// <returns></returns>
        private List<double> CollectAmpDataLoop(int hwc, int atten, double nomAttenValue, double alcScale)
        {
            List<double> tempResults = new List<double>();
            // Nominal modulation scale in dB minus 3 dB of headroom, rounded to an integer; e.g. a
            // nominal scale of 0.5 gives -6.02 dB, so -6 - 3 = -9.
            int nominalPowerScale = Convert.ToInt16(20 * Math.Log10(mDut.ModScaleNominal(hwc))) - 3;
            int modScale = nominalPowerScale;
            // The slow search and sweep run once per hardware configuration; later calls only add
            // the correction for their attenuator.
            if (!mDeltaByHwc.ContainsKey(hwc))
            {
                mDeltaByHwc.Add(hwc, new List<double>());
                int initialPathAtten = 5; 
                SetAlcScale(Math.Pow(10, modScale / 20.0));
                Dictionary<int, List<double>> acData, dcData;
                GetPathCorrectionData(initialPathAtten, out acData, out dcData);
                // The correction at attenuation 5 is resampled onto the cal frequencies; the
                // frequency with the smallest correction is where the path attenuator is searched.
                List<double> tempCorrect = ArrayMath.ResampleArray(ResultFreqsByHwc[hwc], acData[hwc], CalFreqsByHwc[hwc]);
                var minTempCorrection = ArrayMath.MinValue(tempCorrect);
                var minTempCorrectedIndex = tempCorrect.IndexOf(minTempCorrection);
                SetFrequency(CalFreqsByHwc[hwc][minTempCorrectedIndex], hwc);
                //This setting is to prevent errors due to attenuator uncertainties; assumes the path atten should only increase by at most 2.5 dB to compensate from initial assumption
                var attenMax = mDut.AttenTripPoint_dBm + 2.5;
                // Searches path attenuation from 5 within 0 to trip point plus 2.5 dB so the ALC
                // detector reading reaches its target.
                MinimizeOffsetIteration offsetIteration = new MinimizeOffsetIteration("Path Atten Setting", PathAttenSetting, PowerMeas, initialPathAtten, 0, attenMax, 1.5, 2.0, 6);
                int computedMinSetting, result;
                do
                {
                    SetAlcScale(Math.Pow(10.0, modScale / 20.0));
                    offsetIteration.MakeMeas();
                    IterationRoutines.minimizeOffset(offsetIteration, out computedMinSetting, out result); 
                    // When the search fails, the modulation level is raised 1 dB and retried; once
                    // it has reached 0 dBFS a failure throws instead of looping.
                    if (result != 0 && modScale >= 0)
                    {
                        throw new Exception(string.Format("Could not achieve nominal open loop operating power level at frequency {0} with mod level {1} dBFS", CalFreqsByHwc[hwc][minTempCorrectedIndex], modScale));
                    }
                    if (result != 0)
                        modScale++;
                } while (result != 0);
                // The search's final attenuator value is kept so its path correction can be
                // removed from the sweep.
                int actualHardwarePathAtten = Convert.ToInt16(offsetIteration.SettingValue);
                // The sweep runs at the nominal level, not at any raised level the search ended
                // on, so deltas refer to nominalPowerScale.
                SetAlcScale(Math.Pow(10.0, nominalPowerScale / 20.0));
                for (int j = 0; j < CalFreqsByHwc[hwc].Count; j++)
                {
                    PauseService.Check(this);
                    double tempFreq = CalFreqsByHwc[hwc][j];
                    mDut.FastFrequency_MHz = tempFreq / 1E6;
                    // Waits for the module to settle at the new frequency before the detector is
                    // read.
                    mDut.OperationComplete();
                    SetMeasDeviceFrequency(tempFreq);
                    double tempCorrected_pow = PowerMeas.MakeMeas();//dBm
                    double delta_amp = tempCorrected_pow - nominalPowerScale;
                    // Stored in millidB, e.g. a 0.25 dB delta becomes 250.
                    tempResults.Add(1000 * delta_amp);
                }
                GetPathCorrectionData(actualHardwarePathAtten, out acData, out dcData);
                // Subtracting the correction at the found attenuator leaves a delta that does not
                // depend on the attenuator setting.
                mDeltaByHwc[hwc].AddRange(ArrayMath.MathOperation(tempResults, ArrayMath.ResampleArray(ResultFreqsByHwc[hwc], acData[hwc], CalFreqsByHwc[hwc]), '-'));
            }
            GetPathCorrectionData(atten, out var acDataFinal, out var dcDataFinal);
            // Adds back the correction for the requested attenuator, resampled onto the cal
            // frequencies like the delta.
            return ArrayMath.MathOperation(mDeltaByHwc[hwc], ArrayMath.ResampleArray(ResultFreqsByHwc[hwc], acDataFinal[hwc], CalFreqsByHwc[hwc]), '+');
        }

        /// <summary>
        /// Sets the modulator to be tranparent to the RF path.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
            // Runs after base cleanup so this modulator latch value is the last one written.
            mDut.LatchWrite("DAC: V6_FW_MOD_CTL_L", -1.0);
        }

        #endregion Private Methods

    }
}
