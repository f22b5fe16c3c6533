/*
 * Runs cal array default 100 through BenchRun and checks the LogCal0100.txt log and the saved.txt
 * state dump. The full run must write every catalog array, derive the band, swept-path and
 * attenuator tables, and leave locked arrays alone. The other cases show how a missing default, an
 * HBD with hwid 4, a malformed band file line and another model change that result.
 */
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Issue 8: Cal Array Default (100) on the example bench, whose catalog holds the arrays of Cal Array Default
    /// and the open loop operations (model N5193A, HBD hwid 5, MID hwid 4, option 540).
    /// </summary>
    public class CalArrayDefaultTests
    {
        /// <summary>
        /// Start of every saved-state array line; tests add the array name and the closing quote,
        /// then the expected values.
        /// </summary>
        const string Array = "DIAG:CAL:ARR? \"";

        /// <summary>
        /// Joins count copies with commas, e.g. Repeat("5000", 3) gives 5000,5000,5000, matching
        /// the saved comma-separated format.
        /// </summary>
        static string Repeat(string value, int count)
        {
            return string.Join(",", Enumerable.Repeat(value, count));
        }

        [Fact]
        public void FullDefaultWritesEveryArrayOfTheCatalog()
        {
            BenchRun run = BenchRun.Start(BenchRun.ExampleBench(), null,
                "--save", "saved.txt", "setflag LogVerbosity Normal", "perform 1 100");
            string saved = run.Log("saved.txt"), log = run.Log("LogCal0100.txt");

            Assert.Contains("CloseRecord 100 status=1", run.FirmwareOutput);
            Assert.Contains("ALL ARRAYS WERE DEFAULTED", log);
            Assert.Contains("Cal/Test Status:    PASSED", log);
            // The band configuration and what it works out.
            Assert.Contains(Array + "MID: FREQ_BAND_LOW\" = 250000000,1000000000,3000000000", saved);
            Assert.Contains(Array + "MID: FREQ_BAND_HIGH\" = 1000000000,3000000000,6000000000", saved);
            Assert.Contains(Array + "MID: FREQ_BAND_TO_HW_MODE_0\" = 0,2,3", saved);
            Assert.Contains(Array + "MID: SWEPT_PATH_FREQ_START\" = 250000000,-1,1000000000,3000000000", saved);
            Assert.Contains(Array + "MID: SWEPT_PATH_INDICES\" = 0,4,4,9", saved);
            // The trailing comma makes this a prefix match: the list starts at 250 MHz, steps by
            // 250 MHz, then repeats 1 GHz, and the rest is not checked.
            Assert.Contains(Array + "MID: SWEPT_PATH_FREQ\" = 250000000,500000000,750000000,1000000000,1000000000,", saved);
            // IL_DEFAULT_VAL + atten x -IL_PER_14D_STEP at each of the 13 swept frequencies; phases zero.
            Assert.Contains(Array + "MID: SWEPT_AMPL_05\" = " + Repeat("5000", 13), saved);
            Assert.Contains(Array + "MID: SWEPT_PHASE_05\" = " + Repeat("0", 13), saved);
            // Also a prefix; the factory copy must start with the same values as the working
            // table.
            Assert.Contains(Array + "MID: PATH_ATTEN_LOOKUP\" = 10000,10000,10000,10000,9000,", saved);
            Assert.Contains(Array + "MID: PATH_ATTEN_LOOKUP_FACTORY\" = 10000,10000,10000,10000,9000,", saved);
            Assert.Contains(Array + "HBD: ELEC_ATTEN_2_LOOKUP\" = 0,0,0,10000,10000,10000,20000,20000,20000", saved);
            // The output attenuator bands and the overrides.
            Assert.Contains(Array + "MID: HW_CONFIG_TO_ATTEN\" = 0,0,1,1", saved);
            Assert.Contains(Array + "HBD: OUTPUT_ATTEN_INDICES\" = 0,4", saved);
            Assert.Contains(Array + "HBD: OUTPUT_ATTEN_AMPL_ELEC_0\" = " + Repeat("0", 10), saved);
            Assert.Contains(Array + "HBD: MECH_ATTEN_2_OVERRIDE\" = 10", saved);
            // The M40X LO array keeps the values it holds; the empty HI array gets its default.
            Assert.Contains(Array + "M40X: DBL40_LO_POWER\" = 11,12,13", saved);
            Assert.Contains(Array + "M40X: DBL40_HI_POWER\" = 2000,2000,2000,2000", saved);
            // Locked: untouched although a default ships for it.
            Assert.Contains("DAC: PHASE_NOISE is locked", log);
            Assert.Contains(Array + "DAC: PHASE_NOISE\" = 5,6", saved);
        }

        [Fact]
        public void AnArrayWithoutADefaultFailsTheFullDefaultAndIsListed()
        {
            // The appended array is on the bench but has no shipped default, which is enough to
            // fail the full default.
            BenchRun run = BenchRun.Start(BenchRun.ExampleBenchWith(Array + "MID: NO_DEFAULT_ARRAY\" = 1,2,3"), null,
                "--save", "saved.txt", "setflag LogVerbosity Normal", "setflag RestoreOriginalDataOnAbortOrFail true", "perform 1 100");
            string saved = run.Log("saved.txt"), log = run.Log("LogCal0100.txt");

            Assert.Contains("CloseRecord 100 status=0", run.FirmwareOutput);
            Assert.Contains("Full default was run but no defaults were found for the following arrays:", log);
            Assert.Contains("MID: NO_DEFAULT_ARRAY", log);
            Assert.DoesNotContain("ALL ARRAYS WERE DEFAULTED", log);
            Assert.Contains("Cal/Test Status:    FAILED", log);
            // The defaults that were found stay written.
            Assert.Contains(Array + "MID: NO_DEFAULT_ARRAY\" = 1,2,3", saved);
            Assert.Contains(Array + "MID: SWEPT_AMPL_05\" = " + Repeat("5000", 13), saved);
        }

        [Fact]
        public void AnHbdBelow5UnitGetsEveryOverrideLineOnPath2Too()
        {
            // Later bench lines win, so this run sees HBD hwid 4 instead of 5, ELEC_ATTEN_VALS set
            // and ELEC_ATTEN_LOOKUP empty.
            BenchRun run = BenchRun.Start(BenchRun.ExampleBenchWith("DIAG:HWID? \"HBD\" = 4",
                Array + "HBD: ELEC_ATTEN_VALS\" = 0,10000,20000", Array + "HBD: ELEC_ATTEN_LOOKUP\" = "), null,
                "--save", "saved.txt", "perform 1 100");
            string saved = run.Log("saved.txt");

            // With hwid below 5, each override line is also written on path 2, so each _2 array
            // equals its counterpart.
            Assert.Contains(Array + "HBD: MECH_ATTEN_OVERRIDE\" = 10,20", saved);
            Assert.Contains(Array + "HBD: ELEC_ATTEN_OVERRIDE\" = 5,15", saved);
            Assert.Contains(Array + "HBD: MECH_ATTEN_2_OVERRIDE\" = 10,20", saved);
            Assert.Contains(Array + "HBD: ELEC_ATTEN_2_OVERRIDE\" = 5,15", saved);
        }

        [Fact]
        public void AMalformedLineFailsTheOperationWithItsLineNumber()
        {
            // One HW_MODE array fewer than the band file's hwc columns: its first data line (10) does not parse.
            string bench = string.Join("\n", BenchRun.ExampleBench().Split('\n').Where(line => !line.Contains("FREQ_BAND_TO_HW_MODE_1")));
            BenchRun run = BenchRun.Start(bench, null, "--save", "saved.txt", "setflag LogVerbosity Normal", "perform 1 100");
            string log = run.Log("LogCal0100.txt");

            Assert.Contains("CloseRecord 100 status=0", run.FirmwareOutput);
            Assert.Contains("Problem reading aCalculatedFreqBandDef cal array file line number 10.", log);
            Assert.Contains("Cal/Test Status:    FAILED", log);
        }

        [Fact]
        public void AnotherModelLocksTheFrequencyBandArrays()
        {
            // Later bench lines win, so the *IDN? answer now names N5182B instead of the example's
            // N5193A.
            BenchRun run = BenchRun.Start(BenchRun.ExampleBenchWith("*IDN? = Keysight Technologies,N5182B,MY00000001,B.01.00"), null,
                "--save", "saved.txt", "setflag LogVerbosity Normal", "perform 1 100");
            string saved = run.Log("saved.txt"), log = run.Log("LogCal0100.txt");

            Assert.Contains("CloseRecord 100 status=1", run.FirmwareOutput);
            Assert.Contains("MID: FREQ_BAND_LOW is locked", log);
            // The saved file may end lines with CRLF, so it is normalized first; the locked array
            // must then be empty, with nothing between the equals sign and the newline.
            Assert.Contains(Array + "MID: FREQ_BAND_LOW\" = \n", saved.Replace("\r\n", "\n"));
            // The swept-path arrays are still written while the band arrays stay locked.
            Assert.Contains(Array + "MID: SWEPT_PATH_INDICES\" = 0,4,4,9", saved);
        }
    }
}
