using System;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS;


namespace RpcDrivers
{
    /// <summary>
    /// The T-Bird DUT driver over the harness's direct IO: the calibration module's
    /// SubModuleService builds it on the "DUT" device (an RpcDirectIO).
    /// </summary>
    public class RpcTBirdDutDriver : TBirdDutDriver
    {
        public RpcTBirdDutDriver(IDirectIO device)
            : base(device)
        {
        }

    } // class RpcTBirdDutDriver

} // namespace RpcDrivers
