using System.ComponentModel;


using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;


namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    /// <summary>
    ///  Performs the Power Sensor  Cal operation for the second power meter channel.
    /// </summary>
    /// <inheritdoc />
    [DesignerCategory("Code")]
    [CalTestAlgorithm(806, "Power Sensor B Calibration", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.OneLevelUp)]
    class PowerSensorCalB : PowerSensorCal
    {

        /// <summary>
        /// Creates and initializes a new instance of the <see cref="PowerSensorCalB"/> class.
        /// </summary>
        public PowerSensorCalB()
            : base()
        {
        }


    }
}
