using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.Tm.Operations;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using System.ComponentModel.Design;

namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    /// <summary>
    /// Performs the Power Sensor Verification operation for the second power meter channel.
    /// </summary>
    
    /// <inheritdoc />
    [DesignerCategory("Code")]
    [CalTestAlgorithm(802, "User Power Verify Channel B", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.OneLevelUp)]
    class PowerVerifyB : PowerVerify
    {

        /// <summary>
        /// Creates and initializes a new instance of the <see cref="PowerVerifyB"/> class.
        /// </summary>
        public PowerVerifyB()
            : base()
        {
        }
    }
}
