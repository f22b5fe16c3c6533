using System;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.MeasurementDrivers.Interfaces;
using Agilent.CalTest.TBirdCalibration.Measurements;
using System.Globalization;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.TBirdCalibration.Utilities
{
    public class TBirdCalUtils
    {
        static public bool writeLogfileHeader(TBird1AdjustmentBase measurement)
        {
            return true;

        }

        static public bool writeLogfileFooter(TBird1AdjustmentBase measurement, PrimaryOutcome passStatus)
        {
            return true;

        }

        /// <summary>
        /// Maps true to Pass and false to Fail so both overloads return the same way.
        /// </summary>
        static public bool writeLogfileFooter(TBird1AdjustmentBase measurement, bool passStatus)
        {
            PrimaryOutcome result;
            if (passStatus == true)
                result = PrimaryOutcome.Pass;
            else
                result = PrimaryOutcome.Fail;

            return writeLogfileFooter(measurement, result);

        }


        /// <summary>
        /// copies a section of a string indexed from startIndex to stopIndex
        /// </summary>
        /// <param name="inputString"></param>
        /// <param name="startIndex"></param>
        /// <param name="stopIndex"></param>
        /// <param name="outputString"></param>
        static void grabSubstring(string inputString, int startIndex, int stopIndex, out string outputString)
        {
            // A stop index past the end is clamped to the string length. A start index equal to
            // the length yields an empty string; a start index above the stop index still throws.
            if (stopIndex > inputString.Length)
            {
                stopIndex = inputString.Length;
            }

            if (startIndex <= inputString.Length)
            {
                outputString = inputString.Substring(startIndex, stopIndex - startIndex);
            }
            else
            {
                outputString = "";
            }

        }

        /// <summary>
        /// Reads the errors in the UXG and logs them.
        /// returns whether any errors were found.
        /// </summary>
        /// <param name="dut"></param>
        /// <returns>bool errorsFound</returns>
        static public bool checkInstErrors (ITBirdAdjustment dut)
        {
            string inpString = "";
            string logString = "";
            const string noErrorString = "+0,No error";
            bool errorsFound = false;

            int currentErrorCount = 0;
            int loopLimit = 30;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityMedium, "Checking Instrument Errors.");

            dut.WriteDevice("SYST:ERR:COUN?");
            inpString = dut.ReadDevice();
            
            // The count reply is parsed with the invariant culture; a non-numeric reply throws
            // here instead of being treated as zero.
            if (Convert.ToInt32(inpString, CultureInfo.InvariantCulture) > 0) //If the error count was greater than 0.
                errorsFound = true;

            inpString = getInstError(dut); //Get the first error in the queue.

            // The loop stops on the no-error reply or after 30 reads, so a queue that never
            // empties cannot hang the step. If the count was zero the first error read is still
            // issued but nothing is logged.
            while (errorsFound && inpString != noErrorString && currentErrorCount < loopLimit) //If errors were found and the error string is not "No Error".
            {
                currentErrorCount += 1;

                // Produces lines such as "Error  3: <reply>", the count padded to two characters.
                logString = string.Format("{0}{1,2:d}{2}{3}", "Error ", currentErrorCount, ": ", inpString);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityDebug, logString);


                inpString = getInstError(dut); //Get the next error.
            }//End While

            if (!errorsFound)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VerbosityMedium, "No Instrument Errors Found.");
            }

            return errorsFound;
        }//End checkInstErrors.

        /// <summary>
        /// Reads an error from the UXG and returns it as a string.
        /// </summary>
        /// <param name="dut"></param>
        /// <returns></returns>
        static public string getInstError(ITBirdAdjustment dut)
        {
            dut.WriteDevice("SYST:ERR?");
            return dut.ReadDevice();

        }

        /// <summary>
        /// Returns whether bit bitNumber (zero-based) of decimalNumber is set, by rebuilding the
        /// number from the highest power of two downward.
        /// </summary>
        static bool checkBit(int decimalNumber, int bitNumber)
        {
            int bitIndex = 0;
            int binaryRef = 1;
            int remainder = 0;
            bool result = false;

            // Finds a power of two above decimalNumber and at least one position above bitNumber,
            // so the descent below passes the requested bit. Example: 5 and bit 2 stop at
            // binaryRef 8, bitIndex 3.
            if (decimalNumber > 0)
            {
                do
                {
                    binaryRef = binaryRef * 2;
                    bitIndex++;

                } while (binaryRef <= decimalNumber || (bitIndex + 1) < bitNumber);
            }

            //construct the number in binary
            remainder = decimalNumber;
            // Subtracting each power of two that fits leaves the bits set; for 5 this takes 4 at
            // bit 2, skips 2, and stops once bit 2 has been checked.
            do
            {
                binaryRef = binaryRef / 2;
                bitIndex--;

                if (remainder >= binaryRef)
                {
                    remainder = remainder - binaryRef;

                    //fetch the value of the bit in question.
                    if (bitIndex == bitNumber)
                    {
                        result = true;
                    }

                }


            } while (bitIndex >= bitNumber);


            return result;

        }//End checkBit
    }

}
