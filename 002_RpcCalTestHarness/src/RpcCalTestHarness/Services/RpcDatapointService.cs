/*
 * Exposes the library's DatapointService, unchanged, under the harness's services namespace.
 */
using Agilent.CalTest.ModuleCommon;

namespace RpcCalTestHarness.Services
{
    public class RpcDatapointService : DatapointService
    {
        public RpcDatapointService() : base()
        {
        }
    }
}
