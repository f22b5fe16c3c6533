using Agilent.CalTest.ModuleCommon;
using System.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;


namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    /// <summary>
    /// Provides open loop absolute amplitude calibration for the forward and reverse paths as a function of module attenuator setting.<para>Power measurements are made directly at the module's Test Port RF.</para>
    /// <para>This operation requires special hardware setup and should not be part of standard produciton calibration but done as needed (returned to manufacturing).</para>
    /// </summary>
    /// <inheritdoc />
    [DesignerCategory("Code")]
    [CalTestAlgorithm(403, "Open Loop Absolute Amplitude", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.OneLevelUp)]
    class CalOpenLoopAbsoluteAmpl : CalOpenLoopAbsoluteAmplInternal
    {

        /// <summary>
        /// The measurement sensor - retained for both peaking at CalResetAttn and for the Iteration class
        /// </summary>
        [Resource(ResourceKind.Submodule, "PowerSensor")]
        private IPowerSensor mSensor;

        #region Measurement Objects

        //If more than one meas object - create properties for each and override the PowerMeas property
        private Meas mPowerMeas;

        #endregion Measurement Objects


        /// <inheritdoc />
        /// <remarks>Calls <see cref="CalOpenLoopAbsoluteAmplInternal.CalOpenLoopAbsoluteAmplInternal(IContainer)"/></remarks>
        public CalOpenLoopAbsoluteAmpl(IContainer container)
            : base(container)
        {
        }

        /// <inheritdoc />
        /// <remarks>Calls <see cref="CalOpenLoopAbsoluteAmplInternal.CalOpenLoopAbsoluteAmplInternal()"/></remarks>
        public CalOpenLoopAbsoluteAmpl()
        {
        }

        /// <summary>
        /// Gets the submodule to use for power measurements.
        /// </summary>
        protected override void GetMeasurementDevice()
        {
            // Overrides the empty base version so measurements go to an external sensor at the
            // test port.
            mSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "PowerSensor", typeof(IPowerSensor));
            // The sensor is reset as soon as it is obtained, and again at equipment
            // initialization.
            mSensor.Reset();
        }

        /// <summary>
        /// Initializes the power measurement device.
        /// </summary>
        protected override void EquipmentInitialization()
        {
            mSensor.Reset();
        }

        /// <summary>
        /// Sets the frequency on the power measurement device.
        /// </summary>
        /// <param name="frequency">The frequency.</param>
        protected override void SetMeasDeviceFrequency(double frequency)
        {
            // Sensor frequency is set for each point so its frequency correction matches the
            // module output.
            mSensor.Frequency_MHz = frequency / 1E6;
        }
    }
}
