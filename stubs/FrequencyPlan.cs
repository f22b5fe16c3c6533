// Stand-in (part of the driver stand-in of Drivers.cs, not the vendor's code): the five frequency-plan
// members of ITBirdAdjustment, worked out from the cal arrays that Cal Array Default (operation 100) writes.
// The arrays are read through the driver's own CalArrayRead and catalog members:
//   MID: FREQ_BAND_LOW / MID: FREQ_BAND_HIGH    band b covers [LOW[b], HIGH[b]] (Hz)
//   MID: FREQ_BAND_TO_HW_MODE_n                 element b: the hardware configuration (hwc) used in frequency
//                                               mode n at band b (a negative value: none)
//   MID: SWEPT_PATH_FREQ_START / _INDICES / MID: SWEPT_PATH_FREQ
//                                               per hwc: first cal frequency (-1: hwc not used) and the index
//                                               of its first frequency in SWEPT_PATH_FREQ (Hz)
//   MID: HW_CONFIG_TO_ATTEN                     element hwc: the output attenuator band of the hwc
//   ..OUTPUT_ATTEN_FREQ_START / _INDICES / ..OUTPUT_ATTEN_FREQ
//                                               the same per output attenuator band
// A "switch path" here is a frequency band. A hwc's cal frequencies and result frequencies are the same
// list: its slice of SWEPT_PATH_FREQ. The frequency range of a set of bands runs from the lowest band low
// in whole steps up to the band high (not beyond). The stand-in has no model of the electronic attenuator:
// the minElecIn / minElecOut outputs are 0.

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Agilent.Etms.DutDrivers.SS
{
    public partial class TBirdDutDriver
    {
        #region Frequency plan

        public void GetCalFrequenciesByHwc(ref Dictionary<int, List<int>> frequencyModesByHwc,
            ref Dictionary<int, List<int>> frequencyBandsByHwc,
            ref Dictionary<int, Dictionary<int, int>> hwcByFrequencyModeAndBand,
            ref Dictionary<int, List<double>> calFreqsByHwc,
            ref Dictionary<int, List<double>> resultFreqsByHwc,
            ref int totalPathCalFrequencies)
        {
            Dictionary<string, List<double>> hwcToFreqModes = ReadHwModeArrays();

            Dictionary<int, List<int>> freqModeToHwc;
            Dictionary<int, List<int>> switchPathToHwc;
            Dictionary<int, Dictionary<int, int>> hwcToSwPath;
            GetFrequencyModesAndBandByHwc(hwcToFreqModes, out freqModeToHwc, out switchPathToHwc, out hwcToSwPath);

            // hwc -> modes, hwc -> bands, mode -> (band -> hwc)
            frequencyModesByHwc = new Dictionary<int, List<int>>();
            frequencyBandsByHwc = new Dictionary<int, List<int>>();
            hwcByFrequencyModeAndBand = new Dictionary<int, Dictionary<int, int>>();
            foreach (KeyValuePair<int, Dictionary<int, int>> hwc in hwcToSwPath)
            {
                frequencyBandsByHwc.Add(hwc.Key, new List<int>(switchPathToHwc[hwc.Key]));
                frequencyModesByHwc.Add(hwc.Key, new List<int>());
            }
            foreach (KeyValuePair<string, List<double>> modeArray in hwcToFreqModes)
            {
                int mode = FrequencyModeOf(modeArray.Key);
                for (int band = 0; band < modeArray.Value.Count; band++)
                {
                    int hwc = Convert.ToInt32(modeArray.Value[band]);
                    if (hwc < 0)
                        continue;
                    if (!frequencyModesByHwc[hwc].Contains(mode))
                        frequencyModesByHwc[hwc].Add(mode);
                    if (!hwcByFrequencyModeAndBand.ContainsKey(mode))
                        hwcByFrequencyModeAndBand.Add(mode, new Dictionary<int, int>());
                    hwcByFrequencyModeAndBand[mode][band] = hwc;
                }
            }
            foreach (List<int> modes in frequencyModesByHwc.Values)
                modes.Sort();

            // Each used hwc's slice of the swept path frequencies
            List<double> freqStart = CalArrayRead("MID: SWEPT_PATH_FREQ_START");
            List<double> indices = CalArrayRead("MID: SWEPT_PATH_INDICES");
            List<double> freqs = CalArrayRead("MID: SWEPT_PATH_FREQ");

            FillSlices(freqStart, indices, freqs, frequencyModesByHwc, out calFreqsByHwc, out resultFreqsByHwc);
            totalPathCalFrequencies = freqs.Count;
        }

        public void GetCalFrequenciesByOutputAttenuatorBand(Dictionary<int, List<int>> frequencyBandsByHwc,
            ref Dictionary<int, List<int>> hwcByAttenBand,
            ref Dictionary<int, List<double>> attenCalFreqs,
            ref Dictionary<int, List<double>> attenResultFreqs,
            ref int totalAttenFreqs)
        {
            // atten band -> the used hwcs in it, ascending
            List<double> attenBandByHwc = CalArrayRead("MID: HW_CONFIG_TO_ATTEN");
            hwcByAttenBand = new Dictionary<int, List<int>>();
            for (int hwc = 0; hwc < attenBandByHwc.Count; hwc++)
            {
                if (!frequencyBandsByHwc.ContainsKey(hwc))
                    continue;
                int attenBand = Convert.ToInt32(attenBandByHwc[hwc]);
                if (!hwcByAttenBand.ContainsKey(attenBand))
                    hwcByAttenBand.Add(attenBand, new List<int>());
                hwcByAttenBand[attenBand].Add(hwc);
            }

            // Each atten band's slice of the output attenuator frequencies
            List<double> freqStart = CalArrayRead(GetSingleArrayNameMatchingExpression("OUTPUT_ATTEN_FREQ_START"));
            List<double> indices = CalArrayRead(GetSingleArrayNameMatchingExpression("OUTPUT_ATTEN_INDICES"));
            List<double> freqs = CalArrayRead(GetSingleArrayNameMatchingExpression(@"OUTPUT_ATTEN_FREQ\b"));

            FillSlices(freqStart, indices, freqs, hwcByAttenBand, out attenCalFreqs, out attenResultFreqs);
            totalAttenFreqs = freqs.Count;
        }

        public void GetCalFreqsForHwc(List<double> bandLow, List<double> bandHigh, List<int> freqBands, double freqStep,
            out double minElecIn, out double minElecOut, out long startFreq, out long stopFreq)
        {
            minElecIn = 0;
            minElecOut = 0;
            FrequencyRange(bandLow, bandHigh, freqBands, freqStep, out startFreq, out stopFreq);
        }

        public void GetFrequencyModesAndBandByHwc(Dictionary<string, List<double>> hwcToFreqModes,
            out Dictionary<int, List<int>> freqModeToHwc,
            out Dictionary<int, List<int>> switchPathToHwc,
            out Dictionary<int, Dictionary<int, int>> hwcToSwPath)
        {
            // mode -> hwcs; hwc -> bands; hwc -> (band -> lowest mode using it there)
            freqModeToHwc = new Dictionary<int, List<int>>();
            switchPathToHwc = new Dictionary<int, List<int>>();
            hwcToSwPath = new Dictionary<int, Dictionary<int, int>>();

            foreach (KeyValuePair<string, List<double>> modeArray in hwcToFreqModes)
            {
                int mode = FrequencyModeOf(modeArray.Key);
                for (int band = 0; band < modeArray.Value.Count; band++)
                {
                    int hwc = Convert.ToInt32(modeArray.Value[band]);
                    if (hwc < 0)
                        continue;

                    if (!freqModeToHwc.ContainsKey(mode))
                        freqModeToHwc.Add(mode, new List<int>());
                    if (!freqModeToHwc[mode].Contains(hwc))
                        freqModeToHwc[mode].Add(hwc);

                    if (!switchPathToHwc.ContainsKey(hwc))
                        switchPathToHwc.Add(hwc, new List<int>());
                    if (!switchPathToHwc[hwc].Contains(band))
                        switchPathToHwc[hwc].Add(band);

                    if (!hwcToSwPath.ContainsKey(hwc))
                        hwcToSwPath.Add(hwc, new Dictionary<int, int>());
                    if (!hwcToSwPath[hwc].ContainsKey(band) || (mode < hwcToSwPath[hwc][band]))
                        hwcToSwPath[hwc][band] = mode;
                }
            }

            foreach (List<int> hwcs in freqModeToHwc.Values)
                hwcs.Sort();
            foreach (List<int> bands in switchPathToHwc.Values)
                bands.Sort();
        }

        public void GetCalFrequenciesforAttenBand(Dictionary<int, List<int>> hwcToFreq, List<double> freqBandLow, List<double> freqBandHigh,
            Dictionary<int, List<int>> switchPathToHwc, int attenBand, double freqStep,
            out double minElecIn, out double minElecOut, out long attenFreqStart, out long attenFreqEnd)
        {
            // The bands of every used hwc of the atten band
            List<int> bands = new List<int>();
            List<int> hwcs;
            if (hwcToFreq.TryGetValue(attenBand, out hwcs))
            {
                foreach (int hwc in hwcs)
                {
                    List<int> hwcBands;
                    if (!switchPathToHwc.TryGetValue(hwc, out hwcBands))
                        continue;
                    foreach (int band in hwcBands)
                        if (!bands.Contains(band))
                            bands.Add(band);
                }
            }

            minElecIn = 0;
            minElecOut = 0;
            FrequencyRange(freqBandLow, freqBandHigh, bands, freqStep, out attenFreqStart, out attenFreqEnd);
        }

        /// <summary>
        /// From the lowest band low to the last whole step that stays within the highest band high;
        /// -1 and -1 when no band is given.
        /// </summary>
        private static void FrequencyRange(List<double> bandLow, List<double> bandHigh, List<int> bands, double freqStep,
            out long startFreq, out long stopFreq)
        {
            if (bands.Count == 0)
            {
                startFreq = -1;
                stopFreq = -1;
                return;
            }

            double low = double.MaxValue;
            double high = double.MinValue;
            foreach (int band in bands)
            {
                low = Math.Min(low, bandLow[band]);
                high = Math.Max(high, bandHigh[band]);
            }

            startFreq = Convert.ToInt64(low);
            long step = Convert.ToInt64(freqStep);
            long span = Convert.ToInt64(high) - startFreq;
            stopFreq = ((step > 0) && (span > 0)) ? startFreq + (span / step) * step : startFreq;
        }

        /// <summary>The MID: FREQ_BAND_TO_HW_MODE_n arrays by name, in catalog order.</summary>
        private Dictionary<string, List<double>> ReadHwModeArrays()
        {
            Dictionary<string, List<double>> hwcToFreqModes = new Dictionary<string, List<double>>();
            List<string> names;
            GetCalArrayNamesMatchingExpression(".*HW_MODE.*", out names);
            foreach (string name in names)
                hwcToFreqModes.Add(name, CalArrayRead(name));
            return hwcToFreqModes;
        }

        /// <summary>The n of a ..._HW_MODE_n name.</summary>
        private static int FrequencyModeOf(string arrayName)
        {
            return Convert.ToInt32(Regex.Match(arrayName, @"(\d+)\s*$").Groups[1].Value);
        }

        /// <summary>
        /// Each entry's slice of <paramref name="freqs"/> as its cal frequencies and (a copy) its result
        /// frequencies; an entry not used (negative start), not in <paramref name="used"/> or with no
        /// frequencies is left out.
        /// </summary>
        private static void FillSlices(List<double> freqStart, List<double> indices, List<double> freqs, Dictionary<int, List<int>> used,
            out Dictionary<int, List<double>> calFreqs, out Dictionary<int, List<double>> resultFreqs)
        {
            calFreqs = new Dictionary<int, List<double>>();
            resultFreqs = new Dictionary<int, List<double>>();
            for (int entry = 0; entry < indices.Count; entry++)
            {
                if ((entry < freqStart.Count) && (freqStart[entry] < 0))
                    continue;
                if (!used.ContainsKey(entry))
                    continue;
                List<double> slice = Slice(freqs, indices, entry);
                if (slice.Count == 0)
                    continue;
                calFreqs.Add(entry, slice);
                resultFreqs.Add(entry, new List<double>(slice));
            }
        }

        /// <summary>Entry <paramref name="index"/>'s slice of <paramref name="values"/>: from its start index to the next one.</summary>
        private static List<double> Slice(List<double> values, List<double> startIndices, int index)
        {
            int start = Convert.ToInt32(startIndices[index]);
            int end = (index < startIndices.Count - 1) ? Convert.ToInt32(startIndices[index + 1]) : values.Count;
            end = Math.Min(end, values.Count);
            List<double> slice = new List<double>();
            for (int i = start; i < end; i++)
                slice.Add(values[i]);
            return slice;
        }

        #endregion
    }
}
