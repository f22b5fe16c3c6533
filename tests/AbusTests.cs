/*
 * Runs calibration 101 through BenchRun on the example bench, sometimes with extra bench lines
 * appended. Each test then checks the firmware's printed output, the LogCal0101.txt log and the
 * saved.txt state dump. The three cases are a clean pass, a run where two boards fail with
 * original-data restore enabled, and an aborted run.
 */
using Xunit;

namespace Tests
{
    /// <summary>Issue 7: ABUS Calibration (101) on the example bench's boards (raw x gain + offset).</summary>
    public class AbusTests
    {
        /// <summary>
        /// Prefixes of the saved-state lines for the REF board's gain and offset arrays; each test
        /// appends the expected value so the assertion matches a single array line.
        /// </summary>
        const string RefGain = "DIAG:CAL:ARR? \"REF: ADC_GAIN\" = ";
        const string RefOffset = "DIAG:CAL:ARR? \"REF: ADC_OFFSET\" = ";

        [Fact]
        public void CalibratesEveryBoardAndStoresTheNominalGainAndTheGroundOffset()
        {
            // A latch shows the cleanup's AdjustmentPreset (SYST:PRES clears the latches).
            BenchRun run = BenchRun.Start(BenchRun.ExampleBenchWith("DIAG:LATC? \"DAC: V6_FW_PATH_ATTEN\" = 3"), null,
                "--save", "saved.txt", "setflag LogVerbosity Normal", "perform 1 101");
            string saved = run.Log("saved.txt"), log = run.Log("LogCal0101.txt");

            // Across these tests, status=1 goes with the PASSED log line, status=0 with FAILED and
            // status=2 with the --abort run.
            Assert.Contains("CloseRecord 101 status=1", run.FirmwareOutput);
            Assert.Contains("SetPercentComplete 100", run.FirmwareOutput);
            Assert.Contains("REF: ACOM Meas = 2.51", log);
            Assert.Contains("Calibrating \"Electronic Attenuator\"", log);
            Assert.Contains("Cal/Test Status:    PASSED", log);
            Assert.Contains(RefGain + "4.8007116317749", saved);
            // The stored REF offset is the negated ground reading logged above: a measured 2.51
            // gives -2.51.
            Assert.Contains(RefOffset + "-2.51", saved);
            Assert.Contains("DIAG:CAL:ARR? \"MID: ADC_GAIN\" = 4.375", saved);
            // Rear panel: mux gain 2, so the offset is -(1.3125 - 1.25) / 2.
            Assert.Contains("DIAG:CAL:ARR? \"RPL: ADC_OFFSET\" = -0.03125", saved);
            // The latch set by the appended bench line is gone from the saved state, which is how
            // the test sees that the preset ran.
            Assert.DoesNotContain("V6_FW_PATH_ATTEN", saved);
            Assert.Contains("SYST:ERROR:QUEUE? = PRIMARY", saved);
        }

        [Fact]
        public void FailingBoardsGetTheirOriginalArraysBackAndTheOthersAreCalibrated()
        {
            // REFM's ground and MID's reference out of spec.
            BenchRun run = BenchRun.Start(BenchRun.ExampleBenchWith("DIAG:ABUS? \"REFM: ACOM\" = 2.7", "DIAG:ABUS? \"MID: +1.0V\" = 1.0"),
                null, "--save", "saved.txt", "setflag LogVerbosity Normal", "setflag RestoreOriginalDataOnAbortOrFail true", "perform 1 101");
            string saved = run.Log("saved.txt"), log = run.Log("LogCal0101.txt");

            Assert.Contains("CloseRecord 101 status=0", run.FirmwareOutput);
            // The nominal window is -2.5 +/- 0.1, that is -2.6 to -2.4; a ground reading of 2.7
            // gives -2.7, below it.
            Assert.Contains("The REFM: ACOM offset correction value -2.7 is > the nominal correction -2.5 +/- 0.1 V. ***** FAIL", log);
            Assert.Contains("The MID: +1.0V measured voltage of 1.805 is outside the nominal voltage of 1 +/- 5%. ***** FAIL", log);
            Assert.Contains("Cal/Test Status:    FAILED", log);
            // With the restore flag set, the failing REFM and MID boards keep their bench values,
            // while REF and PSI still get new offsets.
            Assert.Contains("DIAG:CAL:ARR? \"REFM: ADC_GAIN\" = 4.79", saved);
            Assert.Contains("DIAG:CAL:ARR? \"REFM: ADC_OFFSET\" = -2.49", saved);
            Assert.Contains("DIAG:CAL:ARR? \"MID: ADC_OFFSET\" = -2.56", saved);
            Assert.Contains(RefOffset + "-2.51", saved);
            Assert.Contains("DIAG:CAL:ARR? \"PSI: ADC_OFFSET\" = -0.01", saved);
        }

        [Fact]
        public void AbortLeavesEveryBoardAsItWas()
        {
            string bench = BenchRun.ExampleBench();
            BenchRun run = BenchRun.Start(bench, null, "--save", "saved.txt", "--abort", "perform 1 101");

            Assert.Contains("CloseRecord 101 status=2", run.FirmwareOutput);
            string saved = run.Log("saved.txt");
            Assert.Contains(RefGain + "4.79", saved);
            foreach (string line in saved.Split('\n'))
            {
                // Trim drops any carriage return left after splitting on newline, so every ADC
                // array line must appear word for word in the unchanged bench.
                if (line.Contains("ADC_")) Assert.Contains(line.Trim(), bench);
            }
        }
    }
}
