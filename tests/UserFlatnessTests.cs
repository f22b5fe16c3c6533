/*
 * Runs User Flatness on channels A (807) and B (808) and reads the saved bench through Saved. The
 * checks cover the stored correction at each frequency, the final source power and the RF output
 * state. They also cover aborts from the connection answer and from low hookup power.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Issue 6: User Flatness A/B (807/808).</summary>
    public class UserFlatnessTests
    {
        [Fact]
        public void Flatness807_StoresSetMinusMeasuredAtEachPoint_FromAtLeastMinus20dBm_RFBackOff_Passes()
        {
            // The source starts at -30 dBm, and the response is 0.7 dB high only at 3000 MHz. The
            // stored pair there should therefore be set minus measured, -0.7.
            BenchRun run = BenchRun.Start(BenchRun.ExampleBenchWith("POW? = -30", "RESP? 2999 = 0", "RESP? 3000 = 0.7", "RESP? 3001 = 0"), null,
                "--save", "saved.txt", "perform 1 807");
            string saved = run.Log("saved.txt");

            // The three bench frequencies 1000, 3000 and 6000 MHz give progress 0, 33, 66, then
            // 100.
            BenchRun.AssertInOrder(run.FirmwareOutput, "ShowDialog \"   Connection Instructions:", "SetPercentComplete 0",
                "SetPercentComplete 33", "SetPercentComplete 66", "SetPercentComplete 100", "ReportStatus 1", "CloseRecord 807 status=1");
            Assert.Equal(0, Saved(saved, "CORR:FLAT:PAIR? 1000000000"), 9);
            Assert.Equal(-0.7, Saved(saved, "CORR:FLAT:PAIR? 3000000000"), 9);
            Assert.Equal(0, Saved(saved, "CORR:FLAT:PAIR? 6000000000"), 9);
            // The source ends at -20 dBm even though it started lower at -30 dBm.
            Assert.Equal(-20, Saved(saved, "POW?"));
            // After the run, RF output is off.
            Assert.Equal(0, Saved(saved, "OUTP?"));
        }

        [Fact]
        public void Flatness808_ConnectionAnswer2_AbortsWithNothingMeasured()
        {
            // Answer 2 at the connection dialog aborts before any point. Progress, flatness pairs
            // and the sensor frequency are never touched, and RF output is still off.
            BenchRun run = BenchRun.Start(null, null, "--answer", "2", "--save", "saved.txt", "setflag LogVerbosity Normal", "perform 1 808");
            string saved = run.Log("saved.txt");

            BenchRun.AssertInOrder(run.FirmwareOutput, "-> choice=2", "ReportStatus 2", "CloseRecord 808 status=2");
            BenchRun.AssertInOrder(run.Log("LogCal0808.txt"), "Test Name:          User Flatness Channel B cal", "Cal/Test Status:    ABORTED");
            Assert.DoesNotContain("SetPercentComplete", run.FirmwareOutput);
            Assert.DoesNotContain("CORR:FLAT:PAIR", saved);
            Assert.DoesNotContain("SENS1:FREQ", saved);
            Assert.Equal(0, Saved(saved, "OUTP?"));
        }

        [Fact]
        public void HookupBelowMinus30_InsufficientPowerAborts_DualRangeSensorGoesOnDownToMinus50()
        {
            // -30 dB at the bench's 1000 MHz: the hookup check reads -40 dBm.
            string bench = BenchRun.ExampleBenchWith("RESP? 1000 = -30");
            string low = "Insufficient power (-40 dBm) for the sensor to make an accurate measurement Test will abort";

            BenchRun run = BenchRun.Start(bench, null, "--save", "saved.txt", "perform 1 807");
            BenchRun.AssertInOrder(run.FirmwareOutput, "ShowDialog \"" + low + "\"",
                "ErrorReport 'Err_Cal_Power_Verify_Aborted', '" + low + "'", "ReportStatus 2");
            Assert.DoesNotContain("CORR:FLAT:PAIR", run.Log("saved.txt"));

            // A dual-range sensor goes on past -40 dBm. With a 30 dB loss at 1000 MHz, set minus
            // measured stores +30.
            BenchRun dual = BenchRun.Start(bench + "[LF] SENS1:DUAL? = 1\n", null, "--save", "saved.txt", "perform 1 807");
            Assert.Contains("ReportStatus 1", dual.FirmwareOutput);
            Assert.Equal(30, Saved(dual.Log("saved.txt"), "CORR:FLAT:PAIR? 1000000000"), 9);
        }

        /// <summary>The value of a line `KEY = VALUE` of a saved bench.</summary>
        static double Saved(string bench, string key)
        {
            // The Multiline option anchors the match to a single saved line, and the key is
            // escaped so that '?' and ':' match literally. Trim removes any trailing '\r' that '$'
            // leaves in the capture.
            Match line = Regex.Match(bench, "^" + Regex.Escape(key) + " = (.*)$", RegexOptions.Multiline);
            // A missing key fails with its own name rather than with a parse error.
            Assert.True(line.Success, key + " not in the saved bench");
            return double.Parse(line.Groups[1].Value.Trim(), CultureInfo.InvariantCulture);
        }
    }
}
