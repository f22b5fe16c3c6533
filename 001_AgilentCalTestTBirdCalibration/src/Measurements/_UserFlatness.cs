/*
 * Runs a user flatness calibration against a power sensor. Setup prompts the operator to connect
 * the sensor, and an abort answer there sets a flag that makes the run return at once. The run
 * forces the source amplitude to at least -20 dBm and switches RF on. It then has HookupCheck
 * confirm that the sensor sees enough power, and walks the DUT's flatness frequencies, storing the
 * set-minus-measured difference at each one. The initial RF state is restored before returning.
 * UserFlatnessB reuses all of this under a second algorithm id.
 */
using Agilent.CalTest.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;

using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm((int)RFSystemAlignmentsEnum.UserFlatnessA, "User Flatness Channel A cal", OperationTypeEnum.Normal, OperationRecoverTypeEnum.TopOfList)]
    public class UserFlatness : TBird1AdjustmentBase
    {
        #region Service Variables
        [Resource(ResourceKind.Submodule, "LF")]
        private IPowerSensor mPowerSensor;

        /// <summary>
        /// Created in UserSetup, so UserRun relies on setup having run first.
        /// </summary>
        private PowerMeterMeas mPMMeasObj;
        /// <summary>
        /// Only HookupCheck clears this flag, and nothing shown sets it back to true.
        /// </summary>
        private bool mPassStatus = true;
        /// <summary>
        /// Set in UserSetup when the operator aborts at the connection prompt; it makes UserRun
        /// return before touching the DUT.
        /// </summary>
        private bool mAbortFlag = false;
        #endregion

        #region constructors
        public UserFlatness(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public UserFlatness()
        {
        }
        #endregion constructors

        #region Lifecycle Methods
        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));

        }


        protected override void UserSetup()
        {
            base.UserSetup();
            CalibrationBegin();

            mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, false, 10);
            string message = string.Format("   Connection Instructions:\n" +
                "    1. Connect the Power sensor to the output of the RF network which is connected to the UXG RF Output\n" +
                "    2. Connect the UXG and Power meter to LAN ... or If using a USB sensor to the UXG USB port.\n" +
                "    3. Set the UXG amplitude for the desired RF output power based on the loss (or gain) of the RF network and the power capability of the power sensor.\n");

            int msgResult = 0;

            msgResult = displayMessage(message);

            // A displayMessage result of 2 is taken as the operator choosing to abort.
            if (msgResult == 2)
            {
                Status = PrimaryOutcome.Abort;
                mAbortFlag = true; //So we don't do anything in UserRun if the test has been aborted in the Beginning
            }

        }

        public override PrimaryOutcome UserRun(params object[] vars)
        {
            if (mAbortFlag)
            {
                return Status;
            }
            // The RF state is read after the setup abort check and restored on every path that
            // switched RF on.
            bool rfOnInitial = mDut.RFState; //Store the initial state of the RF output and restore it at the end of the test.

            double sourceAmp_dBm = mDut.Amplitude_dBm;
            // An amplitude of -35 dBm is raised to -20, both in the DUT and in the reference used
            // for corrections; -10 dBm is left as is.
            if (sourceAmp_dBm < -20)
            {
                sourceAmp_dBm = -20;
                mDut.Amplitude_dBm = -20;
            }

            // RF must be on before HookupCheck reads the sensor, or the check would measure no
            // signal.
            mDut.RFState = true;

            int numFlatnessPoints = mDut.numUserFlatnessPoints;
            SetProgressBarTotalSteps(numFlatnessPoints);
            HookupCheck();
            
            // HookupCheck signals low power by setting Abort, so RF is restored and no flatness
            // points are written.
            if (Status == PrimaryOutcome.Abort)
            {
                mDut.RFState = rfOnInitial;
                return Status;
            }

            // Points are indexed from 1 to numFlatnessPoints inclusive; with zero points the loop
            // is skipped and the result is Pass.
            for (int i = 1; i <= numFlatnessPoints; i++)
            {
                bool abort;
                double freq_Hz = mDut.getFlatnessCalFreq(i);

                mDut.Frequency_MHz = freq_Hz / 1e6;                

                // The abort output of Sleep is not checked.
                Sleep(100, out abort); //enable usb sensor to settle
                double measPower = mPMMeasObj.MakeMeas(freq_Hz / 1e6);
                // With a set level of -20 dBm and a measured -23.5 dBm, the stored correction is
                // 3.5 dB.
                double calDiff_dB = sourceAmp_dBm - measPower;

                mDut.FlatnessCalPair(freq_Hz, calDiff_dB); //Store the correction.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityDebug, string.Format("Freq_MHz: {0}\tSet Power: {1}\tMeasPower: {2}\tCorrection(dB): {3}", freq_Hz / 1e6, sourceAmp_dBm, measPower, calDiff_dB));

                IncrementProgress();
                PauseService.Check(this);
            }

            if (mPassStatus)
            {
                Status = PrimaryOutcome.Pass;
            }
            else
            {
                Status = PrimaryOutcome.Fail;
            }

            mDut.RFState = rfOnInitial;
            return Status;


        }

        private void HookupCheck()
        {
            string abortMessage;
            // Example: a reading of -40 dBm passes with a dual-range sensor (limit -50) and aborts
            // otherwise (limit -30).
            double minimumPowerThreshold_dBm = mPowerSensor.IsDualRange ? ((double)-50) : ((double)-30); //Powersensor min limits
            double powermeterMeas = mPowerSensor.MeasPower();
            if (powermeterMeas < (minimumPowerThreshold_dBm))
            {
                mPassStatus = false;
                abortMessage = string.Format("Insufficient power ({0} dBm) for the sensor to make an accurate measurement Test will abort", powermeterMeas);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityNone, abortMessage);
                displayMessage(abortMessage);
                // The abort message is quoted inside the SCPI command text.
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Power_Verify_Aborted', '" + abortMessage + "'");
                Status = PrimaryOutcome.Abort;
            }
        }


        /// <summary>
        /// Nothing is released here, because UserRun restores the RF state itself on each path that
        /// switched RF on.
        /// </summary>
        protected override void UserCleanup()
        { }
        #endregion Lifecycle Methods
    }

    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm((int)RFSystemAlignmentsEnum.UserFlatnessB, "User Flatness Channel B cal", OperationTypeEnum.Normal, OperationRecoverTypeEnum.TopOfList)]
    internal class UserFlatnessB : UserFlatness
    {
        public UserFlatnessB()
        { }

    }
}
