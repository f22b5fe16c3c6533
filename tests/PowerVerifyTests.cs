/*
 * Runs User Power Verify (801/802) and Power Sensor Calibration (805/806) on bench files with
 * overrides. The checks cover sweep order, per-point progress, out-of-spec and low-power dialogs
 * with scripted answers, channel B rules for the sensor model, and the final status and record.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Issue 5: User Power Verify A/B (801/802) and Power Sensor Calibration A/B (805/806).</summary>
    public class PowerVerifyTests
    {
        /// <summary>
        /// This prefix is enough to find the connection-instructions dialog, which comes before any
        /// measurement.
        /// </summary>
        const string Connect = "ShowDialog \"   Connection Instructions:";

        [Fact]
        public void Cal805Passes_806OnChannelTheFlagPicksFailsWhenItsCalFails()
        {
            // A CAL2:AUTO? answer of 1 leaves 805 passing but fails 806 once "LF Channel" selects
            // B.
            BenchRun run = BenchRun.Start(BenchRun.ExampleBenchWith("[LF] CAL2:AUTO? = 1"), null,
                "perform 1 805", "setflag \"LF Channel\" B", "perform 1 806");

            BenchRun.AssertInOrder(run.FirmwareOutput, "ReportStatus 1", "CloseRecord 805 status=1", "ReportStatus 0", "CloseRecord 806 status=0");
        }

        [Fact]
        public void Verify801_Sweeps50MHzToMaxIn200MHzStepsAtBothLevels_ProgressPerPoint_Passes()
        {
            BenchRun run = BenchRun.Start(null, null, "setflag LogVerbosity Normal", "perform 1 801");
            string log = run.Log("LogCal0801.txt");

            // FREQ? MAX 6000: 50 .. 5850 MHz, 30 points at +10 dBm then at 0 dBm.
            Assert.Equal(60, Regex.Matches(log, "^Freq_MHz: ", RegexOptions.Multiline).Count);
            BenchRun.AssertInOrder(log, "Freq_MHz: 50 ", "Set Power: 10 ", "Freq_MHz: 5850 ", "Freq_MHz: 50 ", "Set Power: 0 ", "Freq_MHz: 5850 ",
                "Cal/Test Status:    PASSED");
            // There are 60 points, and progress is k * 100 / 60 in integer division for k = 0..60.
            // For example, k = 1 gives 1, k = 59 gives 98 and k = 60 gives 100.
            Assert.Equal(Enumerable.Range(0, 61).Select(k => k * 100 / 60),
                Regex.Matches(run.FirmwareOutput, @"SetPercentComplete (\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)));
            BenchRun.AssertInOrder(run.FirmwareOutput, "SetPercentComplete 100", "ReportStatus 1", "CloseRecord 801 status=1");
        }

        [Fact]
        public void OutOfSpecPoint_FailLineReportAndDialog_Answer1GoesOnToFailed_Answer2AbortsAtNextPoint()
        {
            // The response is held at 0 on either side of 1050 MHz so that only that point reads
            // 1.5 dB low.
            string bench = BenchRun.ExampleBenchWith("RESP? 1049 = 0", "RESP? 1050 = -1.5", "RESP? 1051 = 0");
            // The set power is 10 dBm and the measured power is 8.5 dBm, so the 1.5 dB error
            // exceeds the ±1 dB limit.
            string fail = "Power out of spec-> Freq_MHz: 1050    Set Power: 10    MeasPower: 8.5    error(dB): 1.5  Limit: +-1 FAIL";

            // With no scripted answers the run goes on after each fail dialog. It fails 1050 MHz
            // at both levels, still reaches 1250 MHz and ends with status 0.
            BenchRun goOn = BenchRun.Start(bench, null, "setflag LogVerbosity Normal", "perform 1 801");
            string log = goOn.Log("LogCal0801.txt");
            BenchRun.AssertInOrder(goOn.FirmwareOutput, "ShowDialog \"" + fail + "\"", "ErrorReport 'Err_Cal_Power_Verify_Failure', '" + fail + "'",
                "ShowDialog \"Power out of spec-> Freq_MHz: 1050    Set Power: 0 ", "ReportStatus 0", "CloseRecord 801 status=0");
            Assert.Equal(2, Regex.Matches(log, @"\+-1 FAIL").Count);
            BenchRun.AssertInOrder(log, fail, "Freq_MHz: 1050 ", "Freq_MHz: 1250 ", "Cal/Test Status:    FAILED");

            // Answer 1 is taken at the connection dialog and answer 2 at the first fail dialog.
            // The run then aborts before measuring 1250 MHz.
            BenchRun stop = BenchRun.Start(bench, null, "--answer", "1", "--answer", "2", "setflag LogVerbosity Normal", "perform 1 801");
            log = stop.Log("LogCal0801.txt");
            BenchRun.AssertInOrder(stop.FirmwareOutput, "-> choice=2", "ErrorReport 'Err_Cal_Power_Verify_Failure'",
                "ErrorReport 'Err_Cal_Power_Verify_Aborted'", "ReportStatus 2");
            BenchRun.AssertInOrder(log, fail, "Freq_MHz: 1050 ", "Power Verify Aborted by user", "Cal/Test Status:    ABORTED");
            Assert.DoesNotContain("Freq_MHz: 1250 ", log);
        }

        [Fact]
        public void HookupBelowMinus30_InsufficientPowerAborts_DualRangeAcceptsIt_ConnectionAnswer2AbortsBeforeSweep()
        {
            // -45 dB at 50 MHz: the +10 dBm hookup check reads -35 dBm.
            string bench = BenchRun.ExampleBenchWith("RESP? 50 = -45");
            // The -35 dBm reading is below the -30 dBm threshold, so the run aborts after the
            // connection dialog and before any sweep point.
            string low = "Insufficient power (-35 dBm) for the sensor to make an accurate measurement Test will abort";

            BenchRun run = BenchRun.Start(bench, null, "setflag LogVerbosity Normal", "perform 1 801");
            BenchRun.AssertInOrder(run.FirmwareOutput, Connect, "ShowDialog \"" + low + "\"", "ErrorReport 'Err_Cal_Power_Verify_Aborted', '" + low + "'",
                "ReportStatus 2");
            BenchRun.AssertInOrder(run.Log("LogCal0801.txt"), low, "Cal/Test Status:    ABORTED");
            Assert.DoesNotContain("Freq_MHz:", run.Log("LogCal0801.txt"));

            // A dual-range sensor accepts -35 dBm without complaint. The scripted 2 at the
            // connection dialog then aborts the run before the sweep.
            BenchRun dual = BenchRun.Start(bench + "[LF] SENS1:DUAL? = 1\n", null, "--answer", "2", "setflag LogVerbosity Normal", "perform 1 801");
            string log = dual.Log("LogCal0801.txt");
            BenchRun.AssertInOrder(dual.FirmwareOutput, Connect, "-> choice=2", "ErrorReport 'Err_Cal_Power_Verify_Aborted'", "ReportStatus 2");
            Assert.DoesNotContain("Insufficient", dual.FirmwareOutput);
            BenchRun.AssertInOrder(log, "Power Verify Aborted by user", "Cal/Test Status:    ABORTED");
            Assert.DoesNotContain("Freq_MHz:", log);
        }

        [Fact]
        public void SensorModelStartingWithU_802AbortsWithNoChannelB_801StillRuns()
        {
            // The sensor model U2002A starts with U, so 802 aborts without showing the connection
            // dialog, while 801 on channel A still passes.
            BenchRun run = BenchRun.Start(BenchRun.ExampleBenchWith("[LF] *IDN? = Keysight Technologies,U2002A,SN4,A1.00"), null,
                "setflag LogVerbosity Normal", "perform 1 802", "perform 1 801");
            // perform802 holds the firmware output up to the line that reports 802's result.
            string fw = run.FirmwareOutput, perform802 = fw.Substring(0, fw.IndexOf("Perform 1 802", StringComparison.Ordinal));

            BenchRun.AssertInOrder(perform802, "ShowDialog \"This sensor does not have a channel B, please try again with channel set to A.    This test will abort\"",
                "ReportStatus 2", "CloseRecord 802 status=2");
            Assert.DoesNotContain(Connect, perform802);
            BenchRun.AssertInOrder(fw, "Perform 1 802", Connect, "ReportStatus 1", "CloseRecord 801 status=1");
        }
    }
}
