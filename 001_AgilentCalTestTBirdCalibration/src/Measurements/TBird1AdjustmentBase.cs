/*
 * Reads calibration frequency tables and correction arrays from the DUT driver, caches them on
 * first use, and slices flat per-cal-frequency correction arrays into lists keyed by hardware
 * configuration (HWC). The DUT is resolved in UserAssemble, so every property and method that
 * touches mDut needs that step first. One GetCalFrequenciesByHwc call fills all the HWC tables and
 * their frequency count, and the output-attenuator tables are fetched the same way with the HWC
 * band table as input. Path and output-attenuator corrections are found by matching cal array
 * names with regular expressions and parsing the first number in each name. SetHwc and
 * SetFrequency then push band, mode and frequency to the instrument, skipping band and mode when
 * the HWC has not changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Drawing.Design;
using System.Text.RegularExpressions;

#region Component Header
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.DutDrivers.Interfaces;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Attributes;
using Agilent.CalTest.CalDataComponents;
using Agilent.CalTest.ModuleCommon;
#endregion

namespace Agilent.CalTest.TBirdCalibration.Measurements
{
   public abstract class TBird1AdjustmentBase : TBirdAdjustmentBase
   {
      #region Member Data
      CalTestAlgorithmAttribute mCalTestAttribute;

      /// <summary>
      /// Resolved from the DUT submodule in UserAssemble; every lazy property and DUT command below
      /// dereferences it, so none of them may be used before assembly.
      /// </summary>
      [Resource(ResourceKind.Instrument, "DUT")]
      protected ITBirdAdjustment mDut;

      /// <summary>
      /// Three result names kept in a mutable list rather than an array, so derived classes can
      /// extend or replace it.
      /// </summary>
      protected List<string> mTempCompSensors = new List<string>(new string[] { "DAC: GRIFFIN_BOARD_TEMP", 
                                                                                "LBM: BOARD_TEMP", 
                                                                                "AMF: TEMP_SENSE" });

      /// <summary>
      /// Names of the MID and EAT boards' results, indexed by MostRecentNames.
      /// </summary>
      protected readonly string[] ResultsMIDKeywords = { "MID: CAL_QUIESCENT_TEMP", "MID: CIRCUIT_TEMP", "MID: DELTA_FROM_NOMINAL" };
      /// <summary>
      /// Uses the same three suffixes in the same order as the MID array, so one index picks the
      /// matching entry for either board.
      /// </summary>
      protected readonly string[] ResultsEATKeywords = { "EAT: CAL_QUIESCENT_TEMP", "EAT: CIRCUIT_TEMP", "EAT: DELTA_FROM_NOMINAL" };

      /// <summary>
      /// These tables and the total below are all filled by a single GetCalFrequenciesByHwc call;
      /// their keys are hardware configuration numbers.
      /// </summary>
      Dictionary<int, List<double>> mCalFreqsByHwc;
      Dictionary<int, List<double>> mResultFreqsByHwc;
      Dictionary<int, List<int>> mFrequencyModesByHwc;
      Dictionary<int, List<int>> mFrequencyBandsByHwc;
      Dictionary<int, Dictionary<int, int>> mHwcByFrequencyModeAndBand;
      int mTotalPathCalFrequencies;
      /// <summary>
      /// Set once the DUT call has filled the fields above and not cleared here, so the HWC tables
      /// are fetched at most once per instance.
      /// </summary>
      bool retrievedHwcInfo = false;

      /// <summary>
      /// Filled together by GetCalFrequenciesByOutputAttenuatorBand and guarded by
      /// retrievedAttenInfo; keys are output attenuator bands.
      /// </summary>
      Dictionary<int, List<int>> mHwcByAttenBand;
      Dictionary<int, List<double>> mAttenCalFreqs;
      Dictionary<int, List<double>> mAttenResultFreqs;
      
      /// <summary>
      /// Null means not yet built; the first read of PathAttenLatchVal or the first
      /// CalculatePathAtten call builds the matching table from cal arrays.
      /// </summary>
      Dictionary<int, List<double>> mPathAttenLatchVal = null;
      Dictionary<int, Dictionary<long, double>> mPathAttenValuesByHwcAndLatch = null;
      int mTotalAttenFreqs;

      /// <summary>
      /// Built on the first read of PathAttens and reused after that.
      /// </summary>
      List<int> mPathAttens;

      /// <summary>
      /// Each is read from a MID cal array on first access and then reused, indexed by position in
      /// that array.
      /// </summary>
      List<double> mModBandByHwc;
      List<double> mAttenBandByHwc;
      List<double> mMultiplierByHwc;

      /// <summary>
      /// Starts at -1 so the first SetHwc call with any other value sends band and mode.
      /// </summary>
      int mLastHardwareConfig = -1;
      bool retrievedAttenInfo = false;
      #endregion

      #region Construction
      public TBird1AdjustmentBase(System.ComponentModel.IContainer container) : base(container)
      {
      }

      /// <summary>
      /// Empty initialization for CF module
      /// </summary>
      public TBird1AdjustmentBase() { }        
      #endregion

      #region Properties
      protected Dictionary<int, List<double>> CalFreqsByHwc
      {
         get
         {
            // All six getters share this guard, so whichever is read first triggers the one DUT
            // call and the rest return the cached values.
            if (!retrievedHwcInfo)
            {
               // Passing every field by ref lets one DUT query fill all the HWC tables, so they
               // all come from the same query.
               mDut.GetCalFrequenciesByHwc(ref mFrequencyModesByHwc,
                                           ref mFrequencyBandsByHwc, 
                                           ref mHwcByFrequencyModeAndBand, 
                                           ref mCalFreqsByHwc, 
                                           ref mResultFreqsByHwc,
                                           ref mTotalPathCalFrequencies);
               retrievedHwcInfo = true;
            }

            return mCalFreqsByHwc;
         }
      }

      protected Dictionary<int, List<double>> ResultFreqsByHwc
      {
         get
         {
            if (!retrievedHwcInfo)
            {
               mDut.GetCalFrequenciesByHwc(ref mFrequencyModesByHwc,
                                           ref mFrequencyBandsByHwc,
                                           ref mHwcByFrequencyModeAndBand,
                                           ref mCalFreqsByHwc,
                                           ref mResultFreqsByHwc,
                                           ref mTotalPathCalFrequencies);
               retrievedHwcInfo = true;
            }

            return mResultFreqsByHwc;
         }
      }

      protected Dictionary<int, List<int>> FrequencyModesByHwc
      {
         get
         {
            if (!retrievedHwcInfo)
            {
               mDut.GetCalFrequenciesByHwc(ref mFrequencyModesByHwc,
                                           ref mFrequencyBandsByHwc,
                                           ref mHwcByFrequencyModeAndBand,
                                           ref mCalFreqsByHwc,
                                           ref mResultFreqsByHwc,
                                           ref mTotalPathCalFrequencies);
               retrievedHwcInfo = true;
            }

            return mFrequencyModesByHwc;
         }
      }

      protected Dictionary<int, List<int>> FrequencyBandsByHwc
      {
         get
         {
            if (!retrievedHwcInfo)
            {
               mDut.GetCalFrequenciesByHwc(ref mFrequencyModesByHwc,
                                           ref mFrequencyBandsByHwc,
                                           ref mHwcByFrequencyModeAndBand,
                                           ref mCalFreqsByHwc,
                                           ref mResultFreqsByHwc,
                                           ref mTotalPathCalFrequencies);
               retrievedHwcInfo = true;
            }

            return mFrequencyBandsByHwc;
         }
      }

      protected Dictionary<int, Dictionary<int, int>> HwcByFrequencyModeAndBand
      {
         get
         {
            if (!retrievedHwcInfo)
            {
               mDut.GetCalFrequenciesByHwc(ref mFrequencyModesByHwc,
                                           ref mFrequencyBandsByHwc,
                                           ref mHwcByFrequencyModeAndBand,
                                           ref mCalFreqsByHwc,
                                           ref mResultFreqsByHwc,
                                           ref mTotalPathCalFrequencies);
               retrievedHwcInfo = true;
            }

            return mHwcByFrequencyModeAndBand;
         }
      }

      /// <summary>
      /// A count reported by the DUT alongside the tables, not recomputed from them here.
      /// </summary>
      protected int TotalPathCalFrequencies
      {
         get
         {
            if (!retrievedHwcInfo)
            {
               mDut.GetCalFrequenciesByHwc(ref mFrequencyModesByHwc,
                                           ref mFrequencyBandsByHwc,
                                           ref mHwcByFrequencyModeAndBand,
                                           ref mCalFreqsByHwc,
                                           ref mResultFreqsByHwc,
                                           ref mTotalPathCalFrequencies);
               retrievedHwcInfo = true;
            }

            return mTotalPathCalFrequencies;
         }
      }

      protected Dictionary<int, List<int>> HwcByAttenBand
      {
         get
         {
            if (!retrievedAttenInfo)
            {
               // FrequencyBandsByHwc is read as an argument, so the first attenuator lookup also
               // triggers the HWC fetch if it has not happened yet.
               mDut.GetCalFrequenciesByOutputAttenuatorBand(FrequencyBandsByHwc,
                                                            ref mHwcByAttenBand,
                                                            ref mAttenCalFreqs,
                                                            ref mAttenResultFreqs,
                                                            ref mTotalAttenFreqs);
               retrievedAttenInfo = true;
            }

            return mHwcByAttenBand;
         }
      }

      protected Dictionary<int, List<double>> AttenCalFreqs
      {
         get
         {
            if (!retrievedAttenInfo)
            {
               mDut.GetCalFrequenciesByOutputAttenuatorBand(FrequencyBandsByHwc,
                                                            ref mHwcByAttenBand,
                                                            ref mAttenCalFreqs,
                                                            ref mAttenResultFreqs,
                                                            ref mTotalAttenFreqs);
               retrievedAttenInfo = true;
            }

            return mAttenCalFreqs;
         }
      }

      protected Dictionary<int, List<double>> AttenResultFreqs
      {
         get
         {
            if (!retrievedAttenInfo)
            {
               mDut.GetCalFrequenciesByOutputAttenuatorBand(FrequencyBandsByHwc,
                                                            ref mHwcByAttenBand,
                                                            ref mAttenCalFreqs,
                                                            ref mAttenResultFreqs,
                                                            ref mTotalAttenFreqs);
               retrievedAttenInfo = true;
            }

            return mAttenResultFreqs;
         }
      }

      // For each HWC, stores the list of path attenuator latch values for its band
      protected Dictionary<int, List<double>> PathAttenLatchVal
      {
         get
         {
            // Built once: keys are positions 0, 1, 2 and so on in MID: PATH_ATTEN_BAND, and each
            // value is the whole latch list for that position's band.
            if (mPathAttenLatchVal == null)
            {
               mPathAttenLatchVal = new Dictionary<int, List<double>>();
               List<double> bandCal = GetCalArrayForRead("MID: PATH_ATTEN_BAND");
               List<double> highBandCal = GetCalArrayForRead("MID: PATH_ATTEN_AMF_ATTN_CONTROL");
               List<double> lowBandCal = GetCalArrayForRead("MID: PATH_ATTEN_LBM_ATTN_CONTROL");
               double band;
               int x = 0;

               foreach (double hwcForPath in bandCal)
               {
                  band = hwcForPath;
                  // A band value of 0 selects the LBM control list and any other value the AMF
                  // list; the same list object is shared by every position of that band.
                  if (band == 0)
                     mPathAttenLatchVal.Add(x++, lowBandCal);
                  else
                     mPathAttenLatchVal.Add(x++, highBandCal);
               }
            }

            return mPathAttenLatchVal;
         }
      }

      protected double CalculatePathAtten(int hwc, long attenLatchVal)
      {
         // Built on the first call and reused after, so later changes to these three cal arrays
         // are not reflected. Each position in MID: PATH_ATTEN_BAND gets a table from latch value
         // to decoded attenuation.
         if (mPathAttenValuesByHwcAndLatch == null)
         {
            mPathAttenValuesByHwcAndLatch = new Dictionary<int, Dictionary<long, double>>();
            List<double> bandCal = GetCalArrayForRead("MID: PATH_ATTEN_BAND");
            List<double> highBandCal = GetCalArrayForRead("MID: PATH_ATTEN_AMF_ATTN_CONTROL");
            List<double> lowBandCal = GetCalArrayForRead("MID: PATH_ATTEN_LBM_ATTN_CONTROL");
            double freqMode;
            int x = 0;

            foreach (double hwcForPath in bandCal)
            {
               freqMode = hwcForPath;
               // An inner table is added for every position even when its latch list is empty, so
               // each position in the band array has an entry.
               mPathAttenValuesByHwcAndLatch.Add(x, new Dictionary<long,double>());
               if (freqMode == 0)
               {
                  foreach (double latch in lowBandCal)
                     if (!mPathAttenValuesByHwcAndLatch[x].ContainsKey(Convert.ToInt64(latch)))
                        mPathAttenValuesByHwcAndLatch[x].Add(Convert.ToInt64(latch), GetLowbandPathAttenValue(Convert.ToInt64(latch)));
               }
               else
               {
                  foreach (double latch in highBandCal)
                     if (!mPathAttenValuesByHwcAndLatch[x].ContainsKey(Convert.ToInt64(latch)))
                        mPathAttenValuesByHwcAndLatch[x].Add(Convert.ToInt64(latch), GetHighbandPathAttenValue(Convert.ToInt64(latch)));
               }

               x++;
            }
         }

         // Throws KeyNotFoundException if hwc is beyond the band array or the latch value does not
         // appear in that band's list.
         return mPathAttenValuesByHwcAndLatch[hwc][attenLatchVal];
      }

      // this method just calculates the path atten value from the given latch bit value
      private double GetLowbandPathAttenValue(long latch)
      {
         // Splits the low 9 bits into three 3-bit fields and returns twice their sum. Example:
         // latch 0x49 (binary 001 001 001) gives fields 1, 1, 1, so 2 * 3 = 6. Bits above bit 8
         // are ignored.
         long bitmask = 0x07;
         long bitmask0 = bitmask << 3; // 0x38
         long bitmask1 = bitmask0 << 3; // 0x1C0

         long latch0 = latch & bitmask;
         long latch1 = (latch & bitmask0) >> 3;
         long latch2 = (latch & bitmask1) >> 6;

         return 2 * (latch0 + latch1 + latch2);
      }

      /// <summary>
      /// Reads a 3-bit field from bits 0-2 and 2-bit fields from bits 4-5 and 7-8; bits 3 and 6 are
      /// ignored.
      /// </summary>
      private double GetHighbandPathAttenValue(long latch)
      {
         long bitmask = 0x07;
         long bitmask1 = 0x30;
         long bitmask2 = 0x180;

         long latch0 = latch & bitmask;
         long latch1 = (latch & bitmask1) >> 4;
         long latch2 = (latch & bitmask2) >> 7;

         // Each 2-bit field adds (value - 1) * 5 only when it is 2 or 3, so 0 and 1 both add
         // nothing. Example: 0x1B3 gives fields 3, 3, 3, so 2 * 3 + 10 + 10 = 26.
         return 2 * (latch0) + ((latch1 >= 2) ? ((latch1 - 1) * 5) : 0) + ((latch2 >= 2) ? ((latch2 - 1) * 5) : 0);
      }

      protected int TotalAttenFreqs
      {
         get
         {
            if (!retrievedAttenInfo)
            {
               mDut.GetCalFrequenciesByOutputAttenuatorBand(FrequencyBandsByHwc,
                                                            ref mHwcByAttenBand,
                                                            ref mAttenCalFreqs,
                                                            ref mAttenResultFreqs,
                                                            ref mTotalAttenFreqs);
               retrievedAttenInfo = true;
            }

            return mTotalAttenFreqs;
         }
      }

      protected List<int> PathAttens
      {
         get
         {
            if (mPathAttens == null)
            {
               List<string> regexResults;
               ((ITBirdBaseAdjustment)mDut).GetCalArrayNamesMatchingExpression("MID: SWEPT_(AMPL|PHASE)_\\d+", out regexResults);
               // Sorts by the first run of digits in each name, ascending; Convert.ToInt16 throws
               // if that number exceeds 32767.
               regexResults.Sort(delegate(string a, string b)
               {
                  return Convert.ToInt16(Regex.Match(a, "\\d+").Value).CompareTo(Convert.ToInt16(Regex.Match(b, "\\d+").Value));
               });

               mPathAttens = new List<int>();
               // Reversing makes the order descending, so PathAttens lists the largest number
               // first.
               regexResults.Reverse();
               foreach (string result in regexResults)
               {
                  Match tempMatch = Regex.Match(result, @"\d+");
                  if(tempMatch.Success)
                  {
                     int tempAtten = Convert.ToInt32(tempMatch.Value);
                     // AMPL and PHASE arrays with the same number would otherwise add it twice, so
                     // each number appears once.
                     if(!mPathAttens.Contains(tempAtten))
                     {
                        mPathAttens.Add(tempAtten);
                     }
                  }
               }
            }

            return mPathAttens;
         }
      }

      protected List<double> ModBandByHwc
      {
         get
         {
            // Read once on first access; every later read returns the same list.
            if (mModBandByHwc == null)
               mModBandByHwc = GetCalArrayForRead("MID: HW_CONFIG_MOD_BAND");

            return mModBandByHwc;
         }
      }

      protected List<double> AttenBandByHwc
      {
         get
         {
            if (mAttenBandByHwc == null)
               mAttenBandByHwc = GetCalArrayForRead("MID: HW_CONFIG_TO_ATTEN");

            return mAttenBandByHwc;
         }
      }

      /// <summary>
      /// Browsable(false) keeps this property out of designer property grids.
      /// </summary>
      [Browsable(false)]
      public List<double> MultiplierByHwc
      {
         get
         {
            // Unlike the two properties above, this one is loaded with GetUpdatedArray rather than
            // GetCalArrayForRead.
            if (mMultiplierByHwc == null)
               mMultiplierByHwc = GetUpdatedArray("MID: HW_CONFIG_MULT", true);
            return mMultiplierByHwc;
         }
      }
      #endregion

      #region Methods
      protected override void UserAssemble()
      {
         // The base assembly runs first; the DUT is then resolved and stored both in mDut and in
         // the base Dut property, which the correction methods below also call.
         base.UserAssemble();
         mDut = (ITBirdAdjustment)SubmoduleService.GetSubmodule(this, "DUT", typeof(ITBirdAdjustment), true);
         Dut = mDut;
      }      

      /// <summary>
      /// Returns amplitude and phase corrections for one path attenuation, split into per-HWC lists
      /// keyed by the HWC's position in MID: SWEPT_PATH_INDICES. An HWC with no data for this
      /// attenuation gets no key.
      /// </summary>
      public void GetPathCorrectionData(int pathAttenuation,
         out Dictionary<int, List<double>> pathAmplCorrectionByHwc,
         out Dictionary<int, List<double>> pathPhaseCorrectionByHwc)
      {
         pathAmplCorrectionByHwc = new Dictionary<int, List<double>>();
         pathPhaseCorrectionByHwc = new Dictionary<int, List<double>>();

         // Get and update amplitude and phase corrections we are using this round
         List<double> pathCorrectionHwc, pathCorrectionIndices;
         List<double> pathAmplCorrectionByCalFreq = null;
         List<double> pathPhaseCorrectionByCalFreq = null;
         // Holds, for each HWC in order, the start index of its block within the flat
         // per-cal-frequency SWEPT arrays.
         pathCorrectionIndices = GetCalArrayForRead("MID: SWEPT_PATH_INDICES");
         pathCorrectionHwc = GetCalArrayForRead(Dut.GetSingleArrayNameMatchingExpression("OUTPUT_ATTEN_INDICES"));

         List<string> regexResults;
         ((ITBirdBaseAdjustment)mDut).GetCalArrayNamesMatchingExpression("MID: SWEPT_(AMPL|PHASE)_\\d+", out regexResults);

         // Picks the AMPL and the PHASE array whose first number equals pathAttenuation; if none
         // matches, both lists stay null and the slicing below throws, so callers must pass an
         // attenuation that has SWEPT arrays.
         foreach (string line in regexResults)
         {
            Match tempMatch = Regex.Match(line, @"\d+");
            if (tempMatch.Success)
            {
               int tempAtten = Convert.ToInt32(tempMatch.Value);
               if (tempAtten == pathAttenuation)
               {
                  if(line.Contains("AMPL"))
                     pathAmplCorrectionByCalFreq = GetUpdatedArray(line, true);
                  else
                     pathPhaseCorrectionByCalFreq = GetUpdatedArray(line, true);
               }
            }
         }

         // parse path correction data according to hardware config
         for (int i = 0; i < pathCorrectionIndices.Count; i++)
         {
            int hwcStartIndex = Convert.ToInt32(pathCorrectionIndices[i]);
            // Each block ends where the next HWC's block starts, and the last runs to the end of
            // the amplitude array. Example: indices 0, 3, 3, 7 with 10 values give HWC 0 values
            // 0-2, HWC 1 nothing, HWC 2 values 3-6 and HWC 3 values 7-9.
            int nextHwcStartIndex = (i < (pathCorrectionIndices.Count - 1)) ? Convert.ToInt32(pathCorrectionIndices[i + 1]) : pathAmplCorrectionByCalFreq.Count;

            if (hwcStartIndex == nextHwcStartIndex)
            {
               //this hardware config does not use this atten, no data to add, and try next hwc
               continue;
            }

            pathAmplCorrectionByHwc.Add(i, new List<double>());
            pathPhaseCorrectionByHwc.Add(i, new List<double>());

            // Phase is read at the same indices as amplitude, so the phase array must be at least
            // as long.
            for (int j = hwcStartIndex; j < nextHwcStartIndex; j++)
            {
               pathAmplCorrectionByHwc[i].Add(pathAmplCorrectionByCalFreq[j]);
               pathPhaseCorrectionByHwc[i].Add(pathPhaseCorrectionByCalFreq[j]);
            }
         }
      }

      /// <summary>
      /// Picks one HWC for each cal frequency of an attenuator band by walking that band's HWC list
      /// and comparing against the first cal frequency of each HWC.
      /// </summary>
      protected List<int> GetHwcForCalFreqs(int attenBand)
      {
         List<int> selectedHwcForAF = new List<int>();
         List<int> hwcList = HwcByAttenBand[attenBand];
         int hwcResult = -1;
         // Kept across frequencies, so the scan for each frequency resumes at the list position
         // where the previous scan stopped.
         int defaultIndex = 0;

         foreach (double frequency in AttenCalFreqs[attenBand])
         {
            // With a single HWC in the band, every frequency maps to it and no search is done.
            if (hwcList.Count > 1)
            {
               for (int j = defaultIndex; j < hwcList.Count; j++)
               {
                  try
                  {
                     // Only HWCs that have cal frequencies and include frequency mode 0 or 1 are
                     // considered; a missing key throws and the empty catch skips that entry.
                     if (CalFreqsByHwc.ContainsKey(hwcList[j]) &&
                        (FrequencyModesByHwc[hwcList[j]].Contains(0) || FrequencyModesByHwc[hwcList[j]].Contains(1)))
                     {
                        hwcResult = hwcList[j];
                        if (CalFreqsByHwc[hwcList[j]][0] > frequency)
                        {
                           // The first considered HWC whose first cal frequency is above the
                           // target ends the search, and the result is that HWC number minus one.
                           // Example: list 2, 3, 4 starting at 1, 3 and 6 GHz; for 4 GHz, HWC 4
                           // stops the scan and 3 is chosen.
                           hwcResult--;
                           defaultIndex = j;
                           break;
                        }
                     }
                  }
                  catch { }
               }
            }
            else
               hwcResult = hwcList[0];

            // If no HWC stops the scan, the last considered one is kept; if none is considered,
            // the value from the previous frequency, or -1 for the first, is reused.
            selectedHwcForAF.Add(hwcResult);
         }

         return selectedHwcForAF;
      }

      /// <summary>
      /// Combines electronic and mechanical output-attenuator corrections into amplitude and phase
      /// lists keyed by position in the OUTPUT_ATTEN_INDICES array, with a matching override table
      /// taking precedence.
      /// </summary>
      public void GetOutputAttenCorrectionData(int electronicAttenuation,
         int mechanicalAttenuation,
         out Dictionary<int, List<double>> attenAmplCorrectionByAttenBand,
         out Dictionary<int, List<double>> attenPhaseCorrectionByAttenBand)
      {
         attenAmplCorrectionByAttenBand = new Dictionary<int, List<double>>();
         attenPhaseCorrectionByAttenBand = new Dictionary<int, List<double>>();

         List<double> outputAttenCorrectionAmplByCalFreq = null;
         List<double> outputAttenCorrectionPhaseByCalFreq = null;
         List<double> outputAttenCorrectionAmplByCalFreq2 = null;
         List<double> outputAttenCorrectionPhaseByCalFreq2 = null;

         List<double> mechAttenOverride = GetCalArrayForRead(Dut.GetSingleArrayNameMatchingExpression("MECH_ATTEN_OVERRIDE"));
         List<double> elecAttenOverride = GetCalArrayForRead(Dut.GetSingleArrayNameMatchingExpression("ELEC_ATTEN_OVERRIDE"));

         int overrideIndex = -1;
         // Searches the override pairs for this exact mechanical and electronic setting; both
         // arrays are read at the same index, so they must be equally long.
         for (int i = 0; i < mechAttenOverride.Count; i++)
         {
            if (mechAttenOverride[i] == mechanicalAttenuation && elecAttenOverride[i] == electronicAttenuation)
            {
               overrideIndex = i;
               break;
            }
         }

         // An override match uses the OVERRIDE arrays whose index is formatted to two digits (3
         // becomes OVERRIDE_03) in place of the separate electronic and mechanical arrays.
         if (overrideIndex >= 0)
         {
            List<string> regexResults;
            ((ITBirdBaseAdjustment)mDut).GetCalArrayNamesMatchingExpression(string.Format(@".*OVERRIDE_{0:00}", overrideIndex), out regexResults);

            foreach (string line in regexResults)
            {
               if (line.Contains("AMPL"))
                  outputAttenCorrectionAmplByCalFreq = GetUpdatedArray(line, true);
               else
                  outputAttenCorrectionPhaseByCalFreq = GetUpdatedArray(line, true);
            }

            // The second pair is filled with zeros so the summation below adds nothing to the
            // override values.
            outputAttenCorrectionAmplByCalFreq2 = Apa.ArrayMath.Zeros(outputAttenCorrectionAmplByCalFreq.Count);
            outputAttenCorrectionPhaseByCalFreq2 = Apa.ArrayMath.Zeros(outputAttenCorrectionPhaseByCalFreq.Count);
         }
         else
         {
            List<string> regexResults;
            ((ITBirdBaseAdjustment)mDut).GetCalArrayNamesMatchingExpression(".*OUTPUT_ATTEN.*(MECH|ELEC)_\\d", out regexResults);

            // Without an override, the first number in each OUTPUT_ATTEN name selects it: ELEC
            // arrays must match electronicAttenuation and fill the first pair, the others must
            // match mechanicalAttenuation and fill the second pair.
            foreach (string line in regexResults)
            {
               Match tempMatch = Regex.Match(line, @"\d+");
               if (tempMatch.Success)
               {
                  int tempAtten = Convert.ToInt32(tempMatch.Value);
                  if (line.Contains("ELEC"))
	               {
	                  if(tempAtten == electronicAttenuation)
				         {
				            if(line.Contains("AMPL"))
					            outputAttenCorrectionAmplByCalFreq = GetUpdatedArray(line, true);
				            else
					            outputAttenCorrectionPhaseByCalFreq = GetUpdatedArray(line, true);
				         }
	               }
	               else
	               {
	                  if(tempAtten == mechanicalAttenuation)
				         {
				            if(line.Contains("AMPL"))
					            outputAttenCorrectionAmplByCalFreq2 = GetUpdatedArray(line, true);
				            else
					            outputAttenCorrectionPhaseByCalFreq2 = GetUpdatedArray(line, true);
				         }
	               }
               }
            }
         }

         // Start indices per HWC into the flat correction arrays, sliced the same way as in
         // GetPathCorrectionData.
         List<double> outputAttenCorrectionIndices = GetCalArrayForRead(Dut.GetSingleArrayNameMatchingExpression("OUTPUT_ATTEN_INDICES"));
         // parse path correction data according to hardware config
         for (int i = 0; i < outputAttenCorrectionIndices.Count; i++)
         {
            int hwcStartIndex = Convert.ToInt32(outputAttenCorrectionIndices[i]);
            // The last block ends at the length of the first amplitude array; if no matching
            // arrays were found the lists are null and this throws.
            int nextHwcStartIndex = (i < (outputAttenCorrectionIndices.Count - 1)) ? Convert.ToInt32(outputAttenCorrectionIndices[i + 1]) : outputAttenCorrectionAmplByCalFreq.Count;

            if (hwcStartIndex == nextHwcStartIndex)
            {
               //this hardware config does not use this atten, no data to add, and try next hwc
               continue;
            }

            attenAmplCorrectionByAttenBand.Add(i, new List<double>());
            attenPhaseCorrectionByAttenBand.Add(i, new List<double>());

            for (int j = hwcStartIndex; j < nextHwcStartIndex; j++)
            {
               // Electronic and mechanical corrections add element by element; for example 0.4 and
               // 0.25 at the same index give 0.65.
               attenAmplCorrectionByAttenBand[i].Add(outputAttenCorrectionAmplByCalFreq[j] + outputAttenCorrectionAmplByCalFreq2[j]);
               attenPhaseCorrectionByAttenBand[i].Add(outputAttenCorrectionPhaseByCalFreq[j] + outputAttenCorrectionPhaseByCalFreq2[j]);
            }
         }
      }

      /// <summary>
      /// Sends frequency band and mode for a hardware configuration, using the first entry of each
      /// per-HWC list.
      /// </summary>
      protected void SetHwc(int hwcToSet)
      {
         // Repeated calls with the same HWC skip the DUT commands; the cached value only tracks
         // changes made through this method.
         if (hwcToSet != mLastHardwareConfig)
         {
            mLastHardwareConfig = hwcToSet;
            ((ITBirdBaseAdjustment)mDut).FreqBandSet(FrequencyBandsByHwc[hwcToSet][0]);
            ((ITBirdBaseAdjustment)mDut).FreqModeSet(FrequencyModesByHwc[hwcToSet][0].ToString());
         }
      }

      /// <summary>
      /// Selects the HWC first so band and mode are set before the frequency; the DUT takes MHz, so
      /// 2.5e9 Hz is sent as 2500.
      /// </summary>
      protected virtual void SetFrequency(double frequency_Hz, int hwc)
      {
         SetHwc(hwc);
         ((ITBirdBaseAdjustment)mDut).Frequency_MHz = frequency_Hz / 1e6;
      }
      #endregion
   }
}
