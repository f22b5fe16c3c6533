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
    ///  Performs the Power Sensor  Zero operation. A power sensor submodule is required
    ///  for this operation to complete, and a zero is performed for each channel of the power sensor.
    /// </summary>
    /// <inheritdoc />
    [DesignerCategory("Code")]
    [CalTestAlgorithm(803, "Power Sensor A Zero", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.OneLevelUp)]
    public class PowerSensorZero : TBird1AdjustmentBase
    {
        #region Resources
        /// <summary>
        /// Power sensor used for driving the C/L power 
        /// </summary>
        [Resource(ResourceKind.Submodule, "LF")]
        private IPowerSensor mPowerSensor;
        #endregion

        private PowerMeterMeas mPMMeasObj;
        private bool mPassStatus =true;

        /// <summary>
        /// Creates and initializes a new instance of the algorithm class.
        /// </summary>
        public PowerSensorZero(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Creates and initializes a new instance of the algorithm class.
        /// </summary>
        public PowerSensorZero()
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
            base.UserSetup();
            CalibrationBegin();

            mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99.0, false, 10);  
        }

        /// <summary>
        /// Perform the zeroing.
        /// </summary>
        /// <param name="vars">Measurement variables as defined in the measurementConfig and configured manually.</param>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // RF output is turned off during zeroing so the module's own signal does not appear in
            // the zero reading.
            bool temp_rfstate ;

            // this call forces known state then resets it at end
            temp_rfstate = mDut.RFState;
            mDut.RFState = false;

            // The zeroing result alone decides Pass or Fail.
            mPassStatus = mPowerSensor.ZeroMeter();
                       
            if (mPassStatus == true)
                this.Status = PrimaryOutcome.Pass;
            else
                this.Status = PrimaryOutcome.Fail;

            // reset state
            mDut.RFState = temp_rfstate;
            // RF state is restored before returning; an exception from ZeroMeter would skip that
            // restore.
            return this.Status;
        }

    }

}
