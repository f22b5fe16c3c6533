namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using Agilent.CalTest.Common;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.Drivers.SMC;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.Etms.MeasurementDrivers.Standalone;
    using Agilent.Apa;
    using Agilent.TMDeveloper.ComponentModel;
    using Agilent.TMFramework.ComponentModel;
    using PowerMeterLib;
    using System.IO;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using Agilent.Apa.MfgTools.MfgUtils;

    [DesignerCategory("Code"), CalTestAlgorithm(100, "Cal Array Default", OperationTypeEnum.Adjustment)]
    public class CalArrayDefault : CalArrayDefaultBase
    {
        [Resource(ResourceKind.SCPI, "DUT")]
        protected ITBirdAdjustment mDut;

        private List<string> mLockedArrays;

        [Flags]
        public enum TBirdCalArrayGroup : ulong
        {
            Debug = 1 << 0,
            AgileModFilter = 1 << 1,
            Dac = 1 << 2,
            HighbandDetector = 1 << 3,
            LowbandModule = 1 << 4,
            MicroDeck = 1 << 5,
            Multiplier = 1 << 6,
            RefMain = 1 << 7,
            RefMezz = 1 << 8,
            AgileCleanup =
            1 << 9,
            RearPanel = 1 << 10,
            Control = 1 << 11,
            Hwc = 1 << 12,
            Atten = 1 << 13,
            Inf = 1 << 14,
            Psi = 1 << 15,
            Abus = 1 << 16,
            /// <summary>
            /// All sets every bit, including bits that no named group uses, so IsGroupToDefault
            /// matches every group when All is chosen.
            /// </summary>
            All = UInt64.MaxValue,
        }

        public override List<string> LockedArrays
        {
            get
            {
                // This list is rebuilt on every get, so callers always receive a fresh list,
                // chosen by the model number.
                if (Dut.ModelNumber == "N5193A")
                {
                    // For N5193A, N3 arrays are not available
                    mLockedArrays = new List<string>(new string[] {
                        "DAC: PHASE_NOISE"
                    });
                }
                else
                {
                    mLockedArrays = new List<string>(new string[] {
                        "MID: FREQ_BAND_CW_SWITCH",
                        "MID: FREQ_BAND_LOW",
                        "MID: FREQ_BAND_HIGH",
                        "MID: HW_CONFIG_MULT",
                        "MID: HW_CONFIG_MULT",
                        "MID: HW_CONFIG_MOD_BAND",
                        "MID: HW_CONFIG_AMF_FILTER_CONTROL",
                        "MID: HW_CONFIG_X20_BPF_CONTROL",
                        "MID: HW_CONFIG_DBL40_CONTROL",
                        "MID: FREQ_BAND_TO_HW_MODE_0",
                        "MID: FREQ_BAND_TO_HW_MODE_1",
                        "MID: FREQ_BAND_TO_HW_MODE_2",
                        "MID: FREQ_BAND_TO_HW_MODE_3",
                        "MID: FREQ_BAND_TO_HW_MODE_4",
                        "MID: FREQ_BAND_TO_HW_MODE_5",
                        "MID: FREQ_BAND_TO_HW_MODE_6",
                        "MID: FREQ_BAND_TO_HW_MODE_7",
                        "DAC: PHASE_NOISE"
                    });
                }
                return mLockedArrays;
            }
        }

        public TBirdCalArrayGroup GroupToDefault { get; set; }

        /// <summary>
        /// Initializes a new instance of the CalArrayDefault class.
        /// </summary>
        /// <param name="container"></param>
        public CalArrayDefault(System.ComponentModel.IContainer container)
            : base(container)
        {
            Initialize();
        }

        /// <summary>
        /// Initializes a new instance of the CalArrayDefault class.
        /// </summary>
        public CalArrayDefault() : base()
        {
            Initialize();
        }

        protected void Initialize()
        {
            // The default is to reset every group. A caller narrows this by setting GroupToDefault
            // after construction.
            this.GroupToDefault = CalArrayDefault.TBirdCalArrayGroup.All;

        }

        #region TBird helper methods

        public bool HbdHwidLT5(string moduleName, string hwidString, string ofRevString)
        {
            // The module, HWID and revision parameters are unused. Every predicate decides only
            // from the DUT's hardware IDs and option string.
            return (mDut.HbdHwid < 5 ? true : false);
        }

        public bool HbdHwidLT5And40G(string moduleName, string hwidString, string ofRevString)
        {
            // Option "540" or "54E" marks the 40G variants and "520" or "52E" marks the 20G
            // variants. Contains matches these anywhere in the option string.
            return ((mDut.HbdHwid < 5) && ((Dut.GetOptionString().Contains("540")) || (Dut.GetOptionString().Contains("54E"))));
        }

        public bool At2And40GOr20G(string moduleName, string hwidString, string ofRevString)
        {
            return (mDut.HbdHwid >= 5);
        }

        public bool At2And20G(string moduleName, string hwidString, string ofRevString)
        {
            return ((mDut.HbdHwid >= 5) && (mDut.MidHwid < 4) && ((Dut.GetOptionString().Contains("520")) || (Dut.GetOptionString().Contains("52E"))));
        }

        public bool At2And40G(string moduleName, string hwidString, string ofRevString)
        {
            return ((mDut.HbdHwid >= 5) && (mDut.MidHwid < 4) && ((Dut.GetOptionString().Contains("540")) || (Dut.GetOptionString().Contains("54E"))));
        }

        public bool At2And40GOnly(string moduleName, string hwidString, string ofRevString)
        {
            //37104D are not eatures defaulted
            return ((mDut.HbdHwid >= 5) && (mDut.EatHwid >= 3) && ((Dut.GetOptionString().Contains("540")) || (Dut.GetOptionString().Contains("54E"))));
        }

        public bool At2EatSensor20G(string moduleName, string hwidString, string ofRevString)
        {
            return ((mDut.HbdHwid >= 5) && (mDut.MidHwid >= 4) && ((Dut.GetOptionString().Contains("520")) || (Dut.GetOptionString().Contains("52E"))));
        }

        public bool At2EatSensor40G(string moduleName, string hwidString, string ofRevString)
        {
            return ((mDut.HbdHwid >= 5) && (mDut.MidHwid >= 4) && ((Dut.GetOptionString().Contains("540")) || (Dut.GetOptionString().Contains("54E"))));
        }

        public bool At1And20G(string moduleName, string hwidString, string ofRevString)
        {
            // Unlike At1And40G, this condition also accepts units whose HbdHwid is 5 or more but
            // whose MidHwid is below 4.
            return (((mDut.HbdHwid < 5) || (mDut.MidHwid < 4)) && ((Dut.GetOptionString().Contains("520")) || (Dut.GetOptionString().Contains("52E"))));
        }

        public bool At1And40G(string moduleName, string hwidString, string ofRevString)
        {
            return ((mDut.HbdHwid < 5) && ((Dut.GetOptionString().Contains("540")) || (Dut.GetOptionString().Contains("54E"))));
        }

        /// <summary>
        /// Defines _m_T_Bird_UserAssemble method.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            // Dut and mDut refer to the same submodule. The base class works through Dut, while
            // this class uses mDut for the TBird hardware ID queries.
            mDut = (ITBirdAdjustment)SubmoduleService.GetSubmodule(this, "DUT", typeof(ITBirdAdjustment), true);
            Dut = mDut;
        }

        protected override void DeterminePassStatus()
        {
            // The run fails only for a full default. A partial group run that leaves arrays
            // without defaults is neither failed nor reported as complete.
            if (IsGroupToDefault(CalArrayDefault.TBirdCalArrayGroup.All.ToString()) && mArraysThatWontBeDefaulted.Count > 0)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, "Full default was run but no defaults were found for the following arrays:");
                foreach (string name in mArraysThatWontBeDefaulted)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NoLogging, string.Format("{0}", name));
                }
                Status = PrimaryOutcome.Failed;
            }
            else if (mArraysThatWontBeDefaulted.Count == 0)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogToStdout, "----------------ALL ARRAYS WERE DEFAULTED---------------");
            }
            UpdateStatus(true);
        }

        protected override bool IsGroupToDefault(string s)
        {
            // Enum.Parse is case sensitive here and throws on a name that is not a
            // TBirdCalArrayGroup member.
            TBirdCalArrayGroup querriedGroup = (TBirdCalArrayGroup)Enum.Parse(typeof(TBirdCalArrayGroup), s.ToString(), false);
            // This is true only when every bit of the queried group is set in GroupToDefault.
            // Querying "All" therefore needs all 64 bits set, and only the All value itself has
            // that.
            return ((Convert.ToUInt64(GroupToDefault) & Convert.ToUInt64(querriedGroup)) == Convert.ToUInt64(querriedGroup));
        }

        /// <summary>
        /// Reads the atten override file and writes the mech and elec atten override values
        /// to a dictionary keyed by the array names. For units with HBD HWID below 5 that also
        /// have the path 2 override arrays, the path 2 override arrays are filled as well.
        /// </summary>
        /// <param name="resourceName">File Name</param>
        /// <param name="line">The header line of the file to parse for the atten override values</param>
        /// <param name="lineNumber">The headerline index</param>
        /// <param name="fileContents">The contents of the entire file</param>
        /// <param name="arrays">Dictionary with the array names as a key and the list
        /// of values the name of the array represents</param>
        public void AttenOverrideConfiguration(string resourceName, string line, int lineNumber, StreamReader fileContents,
            out Dictionary<string, List<double>> arrays)
        {
            arrays = new Dictionary<string, List<double>>();

            string mechAttenOverride = "";
            string elecAttenOverride = "";

            if (resourceName == "aCalculatedAttenOverride")
            {

                mechAttenOverride = Dut.GetSingleArrayNameMatchingExpression("MECH_ATTEN_OVERRIDE");
                elecAttenOverride = Dut.GetSingleArrayNameMatchingExpression("ELEC_ATTEN_OVERRIDE");
            }
            else
            {
                mechAttenOverride = Dut.GetSingleArrayNameMatchingExpression("MECH_ATTEN_2_OVERRIDE");
                elecAttenOverride = Dut.GetSingleArrayNameMatchingExpression("ELEC_ATTEN_2_OVERRIDE");
            }

            // The dictionary is created above and filled here. Path 2 arrays are only added below,
            // into the same dictionary.
            arrays = AttenOverrideConfigurationSet(mechAttenOverride, elecAttenOverride, resourceName, line, lineNumber, fileContents, arrays);

            //if unit has HBD HWID < 5 and has ELEC_ATTEN_2_OVERRIDE (PL600)
            if ((mDut.HbdHwid < 5) && ((ITBirdBaseAdjustment)mDut).CalArrayExist("HBD: ELEC_ATTEN_2_OVERRIDE") && (resourceName == "aCalculatedAttenOverride"))
            {
                //default atten override for path 2
                mechAttenOverride = Dut.GetSingleArrayNameMatchingExpression("MECH_ATTEN_2_OVERRIDE");
                elecAttenOverride = Dut.GetSingleArrayNameMatchingExpression("ELEC_ATTEN_2_OVERRIDE");
                // Renaming the resource is only for the error message, so a failure names the path
                // 2 pass.
                resourceName = "aCalculatedAtten2Override";
                // The first pass read the file to its end: read it again up to the first data line.
                fileContents.BaseStream.Position = 0;
                fileContents.DiscardBufferedData();
                for (int i = 0; i < lineNumber; i++) ReadLine(fileContents);

                arrays = AttenOverrideConfigurationSet(mechAttenOverride, elecAttenOverride, resourceName, line, lineNumber, fileContents, arrays);
            }
        }

        public Dictionary<string, List<double>> AttenOverrideConfigurationSet(string mechAttenOverride, string elecAttenOverride, string resourceName, string line, int lineNumber, StreamReader fileContents,
            Dictionary<string, List<double>> arrays)
        {
            //should follow this format
            string attenOverrideHeader = "Index,MechAtten,ElecAtten";

            //List<MechAtten, ElecAtten>
            arrays.Add(mechAttenOverride, new List<double>());
            // Adding a name that is already present throws. This happens if both expressions
            // resolve to the same array.
            arrays.Add(elecAttenOverride, new List<double>());

            try
            {
                //Start at the start of the header line and read to end of file
                while (true)
                {
                    line = line.Trim();

                    // Lines that begin with an apostrophe are comments, and blank lines are
                    // skipped. Neither adds a value.
                    if ((!line.StartsWith("'")) && (line != ""))
                    {
                        try
                        {
                            string[] splitLine = line.Split(',');
                            List<string> strList = new List<string>();
                            for (int splitIndex = 0; splitIndex < splitLine.Length; splitIndex++)
                            {
                                // Empty fields are dropped, so doubled commas or a trailing comma
                                // do not shift the columns.
                                if (splitLine[splitIndex] != "")
                                    strList.Add(splitLine[splitIndex]);
                            }
                            splitLine = strList.ToArray();

                            // The index column is parsed only to check the format. Values are
                            // appended in file order, not placed by index.
                            int index = Convert.ToInt32(splitLine[0]);
                            //Add Mech atten
                            arrays[mechAttenOverride].Add(Convert.ToDouble(splitLine[1], (IFormatProvider)CultureInfo.InvariantCulture));
                            //Add Elec Atten
                            arrays[elecAttenOverride].Add(Convert.ToDouble(splitLine[2], (IFormatProvider)CultureInfo.InvariantCulture));

                        }
                        catch
                        {
                            throw new Exception("Could not parse line in file to expected cal array value. Format is expected to be " +
                                attenOverrideHeader);
                        }
                    }//end "if" ('s and blanks

                    // The end-of-stream test comes after the current line is processed, so the
                    // last line of the file is still parsed.
                    if (fileContents.EndOfStream)
                    {
                        break;
                    }

                    lineNumber++;
                    line = ReadLine(fileContents);
                } //end while
            }//end try
            catch (Exception e)
            {
                // The inner message naming the expected format is kept as the inner exception. The
                // outer message adds the file and the line count reached.
                throw new Exception(string.Format("Problem reading {0} cal array file line number {1}.", resourceName, lineNumber), e);
            }

            return arrays;
        }

        /// <summary>
        /// Reads in the cal arrays for the frequency band configuration first, from this information
        /// we can caculate the other values necessary like the offsets to be used when looking up from a
        /// frequency to an attenuator amplitude in order to configure the mechanical attenuator for all frequencies.
        /// This in conjuction with the ELEC_ATTEN_VALS allows us to configure to get from a frequency to what we want
        /// to set (mech and elec atten) for a particular hardware configuration for the 2 switchpath (T-Bird 1) and
        /// 4 switchpath (T-Bird 2).
        /// </summary>
        /// <param name="resourceName">File Name</param>
        /// <param name="line">The header line of the file to parse if the file should be parsed for the atten override values</param>
        /// <param name="lineNumber">The headerline index</param>
        /// <param name="fileContents">The contents of the entire file</param>
        /// <returns>Should return a dictionary with the array names calculated from this method as a key and the list
        /// of values the the name of the array represents</returns>
        public void CalculateBandConfiguration(string resourceName, string line, int lineNumber, StreamReader fileContents,
            out Dictionary<string, List<double>> arrays)
        {
            //holds number of frequencies that correspond to a given combination of HWC values
            Dictionary<int, List<int>> hwcToFreq = new Dictionary<int, List<int>>();

            //Arrays to be populated during this method call
            string bandLowArrayName = "MID: FREQ_BAND_LOW";
            string bandHighArrayName = "MID: FREQ_BAND_HIGH";
            string sweptPathFreqStart = "MID: SWEPT_PATH_FREQ_START";
            string sweptPathIndices = "MID: SWEPT_PATH_INDICES";
            string sweptPathFreq = "MID: SWEPT_PATH_FREQ";

            string attenValHeader = "Freq Band, Band High ,Band Low,Normal (0), Lowband Direct(1), Cleanup (2), Bypass First Doubler (3), others not used";

            // The step list is read first. Its length fixes how many HWC slots the swept path
            // start and index arrays get.
            List<double> sweptPathFreqStep = GetUpdatedArray(
                GetArrayName("SWEPT_PATH_FREQ_STEP", ArrayType.Mid), true);

            //Determine array names
            List<string> arrayNames;
            // The order of these names sets which file column goes to which HW_MODE array.
            Dut.GetCalArrayNamesMatchingExpression(".*HW_MODE.*", out arrayNames);

            //List<cal freq, band low, band high, hw mode>
            arrays = new Dictionary<string, List<double>>();
            arrays.Add(bandLowArrayName, new List<double>());
            arrays.Add(bandHighArrayName, new List<double>());

            //array to hold all the swept cal freq for each hw combo
            arrays.Add(sweptPathFreq, new List<double>());

            //Pre-populate the arrays we need to populate first
            foreach (string attenValName in arrayNames)
            {
                arrays.Add(attenValName, new List<double>());
            }

            try
            {
                //Start at the start of the band config and read to end of file
                while (true)
                {
                    line = line.Trim();

                    if ((!line.StartsWith("'")) && (line != ""))
                    {
                        try
                        {
                            string[] splitLine = line.Split(',');
                            List<string> strList = new List<string>();
                            for (int splitIndex = 0; splitIndex < splitLine.Length; splitIndex++)
                            {
                                if (splitLine[splitIndex] != "")
                                    strList.Add(splitLine[splitIndex]);
                            }
                            splitLine = strList.ToArray();

                            int freq = Convert.ToInt32(splitLine[0]);
                            //high freq flag is next before frequency is overwritten
                            arrays[bandHighArrayName].Add(Convert.ToDouble(splitLine[1], (IFormatProvider)CultureInfo.InvariantCulture));
                            arrays[bandLowArrayName].Add(Convert.ToDouble(splitLine[2], (IFormatProvider)CultureInfo.InvariantCulture));

                            //Now we are ready to read the atten config values for this freq
                            for (int i = 3; i < splitLine.Length; i++)
                            {
                                int hwc = Convert.ToInt32(splitLine[i]);

                                //add the hardware level to the mapping so we can create the freq start and freq index
                                if (!(hwcToFreq.ContainsKey(hwc)))
                                    hwcToFreq.Add(hwc, new List<int>());
                                // Each frequency band is recorded once per HWC, so a band that
                                // lists the same HWC in several columns still counts as one band
                                // for GetCalFreqsForHwc.
                                if (!(hwcToFreq[hwc].Contains(freq)))
                                    hwcToFreq[hwc].Add(freq);

                                // Column i of the line maps to the (i - 3)th HW_MODE array in the
                                // order the DUT returned the names. A line with more HWC columns
                                // than there are HW_MODE arrays throws here and is reported as a
                                // format error.
                                arrays[arrayNames[i - 3]].Add((double)hwc);
                            }
                        }
                        catch
                        {
                            throw new Exception("Could not parse line in file to expected cal array value. Format is expected to be " +
                                attenValHeader);
                        }
                    }//end "if" ('s and blanks

                    if (fileContents.EndOfStream)
                    {
                        break;
                    }

                    lineNumber++;
                    line = ReadLine(fileContents);
                } //end while
            }//end try
            catch (Exception e)
            {
                throw new Exception(string.Format("Problem reading {0} cal array file line number {1}.", resourceName, lineNumber), e);
            }

            // The two branches cover every HbdHwid, because the else-if tests the exact opposite
            // of the first condition. The units with HbdHwid of 5 or more always get the path 2
            // lookup, and the path 1 lookup only when that array exists on the unit; the lower
            // revisions get the reverse.
            if (!(mDut.HbdHwid < 5))
            {
                //based on this information, create the correct lookup tables for highband module on use
                arrays = lookupArrayUpdate(arrays, "ELEC_ATTEN_2_VALS", "ELEC_ATTEN_2_LOOKUP", bandLowArrayName);

                //PL600-like Units
                if (((ITBirdBaseAdjustment)mDut).CalArrayExist("HBD: ELEC_ATTEN_LOOKUP"))
                {
                    arrays = lookupArrayUpdate(arrays, "ELEC_ATTEN_VALS", "ELEC_ATTEN_LOOKUP", bandLowArrayName);
                }
            }
            else if (mDut.HbdHwid < 5)
            {
                //A18-like Units
                arrays = lookupArrayUpdate(arrays, "ELEC_ATTEN_VALS", "ELEC_ATTEN_LOOKUP", bandLowArrayName);

                //PL600-like Units
                if (((ITBirdBaseAdjustment)mDut).CalArrayExist("HBD: ELEC_ATTEN_2_LOOKUP"))
                {
                    arrays = lookupArrayUpdate(arrays, "ELEC_ATTEN_2_VALS", "ELEC_ATTEN_2_LOOKUP", bandLowArrayName);
                }
            }

            //populate the freq start and index
            arrays.Add(sweptPathFreqStart, new List<double>());
            arrays.Add(sweptPathIndices, new List<double>());
            int index = 0;
            int freqCount = 0;
            foreach (double freqStep in sweptPathFreqStep)
            {
                // index is the HWC number. The table holds one start and index entry per entry in
                // SWEPT_PATH_FREQ_STEP, so a run of steps gives one slot per HWC from zero upward,
                // whether or not the file used that HWC.
                if (hwcToFreq.ContainsKey(index))
                {
                    long startFreq, stopFreq;
                    double minElecIn, minElecOut;
                    mDut.GetCalFreqsForHwc(
                        arrays[bandLowArrayName],
                        arrays[bandHighArrayName],
                        hwcToFreq[index],
                        freqStep,
                        out minElecIn,
                        out minElecOut,
                        out startFreq,
                        out stopFreq
                    );

                    arrays[sweptPathFreqStart].Add(Convert.ToDouble(startFreq, (IFormatProvider)CultureInfo.InvariantCulture));
                    arrays[sweptPathIndices].Add(Convert.ToDouble(freqCount, (IFormatProvider)CultureInfo.InvariantCulture));

                    //populate the complete swept path freq table
                    for (long i = startFreq; i <= stopFreq; i += Convert.ToInt64(freqStep))
                    {
                        // Each added point is an integer frequency stored as a double; the count
                        // is kept in freqCount so SWEPT_PATH_INDICES and the amplitude and phase
                        // defaults line up with this table.
                        arrays[sweptPathFreq].Add(i);
                        freqCount++;
                    }
                }
                else
                {
                    //not a valid HWC combination, so populate with dummy values that will allow us to never forget
                    //we are using non-valid HWC combinations when selecting elec indexes for cal during runtime
                    //use -1 to indicate this is a non-valid HWC combination; 
                    arrays[sweptPathFreqStart].Add(-1);
                    //use the current freqCount to indicate where this entry would start if it were a valid entry;
                    //this will hopefully ensure that we will use a common cal point instead of a non-valid cal point
                    //if this index should be selected in the future
                    arrays[sweptPathIndices].Add(freqCount);
                }
                index++;
            }

            //finally make sure the other arrays (amplitude and flatness data exists for all the points in the combined freq array that
            //will be used; if any don't exist, then fill in with dummy data
            Dictionary<string, List<double>> tempAmpPhArrays = new Dictionary<string, List<double>>();
            AddArraysMatchingExpression("MID: SWEPT_(AMPL|PHASE)", false, tempAmpPhArrays);

            //these 2 arrays MUST exist, so have to make them.
            arrays.Add(GetArrayName("PATH_ATTEN_LOOKUP", ArrayType.Mid), GetUpdatedArray(GetArrayName("PATH_ATTEN_LOOKUP", ArrayType.Mid), false));
            arrays.Add(GetArrayName("PATH_ATTEN_LOOKUP_FACTORY", ArrayType.Mid), GetUpdatedArray(GetArrayName("PATH_ATTEN_LOOKUP_FACTORY", ArrayType.Mid), false));
            // Both lookups are read from the unit only so that the keys exist. They are cleared at
            // once so that the loop below rebuilds them from nothing, which avoids duplicating any
            // old contents.
            arrays[GetArrayName("PATH_ATTEN_LOOKUP", ArrayType.Mid)].Clear();
            arrays[GetArrayName("PATH_ATTEN_LOOKUP_FACTORY", ArrayType.Mid)].Clear();

            foreach (string arrayName in tempAmpPhArrays.Keys)
            {
                // The first run of digits in the array name is taken as the attenuator setting. A
                // name with no digits gets zeros, the same as a phase array.
                Match match = Regex.Match(arrayName, @"\d+");
                List<double> ampPhArray = tempAmpPhArrays[arrayName];
                // ampPhArray and the dictionary entry are the same list, so clearing the entry
                // also empties the list about to be refilled. Any values already on the unit are
                // discarded and replaced by defaults covering 0 to freqCount - 1.
                tempAmpPhArrays[arrayName].Clear();

                if ((arrayName.Contains("PHASE")) || (!match.Success))
                {
                    //phase or attn value not recognized
                    ArrayMath.DefaultArray<double>(ref ampPhArray, 0.0, 0, (freqCount - 1));
                }
                else
                {
                    //amplitude, so need to compute default val
                    int atten = Convert.ToInt32(match.Value);

                    // The default insertion loss falls by IL_PER_14D_STEP for each unit of the
                    // number parsed from the array name. The same value fills every cal point and
                    // also fills the matching PATH_ATTEN_LOOKUP entry.
                    ArrayMath.DefaultArray<double>(ref ampPhArray, T_Bird2.TBird2Const.IL_DEFAULT_VAL + (atten * (-T_Bird2.TBird2Const.IL_PER_14D_STEP)), 0, (freqCount - 1));

                    // create atten lookup path as well
                    if (arrayName.Contains("FACTORY"))
                        arrays[GetArrayName("PATH_ATTEN_LOOKUP_FACTORY", ArrayType.Mid)].AddRange(ArrayMath.Scale(ArrayMath.Ones(index),
                            T_Bird2.TBird2Const.IL_DEFAULT_VAL + (atten * (-T_Bird2.TBird2Const.IL_PER_14D_STEP))));
                    else
                        arrays[GetArrayName("PATH_ATTEN_LOOKUP", ArrayType.Mid)].AddRange(ArrayMath.Scale(ArrayMath.Ones(index),
                            T_Bird2.TBird2Const.IL_DEFAULT_VAL + (atten * (-T_Bird2.TBird2Const.IL_PER_14D_STEP))));
                }

                arrays.Add(arrayName, ampPhArray);
            }
        }

        public Dictionary<string, List<double>> lookupArrayUpdate(
            Dictionary<string, List<double>> arrays,
            string attenValArrayName,
            string lookupArrayName,
            string freqBandSelection
            )
        {
            List<double> attenValArray = this.GetUpdatedArray(Dut.GetSingleArrayNameMatchingExpression(attenValArrayName), true);
            List<double> electronicAttenLUT_ArrayA = new List<double>();
            //first index of the ELEC_ATTEN_VALS array is used as the default when an unused hardware configuration is chosen, so
            //start at second index (index of 1)
            for (int i = 1; i < attenValArray.Count; i++)
            {
                // For each usable ELEC_ATTEN_VALS entry, one block is built with one value per
                // frequency band. The value is 1000 times the entry. For example, with four bands
                // and entries {x, 0.5, 1.2}, this gives 500 four times and then 1200 four times.
                electronicAttenLUT_ArrayA.AddRange(ArrayMath.Scale(ArrayMath.Ones(arrays[freqBandSelection].Count), (1000.0 * attenValArray[i])));
            }
            arrays.Add(Dut.GetSingleArrayNameMatchingExpression(lookupArrayName), electronicAttenLUT_ArrayA);
            return arrays;
        }

        /// <summary>
        /// Defaults M40X LO attenuator array if not already defaulted. If it is defaulted, just load existing values
        /// </summary>
        /// <param name="resourceName">Cal array resource name</param>
        /// <param name="line">Cal array current line being read</param>
        /// <param name="lineNumber">Cal array current file header line number</param>
        /// <param name="fileContents">Cal array file contents starting at current line number</param>
        /// <param name="arrays">Outout arrays</param>
        public void DefaultM40xLoArray(string resourceName, string line, int lineNumber, StreamReader fileContents,
            out Dictionary<string, List<double>> arrays)
        {
            string arrayName = "M40X: DBL40_LO_POWER";
            // This array is filled from the file only when the unit's copy is empty. Otherwise the
            // unit's values are kept and written back unchanged.
            arrays = DefaultArrayIfNotDefaulted(resourceName, ref line, ref lineNumber, fileContents, arrayName);
        }

        /// <summary>
        /// Defaults M40X HI attenuator array if not already defaulted. If it is defaulted, just load existing values.
        /// </summary>
        /// <param name="resourceName">Cal array resource name</param>
        /// <param name="line">Cal array current line being read</param>
        /// <param name="lineNumber">Cal array current file header line number</param>
        /// <param name="fileContents">Cal array file contents</param>
        /// <param name="arrays">Output arrays</param>
        public void DefaultM40xHiArray(string resourceName, string line, int lineNumber, StreamReader fileContents,
            out Dictionary<string, List<double>> arrays)
        {
            string arrayName = "M40X: DBL40_HI_POWER";
            arrays = DefaultArrayIfNotDefaulted(resourceName, ref line, ref lineNumber, fileContents, arrayName);
        }

        private Dictionary<string, List<double>> DefaultArrayIfNotDefaulted(
            string resourceName,
            ref string line,
            ref int lineNumber,
            StreamReader fileContents,
            string arrayName)
        {
            Dictionary<string, List<double>> arrays;
            //should follow this format
            string arrayHeader = "Index, Value";

            arrays = new Dictionary<string, List<double>>();
            //Only want to default if the array size is zero for--eg, it's never been defaulted
            if (Dut.CalArrayGetSize(arrayName) == 0)
            {
                arrays.Add(arrayName, new List<double>());

                try
                {
                    //Start at the start of the header line and read to end of file
                    while (true)
                    {
                        line = line.Trim();

                        if ((!line.StartsWith("'")) && (line != ""))
                        {
                            try
                            {
                                string[] splitLine = line.Split(',');
                                List<string> strList = new List<string>();
                                for (int splitIndex = 0; splitIndex < splitLine.Length; splitIndex++)
                                {
                                    if (splitLine[splitIndex] != "")
                                        strList.Add(splitLine[splitIndex]);
                                }
                                splitLine = strList.ToArray();

                                int index = Convert.ToInt32(splitLine[0]);
                                // The values are parsed as integers, so a decimal value in the
                                // file fails with the format error.
                                int value = Convert.ToInt32(splitLine[1]);
                                arrays[arrayName].Add(value);
                            }
                            catch
                            {
                                throw new Exception("Could not parse line in file to expected cal array value. Format is expected to be " +
                                    arrayHeader);
                            }
                        }//end "if" ('s and blanks

                        if (fileContents.EndOfStream)
                        {
                            break;
                        }

                        lineNumber++;
                        line = ReadLine(fileContents);
                    } //end while
                }//end try
                catch (Exception e)
                {
                    throw new Exception(string.Format("Problem reading {0} cal array file line number {1}.", resourceName, lineNumber), e);
                }
            }
            else
            {
                arrays.Add(arrayName, GetUpdatedArray(arrayName, false));
            }
            return arrays;
        }
        
        public void CalculateOutputAttenBandConfiguration(string resourceName, string line, int lineNumber, StreamReader fileContents,
            out Dictionary<string, List<double>> arrays)
        {
            string headerValidationString = "Hwc, Attenuator Band";

            //holds number of frequencies that correspond to a given combination of HWC values
            Dictionary<int, List<int>> hwcToFreq = new Dictionary<int, List<int>>();

            //Arrays to be populated during this method call
            string attenBandArrayName = GetArrayName("HW_CONFIG_TO_ATTEN", ArrayType.Mid);
            
            // Arrays on instrument
            string outputAttenFreqStart = Dut.GetSingleArrayNameMatchingExpression("OUTPUT_ATTEN_FREQ_START");
            string outputAttenIndices = Dut.GetSingleArrayNameMatchingExpression("OUTPUT_ATTEN_INDICES");
            // The \b keeps the match to this array only, and excludes the START and STEP arrays.
            string outputAttenFreq = Dut.GetSingleArrayNameMatchingExpression(@"OUTPUT_ATTEN_FREQ\b"); // match OUTPUT_ATTEN_FREQ only and not OUTPUT_ATTEN_FREQ_START or OUTPUT_ATTEN_FREQ_STEP

            //Cal Frequencies from arrays on instrument
            List<double> outputAttenFreqStep = GetUpdatedArray(
                Dut.GetSingleArrayNameMatchingExpression("OUTPUT_ATTEN_FREQ_STEP"), true);

            // Get arrays that were just configurated
            List<double> sweptPathFreqStart = GetUpdatedArray("MID: SWEPT_PATH_FREQ_START", true);
            List<double> sweptPathIndices = GetUpdatedArray("MID: SWEPT_PATH_INDICES", true);
            List<double> sweptPathFreqStep = GetUpdatedArray("MID: SWEPT_PATH_FREQ_STEP", true);
            List<double> freqBandLow = GetUpdatedArray("MID: FREQ_BAND_LOW", true);
            List<double> freqBandHigh = GetUpdatedArray("MID: FREQ_BAND_HIGH", true);

            // Initialize output array
            arrays = new Dictionary<string, List<double>>();
            arrays.Add(attenBandArrayName, new List<double>());
            
            // Get HW_MODE_0 to HW_MODE_7 arrays that were just configurated
            Dictionary<string, List<double>> HwcToFreqModes = new Dictionary<string, List<double>>();
            List<string> arrayNames;
            Dut.GetCalArrayNamesMatchingExpression(".*HW_MODE.*", out arrayNames);
            foreach (string hwc in arrayNames)
            {
                HwcToFreqModes.Add(hwc, GetUpdatedArray(hwc, true));
            }

            // Get the frequency bands and hardware config array
            Dictionary<int, List<int>> freqModeToHwc;
            Dictionary<int, List<int>> switchPathToHwc;
            Dictionary<int, Dictionary<int, int>> hwcToSwPath;
            mDut.GetFrequencyModesAndBandByHwc(HwcToFreqModes, out freqModeToHwc, out switchPathToHwc, out hwcToSwPath);

            try
            {
                //Start at the start of the band config and read to end of file
                while (true)
                {
                    line = line.Trim();

                    if ((!line.StartsWith("'")) && (line != ""))
                    {
                        try
                        {
                            string[] splitLine = line.Split(',');
                            List<string> strList = new List<string>();
                            for (int splitIndex = 0; splitIndex < splitLine.Length; splitIndex++)
                            {
                                if (splitLine[splitIndex] != "")
                                    strList.Add(splitLine[splitIndex]);
                            }
                            splitLine = strList.ToArray();

                            // Get the HWC, and the nominal atten band
                            int hwc = Convert.ToInt32(splitLine[0]);
                            int attenBand = Convert.ToInt32(splitLine[1]);
                            
                            // Save the nominal band array for this HWC
                            arrays[attenBandArrayName].Add(Convert.ToDouble(attenBand, (IFormatProvider)CultureInfo.InvariantCulture));

                            //Only append HWCs that are valid. Not validated HWCs (1, 5, 6, and 7)
                            if (switchPathToHwc.ContainsKey(hwc))
                            {
                                if (!(hwcToFreq.ContainsKey(attenBand)))
                                    hwcToFreq.Add(attenBand, new List<int>());
                                if (!(hwcToFreq[attenBand].Contains(hwc)))
                                    hwcToFreq[attenBand].Add(hwc);
                            }
                        }
                        catch
                        {
                            throw new Exception("Could not parse line in file to expected cal array value. Format is expected to be " +
                                headerValidationString);
                        }
                    }//end "if" ('s and blanks

                    if (fileContents.EndOfStream)
                    {
                        break;
                    }

                    lineNumber++;
                    line = ReadLine(fileContents);
                } //end while
            }//end try
            catch (Exception e)
            {
                throw new Exception(string.Format("Problem reading {0} cal array file line number {1}.", resourceName, lineNumber), e);
            }

            // Configure OUTPUT_ATTEN_FREQ_START AND OUTPUT_ATTEN_INDICES
            try
            {
                // Add arrays to instrument
                arrays.Add(outputAttenFreqStart, new List<double>());
                arrays.Add(outputAttenIndices, new List<double>());
                arrays.Add(outputAttenFreq, new List<double>());

                // Configure output atten frequency arrays
                var arbCounter = 0;
                int totalNumberOfFreq = 0;
                foreach (double freqStep in outputAttenFreqStep)
                {
                    if (hwcToFreq.ContainsKey(arbCounter)) // Test if band (arbCounter) is being addressed
                    {
                        // Get the attenuator frequency start and end
                        long attenFreqStart, attenFreqEnd;
                        double minElecIn, minElecOut;

                        // Calculate the start and end frequency for attenuations.
                        mDut.GetCalFrequenciesforAttenBand(hwcToFreq,
                            freqBandLow,
                            freqBandHigh,
                            switchPathToHwc,
                            arbCounter,
                            freqStep,
                            out minElecIn,
                            out minElecOut,
                            out attenFreqStart,
                            out attenFreqEnd);

                        // Save each freq at each atten band        
                        arrays[outputAttenFreqStart].Add(Convert.ToDouble(attenFreqStart, (IFormatProvider)CultureInfo.InvariantCulture));
                        arrays[outputAttenIndices].Add(Convert.ToDouble(totalNumberOfFreq, (IFormatProvider)CultureInfo.InvariantCulture));

                        // Allocate cal frequencies to arb
                        if ((attenFreqStart != attenFreqEnd))
                        {
                            for (long i = attenFreqStart; i <= attenFreqEnd; i += Convert.ToInt64(freqStep))
                            {
                                arrays[outputAttenFreq].Add(i);
                                totalNumberOfFreq++;
                            }
                        }
                    }
                    else
                    {
                        // Band that is not supported, fill with dummy data
                        arrays[outputAttenFreqStart].Add(-1);
                        arrays[outputAttenIndices].Add(totalNumberOfFreq);
                    }

                    // Point to next arb
                    arbCounter++;
                }

                // Make sure the other arrays (amplitude and flatness data exists for all the points in the combined freq array that
                // will be used; if any don't exist, then fill in with dummy data
                Dictionary<string, List<double>> tempAmpPhArrays = new Dictionary<string, List<double>>();
                AddArraysMatchingExpression("OUTPUT_ATTEN_(AMPL|PHASE).*", false, tempAmpPhArrays);

                // Load amplitude values for all bands
                foreach (string arrayName in tempAmpPhArrays.Keys)
                {
                    List<double> ampPhArray = tempAmpPhArrays[arrayName];
                    tempAmpPhArrays[arrayName].Clear();
                    // An empty table gives an end index of -1. Each amplitude or phase array is
                    // cleared, because it shares its list with the dictionary entry, and then
                    // zero-filled for every output atten point.
                    ArrayMath.DefaultArray<double>(ref ampPhArray, 0.0, 0, (totalNumberOfFreq - 1));
                    arrays.Add(arrayName, ampPhArray);
                }

                // Create dummy array for flatness that is read to apply detctor flatness at marker frequency
                List<double> detFlatnessOverCalFreqs = new List<double>();
                // 2.3 fills every detector flatness point so that the array length matches
                // OUTPUT_ATTEN_FREQ.
                ArrayMath.DefaultArray<double>(ref detFlatnessOverCalFreqs, 2.3, 0, (totalNumberOfFreq - 1));
                arrays.Add(Dut.GetSingleArrayNameMatchingExpression("DET_FLATNESS_GAIN"), detFlatnessOverCalFreqs);
            }
            catch
            {
                throw;
            }
        }
        #endregion
    }
}
