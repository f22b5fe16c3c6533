using System;
using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using System.Collections.Generic;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.Tm.Operations;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using System.ComponentModel.Design;

namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    /// <summary>
    /// Performs the Power Sensor Verification operation. A power sensor submodule is required
    /// for this operation to complete, and the power sensor is checked for all frequencies and amplitudes.
    /// </summary>
   


    /// <inheritdoc />
    [DesignerCategory("Code")]
    [CalTestAlgorithm(801, "User Power Verify", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.OneLevelUp)]
    public class PowerVerify : TBird1AdjustmentBase
    {
        #region Resources
        /// <summary>
        /// Power sensor used for driving the C/L power 
        /// </summary>
        [Resource(ResourceKind.Submodule, "LF")]
        private IPowerSensor mPowerSensor;
        #endregion

        private PowerMeterMeas mPMMeasObj;
        private bool mPassStatus = true;
        private bool mAbortCalFlag = false;

        /// <summary>
        /// Creates and initializes a new instance of the algorithm class.
        /// </summary>
        public PowerVerify(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Creates and initializes a new instance of the algorithm class.
        /// </summary>
        public PowerVerify()
            : base()
        {
        }
   
        /// <summary>
        /// Initialization tasks for the algorithm.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }

        /// <summary>
        /// Setup tasks for the algorithm.
        /// </summary>
        protected override void UserSetup()
        {
            const int SETUP_INSTRUCT_5 = 2;

            string buffer;
            int answer = 0; 

            base.UserSetup();

            // Explains how to set up the instruments 
            this.Status = PrimaryOutcome.Pass;
            // A model number starting with "U" is treated as single-channel, so operation 802
            // (channel B) aborts before setup.
            if (mPowerSensor.ModelNumber.StartsWith("U") && (OperationNumber == 802))
            {
                buffer = "This sensor does not have a channel B, please try again with channel set to A.    This test will abort";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, buffer);
                displayMessage(buffer);
                mAbortCalFlag = true;
                this.Status = PrimaryOutcome.Aborted;
                return;
            }
            else
            {

                CalibrationBegin();

                this.Status = PrimaryOutcome.Pass;
                mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99.0, false, 10);

                //
                //          Check instrument connection
                //

                buffer = string.Format("   Connection Instructions:\n" + "     1.  Connect the Power Sensor to the UXG RF Out\n" + "     2.  Connect the UXG and Power Meter to LAN ... or\n" + "         If using a USB sensor, connect to UXG USB port\n");
                answer = displayMessage(buffer);

                // Button index 2 from the dialog means abort; it is checked before UserRun starts.
                if (answer == SETUP_INSTRUCT_5)
                {
                    this.Status = PrimaryOutcome.Aborted;
                    mAbortCalFlag = true;
                }
            }
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        protected override void UserCleanup()
        {
            // Ends calibration mode even after an abort in setup, although CalibrationBegin is
            // skipped on the channel-B path.
            CalibrationEnd();

            base.UserCleanup();
        }
        /// <summary>
        /// Perform the check
        /// </summary>
        /// <param name="vars">Measurement variables as defined in the measurementConfig and configured manually.</param>
        public override PrimaryOutcome UserRun(object[] vars)
        {

            // local variables
            bool temp_rfstate = mDut.RFState;
            List<double> amplitude_list = new List<double>();
            amplitude_list.Add(10.0);
            amplitude_list.Add(0.0);

            int num_freqs = 0, amp_step;
            int answer = 0;
            bool keep_going;
            double request_freq_hz, start_freq_hz = 50.0e6, stop_freq_hz, step_freq_hz = 200.0e6, meas_freq_hz;
            double meas_amp_dBm, req_amp_dBm;
            double tolerance_dB = 1.0;

            // Add up number of frequency intervals 
            stop_freq_hz = mDut.FrequencyMax_MHz * 1e6;

            // Counts steps of 200 MHz from 50 MHz up to the module's maximum, e.g. a 1000 MHz
            // maximum gives 50, 250, 450, 650 and 850, so 5 points.
            for (meas_freq_hz = start_freq_hz; meas_freq_hz <= stop_freq_hz; meas_freq_hz += step_freq_hz)
                num_freqs++;

            // Set Prog Bar For Calibration Loop
            SetProgressBarTotalSteps(num_freqs * amplitude_list.Count);

            // checks hookup
            mDut.RFState = true;
            mDut.Frequency_MHz = start_freq_hz / 1e6;
            mDut.Amplitude_dBm = amplitude_list[0];
            // Checked once at 50 MHz and +10 dBm; a failure only sets the abort flag, which the
            // loop then acts on.
            HookupCheck(); 

            // sweep along amplitude and frequency
            for (amp_step = 0; amp_step < amplitude_list.Count; amp_step++)
            {
                mDut.Amplitude_dBm = amplitude_list[amp_step];
                for (meas_freq_hz = start_freq_hz; meas_freq_hz <= stop_freq_hz; meas_freq_hz += step_freq_hz)
                {
                    // test for abort
                    if (mAbortCalFlag == true)
                    {
                        // Abort is checked at the top of each point, so an abort set at the last
                        // point still ends the run; the original RF state is restored here too.
                        this.Status = PrimaryOutcome.Aborted;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Power Verify Aborted by user\n");
                        mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Power_Verify_Aborted'");
                        mDut.RFState = temp_rfstate;
                        return this.Status;
                    }

                    // Sets frequency and pauses to allow retraction of auto highpass switch change
                    request_freq_hz = meas_freq_hz;
                    mDut.Frequency_MHz = request_freq_hz / 1e6;
                    // Gives the highpass switch 10 ms to settle before measuring.
                    Sleep(10, out keep_going);


                    // measure the output power and compare it to the expected value
                    meas_amp_dBm = mPMMeasObj.MakeMeas(meas_freq_hz / 1e6);
                    req_amp_dBm = amplitude_list[amp_step];

                    string message_buffer;
                    // Set minus measured power, so a positive error means the output is low;
                    // anything beyond ±1 dB fails but the sweep goes on.
                    double amp_error_dB = req_amp_dBm - meas_amp_dBm;
                    if (Math.Abs(amp_error_dB) > tolerance_dB)
                    {
                        message_buffer = string.Format("Power out of spec-> Freq_MHz: {0}    Set Power: {1}    MeasPower: {2}    error(dB): {3}  Limit: +-{4} FAIL", meas_freq_hz / 1e6, req_amp_dBm, meas_amp_dBm, amp_error_dB, tolerance_dB);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, message_buffer);
                        answer = displayMessage(message_buffer);
                        mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Power_Verify_Failure', '" + message_buffer + "'");
                        this.Status = PrimaryOutcome.Fail;

                        // Button 2 stops the run at the next point; other answers continue after
                        // the failure.
                        if (answer == 2)
                        {
                            mAbortCalFlag = true;
                        }
                    }

                    // logging
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, String.Format("Freq_MHz: {0,-10:g7}\tSet Power: {1,-6:g4}\tMeasPower: {2,-10:g5}\tError (dB): {3,-6:g4}", meas_freq_hz / 1e6, req_amp_dBm, meas_amp_dBm, amp_error_dB));

                    // advance frequency counter
                    this.PauseService.Check(this);
                    IncrementProgress();
                }
            }

            // Restore original setting
            mDut.RFState = temp_rfstate;

            return this.Status;
        }

        //
        // Checks that there is enough power at sensor for accurate measurement - optional 
        //
        private void HookupCheck()
        {
            int answer = 0;
            string buffer;
            // dual sensors doesn't go low enough, so set out of range measurement to low power
            double powerTooLow = mPowerSensor.IsDualRange ? -50.0 : -30.0;
            double measPower = mPowerSensor.MeasPower();

            if (measPower < powerTooLow)
            {
                mAbortCalFlag = true;
                buffer = string.Format("Insufficient power ({0} dBm) for the sensor to make an accurate measurement Test will abort", measPower);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, buffer);
                answer = displayMessage(buffer);
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Power_Verify_Aborted', '" + buffer + "'");
                this.Status = PrimaryOutcome.Aborted;
                mAbortCalFlag = true;
            }
        }
    }
}
