/*
 * Runs the bench harness with command lists and checks the firmware's text output for two things.
 * The first is how the module types list their operations. The second is how the diag flags file
 * is read and how flags are set.
 */
using Xunit;

namespace Tests
{
    /// <summary>Issue 3: each module's operations as the firmware lists them, and the diag flags.</summary>
    public class ListingTests
    {
        [Fact]
        public void ListsTheCalibrationOperationsAndNoOthers()
        {
            // The unknown type 5 is performed before any list command, so it is the very first
            // call the harness serves. The lists then query type 1 and the empty or unknown types
            // 0, 2 and 5.
            BenchRun run = BenchRun.Start(null, null, "perform 5 100", "list 1", "list 0", "list 2", "list 5", "module");
            string output = run.FirmwareOutput;

            Assert.Contains("GetNumOperationIds 1 -> True count=13", output);
            Assert.Contains("ids=100,101,401,403,404,801,802,803,804,805,806,807,808", output);
            // Asking type 1 for 3 ids returns the first three of the 13-id list, in the same
            // order.
            Assert.Contains("GetOperationIds 1 3 -> True numIdsReturned=3 ids=100,101,401", output);
            Assert.Contains("GetOperationName 1 101 -> True name=\"ABUS Calibration\"", output);
            Assert.Contains("GetOperationName 1 807 -> True name=\"User Flatness Channel A cal\"", output);
            Assert.Contains("GetOperationGroupName 1 404 -> True name=\"TBird Alignments\"", output);
            Assert.Contains("GetOperationRecoverType 1 100 -> True recoverType=0", output);
            // Of the two ids checked, only 100 reports a recover type; 101 answers False and
            // leaves recoverType at 0.
            Assert.Contains("GetOperationRecoverType 1 101 -> False recoverType=0", output);

            // Types 0 and 2 answer True with no operations; type 5 answers False, for counts and
            // for ids alike.
            Assert.Contains("GetNumOperationIds 0 -> True count=0", output);
            Assert.Contains("GetNumOperationIds 2 -> True count=0", output);
            Assert.Contains("GetNumOperationIds 5 -> False count=0", output);
            Assert.Contains("GetOperationIds 5 3 -> False numIdsReturned=0", output);
            // An unknown type, even in the first call, selects no module and throws nothing.
            Assert.Contains("Perform 5 100 -> False", output);
            Assert.DoesNotContain("Exception", run.HarnessOutput);
            // The harness goes on serving after the unknown type.
            Assert.Contains("GetModuleName -> True", output);
        }

        [Fact]
        public void ReadsTheFlagsFileUntilADuplicateAndSetsFlagsInEveryModule()
        {
            // The spaces around "Normal" are dropped, and the line with no '=' is skipped. The
            // second LogVerbosity ends the reading, which is why Normal rather than OFF is kept
            // and AfterDuplicate reads as an empty value.
            string flags = "LogVerbosity = Normal\nnot a flag\nStopOnFail=true\nLogVerbosity=OFF\nAfterDuplicate=1\n";
            BenchRun run = BenchRun.Start(null, flags, "getflag LogVerbosity", "getflag StopOnFail", "getflag AfterDuplicate",
                "setflag PADB On", "getflag PADB");
            string output = run.FirmwareOutput;

            Assert.Contains("GetFlag \"LogVerbosity\" -> True value=\"Normal\"", output);
            Assert.Contains("GetFlag \"StopOnFail\" -> True value=\"true\"", output);
            Assert.Contains("GetFlag \"AfterDuplicate\" -> True value=\"\"", output);
            // A flag set at run time with no entry in the file is read back as set.
            Assert.Contains("GetFlag \"PADB\" -> True value=\"On\"", output);
        }
    }
}
