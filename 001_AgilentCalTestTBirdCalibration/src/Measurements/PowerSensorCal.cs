using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.Tm.Operations;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using System.ComponentModel.Design;


namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    /// <summary>
    /// Performs the power sensor Calibration operation. A power sensor submodule is required
    /// for this operation to complete, and a level cal is performed for each channel of the power sensor (A or B).
    /// </summary>
    [CalTestAlgorithm(805, "Power Sensor A Calibration", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.OneLevelUp)]
    [DesignerCategory("Code")]
    public class PowerSensorCal : TBird1AdjustmentBase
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

        /// <summary>
        /// Creates and initializes a new instance of the algorithm class.
        /// </summary>
        public PowerSensorCal(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Creates and initializes a new instance of the algorithm class.
        /// </summary>
        public PowerSensorCal()
            : base()
        {
        }

        /// <summary>
        /// Initialization tasks for the algorithm.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();

            // The sensor comes from the "LF" submodule; the B subclass uses the same lookup.
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }

        /// <summary>
        /// Setup tasks for the algorithm.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            // Calibration mode starts before the measurement object is built.
            CalibrationBegin();

            // Built here but not used by UserRun; the calibration result comes from CalMeter
            // alone.
            mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99.0, false, 10);  
        }

        /// <summary>
        /// Perform the calibration.
        /// </summary>
        /// <param name="vars">Measurement variables as defined in the measurementConfig and configured manually.</param>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // CalMeter's bool result sets Pass or Fail; nothing else is checked.
            mPassStatus = mPowerSensor.CalMeter();

            if (mPassStatus == true)
                this.Status = PrimaryOutcome.Pass;
            else
                this.Status = PrimaryOutcome.Fail;

            return this.Status;
        }
        
    }
}
