using System.ComponentModel;


using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;


namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    /// <summary>
    ///  Performs the Power Sensor  Zero operation for the second power meter channel.
    /// </summary>
    /// <inheritdoc />
    [DesignerCategory("Code")]
    [CalTestAlgorithm(804, "Power Sensor B Zero", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.OneLevelUp)]
    class PowerSensorZeroB : PowerSensorZero
    {

        /// <summary>
        /// Creates and initializes a new instance of the <see cref="PowerSensorZeroB"/> class.
        /// </summary>
        public PowerSensorZeroB()
            : base()
        {
        }


    }
}
