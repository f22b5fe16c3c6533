using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Issue 9: open loop amplitude, relative with the analyzer (401), absolute with the power sensor (403) and with
    /// the internal detector (404), on the example bench after Cal Array Default (100) has written the frequency plan:
    /// hwcs 0, 2, 3 at 250..1000, 1000..3000, 3000..6000 MHz, path attens 7..0 with SWEPT_AMPL_nn = 10000 - 1000 nn.
    /// With RF at 5 dBm a point reads 5 dB + RESP(f) - atten, i.e. 5000 - 1000 atten mdB on a flat response.
    /// </summary>
    public class OpenLoopTests
    {
        const string Array = "DIAG:CAL:ARR? \"";
        static string sPlanBench;

        /// <summary>The bench saved after operation 100 (made once), with the lines after it.</summary>
        static string PlanBenchWith(params string[] lines)
        {
            if (sPlanBench == null)
                sPlanBench = BenchRun.Start(BenchRun.ExampleBench(), null, "--save", "saved.txt", "perform 1 100").Log("saved.txt");
            return sPlanBench + "\n" + string.Join("\n", lines) + "\n";
        }

        /// <summary>A saved cal array, each value rounded to whole mdB.</summary>
        static double[] Values(BenchRun run, string name)
        {
            string start = Array + name + "\" = ";
            string line = run.Log("saved.txt").Split('\n').First(l => l.StartsWith(start));
            return line.Substring(start.Length).Trim().Split(',').Select(v => Math.Round(double.Parse(v, CultureInfo.InvariantCulture))).ToArray();
        }

        static double[] Repeat(double first, double rest, int count)
        {
            return new[] { first }.Concat(Enumerable.Repeat(rest, count - 1)).ToArray();
        }

        [Fact]
        public void Perform401_StoresTheAnalyzerDeltas_LimitsABandEdge_DisconnectsSA()
        {
            // +4 dB at 250 MHz, hwc 0's lower edge: 4000 mdB above its neighbour, limited to 2000 above it.
            BenchRun run = BenchRun.Start(PlanBenchWith("RESP? 250 = 4", "RESP? 500 = 0"), null,
                "--save", "saved.txt", "setflag LogVerbosity Normal", "perform 1 401");

            BenchRun.AssertInOrder(run.FirmwareOutput, "SetPercentComplete 100", "CloseRecord 401 status=1",
                "DisconnectInstrument SA -> success=True", "Perform 1 401 -> True");
            Assert.Contains("Limiting Result at lower band edge of HWC 0", run.Log("LogCal0401.txt"));
            Assert.Equal(Repeat(7000, 5000, 13), Values(run, "MID: SWEPT_AMPL_00"));
            Assert.Equal(Repeat(0, -2000, 13), Values(run, "MID: SWEPT_AMPL_07"));
            // Lookup slot 4 x atten + hwc: the raw minimum of each atten; hwc 1 (unused) keeps its default.
            Assert.Equal(new double[] { -2000, 3000, -2000, -2000 }, Values(run, "MID: PATH_ATTEN_LOOKUP").Skip(28));
        }

        [Fact]
        public void Perform401_APointBeyondTheAmpiLimitsFails_StopsAfterThatAtten_WritesNothingBack()
        {
            // 2000 MHz (inside hwc 2) at +50 dB: 48000 mdB at atten 7, beyond the upper limit 43000.
            BenchRun run = BenchRun.Start(PlanBenchWith("RESP? 1500 = 0", "RESP? 2000 = 50", "RESP? 2500 = 0"), null,
                "--save", "saved.txt", "setflag LogVerbosity Normal", "perform 1 401");
            string log = run.Log("LogCal0401.txt");

            // hwc 0's 8 attens and hwc 2's first: 9 of 24 steps, then the run stops.
            BenchRun.AssertInOrder(run.FirmwareOutput, "SetPercentComplete 37", "CloseRecord 401 status=0", "DisconnectInstrument SA");
            Assert.DoesNotContain("SetPercentComplete 41", run.FirmwareOutput);
            Assert.Contains("Result at 2000000000 Hz is fails limit of -53000<47999.9", log);
            Assert.Contains("Cal/Test Status:    FAILED", log);
            // The arrays of a failed run (hwc 0's stored points and the clamped one) are not written to the DUT.
            Assert.Equal(Repeat(3000, 3000, 13), Values(run, "MID: SWEPT_AMPL_07"));
        }

        [Fact]
        public void Perform404_RaisesTheModLevelToConverge_StoresDeltasTemperaturesAndZeroesDeltaFromNominal()
        {
            // -4 dB everywhere: at -3 dBFS and atten 0 the detector reads -2 dBm, outside 1.5 +/- 2; -1 dBFS reaches 0 dBm.
            // AT2 (EAT hwid 3, MID hwid 4) adds the EAT circuit sensor.
            BenchRun run = BenchRun.Start(PlanBenchWith("RESP? 10 = -4", "RESP? 1000 = -4", "RESP? 6000 = -4",
                "*OPT? = 1EA,540,CC3,UNT,AT2", Array + "MID: DELTA_FROM_NOMINAL\" = 1,2,3,4,5,6,7,8,9,10,11,12"), null,
                "--save", "saved.txt", "setflag LogVerbosity Normal", "perform 1 404");
            string saved = run.Log("saved.txt");

            Assert.Contains("CloseRecord 404 status=1", run.FirmwareOutput);
            BenchRun.AssertInOrder(run.Log("LogCal0404.txt"), "Setting Mod Scale to: 0.7079", "Setting Mod Scale to: 0.7943",
                "Setting Mod Scale to: 0.8912", "Setting Mod Scale to: 0.7079", "Cal/Test Status:    PASSED");
            // Swept at -3 dBFS: 1000 mdB, less atten 0's correction (10000), plus each atten's own.
            Assert.Equal(Repeat(1000, 1000, 13), Values(run, "MID: SWEPT_AMPL_00"));
            Assert.Equal(Repeat(-6000, -6000, 13), Values(run, "MID: SWEPT_AMPL_07"));
            // DAC, LBM, AMF and EAT sensors, raw x gain + offset, in slots 0, 3, 6, 9.
            Assert.Matches(Regex.Escape(Array) + @"MID: CAL_QUIESCENT_TEMP"" = 45,0,0,41\.17\d*,0,0,45\.55\d*,0,0,49\.92\d*,0,0\r?\n", saved);
            Assert.Equal(Enumerable.Repeat(0.0, 12), Values(run, "MID: DELTA_FROM_NOMINAL"));
        }

        [Fact]
        public void Perform403_ReachesThePowerSensor_Passes()
        {
            BenchRun run = BenchRun.Start(PlanBenchWith(), null, "--save", "saved.txt", "setflag LogVerbosity Normal", "perform 1 403");

            Assert.Contains("CloseRecord 403 status=1", run.FirmwareOutput);
            Assert.Contains("Cal/Test Status:    PASSED", run.Log("LogCal0403.txt"));
            // The sensor's frequency follows the sweep: the last point is 6000 MHz.
            Assert.Contains("[LF] SENS1:FREQ? = 6000000000", run.Log("saved.txt"));
        }
    }
}
