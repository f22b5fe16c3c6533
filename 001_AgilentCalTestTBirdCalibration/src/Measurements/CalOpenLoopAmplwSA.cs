using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Tm.Operations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMDeveloper.ComponentModel;


namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    /// <summary>
    /// Provides open loop relative amplitude calibration for the forward and reverse paths as a function of module attenuator setting using spectrum analyzer to measure the power at the module's Test Port RF.
    /// </summary>
    /// <inheritdoc />
    [CalTestAlgorithm(401, "Open Loop Relative Amplitude", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.OneLevelUp)]
    [DesignerCategory("Code")]
    class CalOpenLoopAmplwSA : CalOpenLoopPathBase
    {
        #region Measurement Objects

        //The SpecAn is a submodule required by this operation
        [Resource(ResourceKind.Submodule, "SA")]
        private ISpectrumAnalyzer mSA;


        //If more than one meas object - create properties for each and override the PowerMeas property
        private Meas mPowerMeas;

        #endregion Measurement Objects


        /// <inheritdoc />
        /// <remarks>Calls <see cref="CalOpenLoopPathBase.CalOpenLoopPathBase(IContainer)"/></remarks>
        public CalOpenLoopAmplwSA(IContainer container)
            : base(container)
        {
        }

        /// <inheritdoc />
        /// <remarks>Calls <see cref="CalOpenLoopPathBase.CalOpenLoopPathBase()"/></remarks>
        public CalOpenLoopAmplwSA()
        {
        }

        /// <summary>
        /// Returns the <see cref="Meas"/> object used to make RF power measurements.
        /// Observes full eventing model, such that the object is re-instantiated if it has previously run.
        /// Delegate method and object parameters should be converted to appropriate measurement device call and settings.
        /// </summary>
        protected virtual Meas PowerMeas
        {
            get
            {
                //Re-instatiate the measurement object if it has run (e.g. due to a break)
                if (null == mPowerMeas)
                {
                   //Calibration frequency measurement
                   int numSweepPoints = 10;
                   // With zero averages SpecAnalyzerMeas uses a trace-average detector instead of
                   // a count of sweeps.
                   int numAverages = 0;  // numAverages = 0 makes SpecAnMeas use a trace average detector

                   mPowerMeas = new Common.CommonTypes.SpecAnalyzerMeas(mSA, "Attenuator Calibration",
                            0.0, numSweepPoints, numAverages, false, "Band", "Normal") as Meas;
                    // Setup runs once when the object is created, not on each measurement.
                    mPowerMeas.SetupMeas(); 
                }
                return mPowerMeas;
            }
        }

        /// <summary>
        /// Initializes the power measurement device.
        /// </summary>
        protected override void EquipmentInitialization()
        {
            bool readyfortest = true;
            const bool preampOnState = false;
            const bool internalRefState = true;
            const bool internalRefOutState = true;
            // The firmware revision is read but not used after that.
            string fw_revision = "";	// obtain current frimware rev
            const double calFreq = 1000.0; //[MHz]
            const double freqSpan = 0.0;	// [MHz]
            const double refLevel = 5.0;	// [dBm]
            const double rbw = 1e-3;		// [MHz]
            const double sbw = 1e-4;		// [MHz]
            const int attnLevel = 26;		// [dB]
            const int numAverages = 0;
            const int numSweepPoints = 8192;

            fw_revision = mSA.FWRev;

            if (readyfortest)
            {
                mSA.InstrumentPreset();

                // Auto alignment is switched off so it cannot run in the middle of a sweep and
                // shift readings.
                mSA.Align("OFF");
                mSA.OperationComplete();

                mSA.Frequency_MHz = calFreq;
                // Zero span makes the analyzer measure power over time at one frequency; the tuned
                // frequency is set per point by SetMeasDeviceFrequency.
                mSA.FrequencySpan_MHz = freqSpan;
                mSA.Attenuation_dB = attnLevel;
                mSA.ReferenceLevel_dBm = refLevel;
                mSA.ResolutionBandwidth_MHz = rbw;
                // The sweep time is taken from sbw, which its comment gives in MHz.
                mSA.SweepTime_s = sbw;
                mSA.SweepNumPoints = numSweepPoints;
                mSA.NumAverages = numAverages;
                mSA.PreampOnState = preampOnState;
                mSA.InternalReferenceState = internalRefState;
                mSA.InternalReferenceOutState = internalRefOutState;
                mSA.SweepContinuousState = false;
                mSA.MarkerFunction = "Band";
                // The band marker starts at 1/20 and spans 95% of that sweep time value, leaving
                // out the start of the trace.
                mSA.MarkerSetBand(sbw / 20, sbw * 0.95);

                // One sweep is taken before dither and the average detector are set.
                mSA.TakeSweep();

                mSA.AdcDitherState = true;
                mSA.TraceDetector = "AVER";
                mSA.OperationComplete();
            }
        }

        /// <summary>
        /// Gets the submodule to use for power measurements.
        /// </summary>
        protected override void GetMeasurementDevice()
        {
            mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
        }

        /// <summary>
        /// Sets the frequency on the power measurement device.
        /// </summary>
        /// <param name="frequency">The frequency.</param>
        protected virtual void SetMeasDeviceFrequency(double frequency)
        {
            mSA.Frequency_MHz = frequency / 1E6;
        }

        /// <inheritdoc />
        protected override void MeasureCalDataForHardwareSetup(int hwc, int atten, double nomAttenValue, double alcScale, List<double> pathIndices, out List<double> results_rad, out string resultsName_rad, out List<double> results_amp, out string resultsName_dB)
        {
            resultsName_dB = ResultArrayNames.Find(x => Regex.IsMatch(x, string.Format(".*AMPL.*{0:00}.*", atten)));
            resultsName_rad = ResultArrayNames.Find(x => Regex.IsMatch(x, string.Format(".*PHASE.*{0:00}.*", atten)));
            results_rad = null;
            results_amp = CollectAmpDataLoop(hwc, atten, nomAttenValue, alcScale);

        }

        #region Private Methods

        /// <summary>
        /// Sets the ALC scale, the first calibration frequency and the path attenuation, then measures the amplitude at each calibration frequency.
        /// </summary>
        /// <param name="hwc">The hardware configuration being calibrated.</param>
        /// <param name="atten">The module attenuator setting being used in this operation.</param>
        /// <param name="alcScale">The alc dac scale that was used to levelize the power</param>
        /// <returns></returns>
        private List<double> CollectAmpDataLoop(int hwc, int atten, double nomAttenValue, double alcScale)
        {
            List<double> tempResults = new List<double>();
            //Set the ALC dac value, the first calibration frequency and the path attenuation
            SetAlcScale(alcScale);
            // Tuned here so the hardware configuration is selected before the attenuator is set.
            SetFrequency(CalFreqsByHwc[hwc][0], hwc);
            SetPathAtten(atten);


            for (int j = 0; j < CalFreqsByHwc[hwc].Count; j++)
            {
                PauseService.Check(this);
                double tempFreq = CalFreqsByHwc[hwc][j];
                mDut.Frequency_MHz = tempFreq / 1E6;
                mDut.OperationComplete();
                SetMeasDeviceFrequency(tempFreq);
                double tempCorrected_pow = PowerMeas.MakeMeas();//dBm
                // The delta is referenced to the ALC scale in dB, e.g. a scale of 0.5 gives -6.02
                // dB; it is stored in millidB.
                double delta_amp = tempCorrected_pow - 20 * Math.Log10(alcScale);
                tempResults.Add(1000 * delta_amp);
            }
            return tempResults;
        }

        #endregion Private Methods
    }
}
