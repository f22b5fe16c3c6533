// Stand-in (a device: plain stand-in). The bench the firmware stand-in talks to: the DUT, the spectrum
// analyzer ("SA") and the power meter ("LF") as tables of stored SCPI answers, loaded from a text file and
// saved back in the same format. Nothing here is the real instrument firmware.
//
// File format: one `QUERY = ANSWER` a line, `#` starts a comment (outside quotes), a line for the analyzer
// starts `[SA] `, for the power meter `[LF] `; every other line is the DUT's.
//
// Names are normalised the same way in the file and in commands: a leading ':' is dropped, the header (the
// text up to the first blank) is upper-cased, and the argument after it is trimmed and joined to the header
// by one space; the argument itself (quotes, case, inner blanks) is kept as written. Long forms are not
// folded: "SYSTem:ERRor?" becomes "SYSTEM:ERROR?", not "SYST:ERR?".
//
// A command `HEADER ARG,REST` stores `HEADER? ARG = REST`, a command `HEADER VALUE` stores
// `HEADER? = VALUE`; a command without a value does nothing (except SYST:PRES). A query answers its
// stored value, or puts -113,"Undefined header" in that instrument's error queue and answers nothing.
// Worked out rather than stored: *OPC?, SYST:ERR?, SYST:ERR:COUN?, DIAG:CAL:ARR:CAT?, DIAG:CAL:ARR:SIZE?,
// DIAG:CAL:ARR:SIZE, DIAG:ABUS?, the readings FETC1?/FETC2? and CALC:MARK1:Y? (output power, dBm) and the
// latch DAC: V604_ALC_DEBUG_VDET_SQ_AVG. Numbers worked out here are written with the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Firmware
{
    public enum Inst { Dut, Analyzer, Source }

    public class Bench
    {
        // Answered by SYST:ERR? when the queue is empty. The module's error check (TBirdCalUtils) stops on
        // exactly "+0,No error", so the answer has no quotes around the message.
        public const string NoError = "+0,No error";
        public const string UndefinedHeader = "-113,\"Undefined header\"";

        const string CalArray = "DIAG:CAL:ARR? ";
        const string Latch = "DIAG:LATC? ";
        const string ModLevel = "DIAG:LATC? \"DAC: V6_FW_MOD_LEVEL\"";
        const string PathAtten = "DIAG:LATC? \"DAC: V6_FW_PATH_ATTEN\"";
        const string VdetLatch = "DIAG:LATC? \"DAC: V604_ALC_DEBUG_VDET_SQ_AVG\"";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] Prefixes = { "", "[SA] ", "[LF] " };

        // One instrument: its stored answers (in the order they were first stored), its error queue and
        // the answers waiting for the next Read.
        class Unit
        {
            public readonly List<string> Order = new List<string>();
            public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
            public readonly Queue<string> Errors = new Queue<string>();
            public readonly List<string> Pending = new List<string>();

            public void Set(string key, string value)
            {
                if (!Answers.ContainsKey(key)) Order.Add(key);
                Answers[key] = value;
            }

            public void Remove(string key)
            {
                if (Answers.Remove(key)) Order.Remove(key);
            }
        }

        readonly Unit[] mUnits = { new Unit(), new Unit(), new Unit() };
        readonly object mLock = new object();

        public Bench(string path)
        {
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                int hash = IndexOutsideQuotes(line, '#');
                if (hash >= 0) line = line.Substring(0, hash);
                line = line.Trim();
                if (line.Length == 0) continue;

                Unit unit = mUnits[(int)Inst.Dut];
                if (line.StartsWith("[SA]")) { unit = mUnits[(int)Inst.Analyzer]; line = line.Substring(4); }
                else if (line.StartsWith("[LF]")) { unit = mUnits[(int)Inst.Source]; line = line.Substring(4); }

                int eq = IndexOutsideQuotes(line, '=');
                if (eq < 0)
                    throw new FormatException(string.Format("{0}({1}): expected QUERY = ANSWER", path, i + 1));
                string header, arg;
                Split(line.Substring(0, eq), out header, out arg);
                unit.Set(Key(header, arg), line.Substring(eq + 1).Trim());
            }
        }

        // One SCPI message: commands separated by ';', perhaps ending with a newline.
        public void Write(Inst inst, string command)
        {
            lock (mLock)
            {
                Unit unit = mUnits[(int)inst];
                foreach (string part in SplitOutsideQuotes(command, ';'))
                {
                    string header, arg;
                    Split(part, out header, out arg);
                    if (header.Length == 0) continue;
                    if (header.EndsWith("?")) Query(unit, header, arg);
                    else Command(unit, header, arg);
                }
            }
        }

        // The answers to the queries since the last Read, joined by ';'; "" when none.
        public string Read(Inst inst)
        {
            lock (mLock)
            {
                Unit unit = mUnits[(int)inst];
                string answer = string.Join(";", unit.Pending.ToArray());
                unit.Pending.Clear();
                return answer;
            }
        }

        public void Save(string path)
        {
            lock (mLock)
            {
                var text = new StringBuilder();
                text.AppendLine("# Bench saved by the firmware stand-in. Lines: QUERY = ANSWER; [SA] analyzer, [LF] power meter.");
                for (int i = 0; i < mUnits.Length; i++)
                {
                    foreach (string key in mUnits[i].Order)
                        text.Append(Prefixes[i]).Append(key).Append(" = ").Append(mUnits[i].Answers[key]).AppendLine();
                }
                File.WriteAllText(path, text.ToString());
            }
        }

        void Command(Unit unit, string header, string arg)
        {
            if (header == "SYST:PRES")
            {
                foreach (string key in unit.Order.ToArray())
                    if (key.StartsWith(Latch)) unit.Remove(key);
                return;
            }
            if (arg.Length == 0) return;

            int comma = IndexOutsideQuotes(arg, ',');
            string name = comma < 0 ? "" : arg.Substring(0, comma).Trim();
            string rest = comma < 0 ? arg : arg.Substring(comma + 1).Trim();

            if (header == "DIAG:CAL:ARR:SIZE" && comma >= 0)
            {
                // Resize: pad with 0 or cut. An array not stored yet is made.
                string key = CalArray + name;
                string stored;
                var values = new List<string>();
                if (unit.Answers.TryGetValue(key, out stored) && stored.Length > 0) values.AddRange(stored.Split(','));
                int size = (int)Number(rest, 0);
                while (values.Count < size) values.Add("0");
                if (values.Count > size) values.RemoveRange(size, values.Count - size);
                unit.Set(key, string.Join(",", values.ToArray()));
                return;
            }
            unit.Set(Key(header + "?", name), rest);
        }

        void Query(Unit unit, string header, string arg)
        {
            string key = Key(header, arg);
            string answer;
            switch (header)
            {
                case "*OPC?":
                    answer = "1";
                    break;
                case "SYST:ERR?":
                    answer = unit.Errors.Count > 0 ? unit.Errors.Dequeue() : NoError;
                    break;
                case "SYST:ERR:COUN?":
                    answer = unit.Errors.Count.ToString(Inv);
                    break;
                case "FETC1?":
                case "FETC2?":
                case "CALC:MARK1:Y?":
                    answer = Format(OutputPower());
                    break;
                case "DIAG:CAL:ARR:CAT?":
                    var names = new List<string>();
                    foreach (string k in unit.Order)
                    {
                        if (!k.StartsWith(CalArray)) continue;
                        string n = k.Substring(CalArray.Length);
                        names.Add(n.StartsWith("\"") ? n : "\"" + n + "\"");
                    }
                    answer = string.Join(",", names.ToArray());
                    break;
                case "DIAG:CAL:ARR:SIZE?":
                    string values;
                    answer = unit.Answers.TryGetValue(CalArray + arg, out values)
                        ? (values.Length == 0 ? 0 : values.Split(',').Length).ToString(Inv) : null;
                    break;
                case "DIAG:ABUS?":
                    answer = Abus(unit, key);
                    break;
                case "DIAG:LATC?":
                    if (key == VdetLatch)
                        answer = Format(Math.Pow(2, 21) / 20 * Math.Pow(10, OutputPower() / 10));
                    else if (!unit.Answers.TryGetValue(key, out answer))
                        answer = key == ModLevel ? "65535" : "0";  // an unset latch reads its preset value
                    break;
                default:
                    unit.Answers.TryGetValue(key, out answer);
                    break;
            }
            if (answer == null) unit.Errors.Enqueue(UndefinedHeader);
            else unit.Pending.Add(answer);
        }

        // DIAG:ABUS? "B: X" = raw(X) * gain + offset; gain and offset are element 0 of the cal arrays
        // "B: ADC_GAIN" and "B: ADC_OFFSET" (1 and 0 when absent). null when the bench has no raw reading.
        string Abus(Unit unit, string key)
        {
            string raw;
            if (!unit.Answers.TryGetValue(key, out raw)) return null;
            string name = key.Substring("DIAG:ABUS? ".Length).Trim('"');
            int colon = name.IndexOf(':');
            string board = colon < 0 ? name : name.Substring(0, colon);
            double gain = Element0(unit, CalArray + "\"" + board + ": ADC_GAIN\"", 1);
            double offset = Element0(unit, CalArray + "\"" + board + ": ADC_OFFSET\"", 0);
            return Format(Number(raw, 0) * gain + offset);
        }

        static double Element0(Unit unit, string key, double absent)
        {
            string values;
            if (!unit.Answers.TryGetValue(key, out values)) return absent;
            return Number(values.Split(',')[0], absent);
        }

        // P (dBm) = POW? + RESP(f) + 20 log10(L / 65535) - A with the output on, else -150, from the DUT.
        double OutputPower()
        {
            Unit dut = mUnits[(int)Inst.Dut];
            string outp;
            dut.Answers.TryGetValue("OUTP?", out outp);
            outp = (outp ?? "").Trim().ToUpperInvariant();
            double level = Stored(dut, ModLevel, 65535);
            if ((outp != "1" && outp != "ON") || level <= 0) return -150;
            double f = Stored(dut, "FREQ?", 0);
            return Stored(dut, "POW?", 0) + Response(dut, f) + 20 * Math.Log10(level / 65535) - Stored(dut, PathAtten, 0);
        }

        // The bench's `RESP? f = dB` lines, linear in f, clamped at the ends; 0 when there are none.
        static double Response(Unit dut, double f)
        {
            var points = new SortedDictionary<double, double>();
            foreach (string key in dut.Order)
            {
                if (!key.StartsWith("RESP? ")) continue;
                points[Number(key.Substring(6), 0)] = Number(dut.Answers[key], 0);
            }
            if (points.Count == 0) return 0;
            var fs = new List<double>(points.Keys);
            var dbs = new List<double>(points.Values);
            if (f <= fs[0]) return dbs[0];
            for (int i = 1; i < fs.Count; i++)
            {
                if (f <= fs[i]) return dbs[i - 1] + (dbs[i] - dbs[i - 1]) * (f - fs[i - 1]) / (fs[i] - fs[i - 1]);
            }
            return dbs[dbs.Count - 1];
        }

        static double Stored(Unit unit, string key, double absent)
        {
            string value;
            return unit.Answers.TryGetValue(key, out value) ? Number(value, absent) : absent;
        }

        // The first word of the text as a number ("1000 MHz" reads 1000), or `absent` when it is none.
        static double Number(string text, double absent)
        {
            string word = text.Trim().Split(' ', ',')[0];
            double value;
            return double.TryParse(word, NumberStyles.Float, Inv, out value) ? value : absent;
        }

        internal static string Format(double value)
        {
            return value.ToString("R", Inv);
        }

        static string Key(string header, string arg)
        {
            return arg.Length == 0 ? header : header + " " + arg;
        }

        // "  :freq? max " -> header "FREQ?", argument "max".
        static void Split(string text, out string header, out string arg)
        {
            text = text.Trim();
            if (text.StartsWith(":")) text = text.Substring(1);
            int blank = 0;
            while (blank < text.Length && !char.IsWhiteSpace(text[blank])) blank++;
            header = text.Substring(0, blank).ToUpperInvariant();
            arg = text.Substring(blank).Trim();
        }

        // The first `c` not inside "..." or '...', or -1.
        static int IndexOutsideQuotes(string text, char c)
        {
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                if (quote != '\0') { if (text[i] == quote) quote = '\0'; }
                else if (text[i] == '"' || text[i] == '\'') quote = text[i];
                else if (text[i] == c) return i;
            }
            return -1;
        }

        static List<string> SplitOutsideQuotes(string text, char c)
        {
            var parts = new List<string>();
            int at;
            while ((at = IndexOutsideQuotes(text, c)) >= 0)
            {
                parts.Add(text.Substring(0, at));
                text = text.Substring(at + 1);
            }
            parts.Add(text);
            return parts;
        }
    }
}
