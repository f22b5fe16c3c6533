/*
 * Checks the attach handshake in two ways. A full BenchRun has the firmware issue only the module
 * command, and the test asserts on what each process printed. Direct in-process calls on
 * ArmadaCoreRpcManager and HostCalTestRpcDispatch then probe the refusal paths and buffer
 * truncation without starting either program.
 */
using System.Text;
using Agilent.SS.Host.Compact.RpcServices;
using RpcCalTestHarness;
using Xunit;

namespace Tests
{
    /// <summary>Issue 2: the harness starts, the firmware attaches, asks for the module, and detaches.</summary>
    public class AttachTests
    {
        [Fact]
        public void FirmwareAttachesReadsTheModuleAndDetaches()
        {
            BenchRun run = BenchRun.Start(null, null, "module");

            Assert.Contains("*** CalTest harness: Waiting for firmware to connect ***", run.HarnessOutput);
            Assert.Contains("Firmware attached - starting up", run.HarnessOutput);
            Assert.Contains("Firmware detached - shutting down", run.HarnessOutput);
            // BenchRun records -1 when the harness did not exit within its wait, so 0 here means
            // it shut down on its own after the detach.
            Assert.Equal(0, run.HarnessExitCode);

            // \d+ accepts any number for that argument and for the CalTest commId below, while the
            // Core commId is pinned at 5977.
            Assert.Matches("ConnectClient \"CalTestSupport\" 1 \\d+ -> True success=True clientRev=1", run.FirmwareOutput);
            Assert.Contains("ServiceStateChange True -> True", run.FirmwareOutput);
            Assert.Contains("GetServiceData 0 -> True name=\"Core\" revision=1 commId=5977", run.FirmwareOutput);
            Assert.Matches("GetServiceData 1 -> True name=\"CalTest\" revision=1 commId=\\d+", run.FirmwareOutput);
            Assert.Contains("GetModuleName -> True name=\"MXG-B Calibration/Test Module\"", run.FirmwareOutput);
            Assert.Contains("GetModuleVersion -> True version=\"1.25181121\"", run.FirmwareOutput);
            Assert.Contains("ServiceStateChange False -> True", run.FirmwareOutput);
        }

        [Fact]
        public void CoreRefusesUnknownClientsAndRevisionsAndServicesOutOfRange()
        {
            ArmadaCoreRpcManager manager = new ArmadaCoreRpcManager();
            bool success;
            int clientRev;

            byte[] other = Encoding.UTF8.GetBytes("Other");
            // The call returns true while success comes back false, so refusal is checked through
            // success and not through the return value.
            Assert.True(manager.ConnectClient(other, other.Length, 1, 5999, out success, out clientRev));
            Assert.False(success);

            byte[] support = Encoding.UTF8.GetBytes("CalTestSupport");
            Assert.True(manager.ConnectClient(support, support.Length, 2, 5999, out success, out clientRev));
            Assert.False(success);
            // A wrong revision is refused, yet clientRev still reports 1, the same value the
            // accepted connect in the full run prints.
            Assert.Equal(1, clientRev);

            int count, revision, commId;
            manager.GetServiceCount(out count);
            // Index count is one past the last service, so the call fails and sets both out values
            // to -1.
            Assert.False(manager.GetServiceData(count, 16, new byte[16], out revision, out commId));
            Assert.Equal(-1, revision);
            Assert.Equal(-1, commId);
        }

        [Fact]
        public void ModuleNameIsCutAtTheBufferLength()
        {
            byte[] buffer = new byte[5];
            int returned;
            Assert.True(new HostCalTestRpcDispatch().GetModuleName(buffer.Length, buffer, out returned));
            // The name is 29 bytes long, so only its first 5 fit: returned equals the buffer
            // length and the buffer holds exactly "MXG-B".
            Assert.Equal(5, returned);
            Assert.Equal("MXG-B", Encoding.UTF8.GetString(buffer));
        }
    }
}
