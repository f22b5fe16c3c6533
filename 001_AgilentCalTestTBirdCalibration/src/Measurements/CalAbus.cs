/*
 * Calibrates the analog-bus ADC gain and offset arrays of each selected board on the device under
 * test. UserRun first rebuilds ten index-aligned lists, one entry per board, through
 * AddAbusCalParams, filtered by BoardsToCal and, for some boards, by hardware ID, options or a
 * card query. For each board it then resets the arrays to identity, reads a ground node to derive
 * the offset, writes the nominal gain and that offset, and checks a reference node against its
 * expected voltage. Each phase is skipped once AbortRequested is set, and UserSetup and
 * UserCleanup bracket the run with CalibrationBegin and CalibrationEnd.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.Math;


namespace Agilent.CalTest.TBirdCalibration.Measurements
{
	[DesignerCategory("Code")]
	[CalTestAlgorithm(101, "ABUS Calibration", OperationTypeEnum.Automatic, OperationRecoverTypeEnum.RecoverAtFailure)]

	public class CalAbus : TBird1AdjustmentBase
	{
		/// <summary>
		/// Each named member is a single bit so selections combine with bitwise OR; All sets every
		/// bit, so each board check in UserRun succeeds.
		/// </summary>
		[Flags]
		public enum Boards : ulong
		{
			ReferenceMain			= 1UL << 0,
			ReferenceMezzanine		= 1UL << 1,
			Dac						= 1UL << 2,
			AgileCleanup			= 1UL << 4,
			RfDeck					= 1UL << 5,
			LowbandModule			= 1UL << 7,
			_20GhzMultiplier		= 1UL << 8,
			AgileModFilter			= 1UL << 9,
			_40GhzDoubler			= 1UL << 10,
			HighBandDetector		= 1UL << 11,
			ElectronicAttenuator	= 1UL << 12,
			Infrastructure			= 1UL << 13,
			PowerSupplyInterface	= 1UL << 14,
			RearPanelBoard			= 1UL << 15,
			All						= 0xFFFFFFFFFFFFFFFF,
		}

		/// <summary>
		/// Defaults to All, so every board branch in UserRun is considered unless a caller narrows
		/// the selection.
		/// </summary>
		private Boards mBoardsToCal = Boards.All;

		/// <summary>
		/// Read only while UserRun builds its board lists, so changing it mid-run has no effect on
		/// the current pass.
		/// </summary>
		public Boards BoardsToCal
		{
            get { return mBoardsToCal; }
			set { mBoardsToCal = value; }
		}

		/// <summary>
		/// These ten lists are parallel: index i describes the same board in every list, and only
		/// AddAbusCalParams appends to them, which keeps their lengths equal.
		/// </summary>
		private List<string> mBoardNames = new List<string>();
		private List<string> mCalArrayGainNames = new List<string>();
		private List<string> mCalArrayOffsetNames = new List<string>();
		/// <summary>
		/// Positions inside the gain and offset arrays that belong to the board; every call in
		/// UserRun passes the single index 0.
		/// </summary>
		private List<int[]> mCalArrayElements = new List<int[]>();
		private List<string> mRefAbus = new List<string>();
		private List<string> mGroundAbus = new List<string>();
		private List<double> mRefAbusVoltages = new List<double>();
		private List<double> mNominalGain = new List<double>();
		private List<double> mNominalOffset = new List<double>();
		/// <summary>
		/// A value of 1.0 selects the plain offset formula and check; any other value switches both
		/// to the mux-adjusted forms.
		/// </summary>
		private List<double> mMuxGainValue = new List<double>();

		public CalAbus(System.ComponentModel.IContainer container) : base(container)
		{
		}
		public CalAbus()
		{
		}


		/// <summary>
		/// The base setup runs before CalibrationBegin, the mirror of the order in UserCleanup.
		/// </summary>
		protected override void UserSetup()
		{
			base.UserSetup();

			CalibrationBegin();
		}
		/// <summary>
		/// Presets the adjustments and ends calibration before the base cleanup, undoing the setup
		/// order.
		/// </summary>
		protected override void UserCleanup()
		{
			Dut.AdjustmentPreset();
			CalibrationEnd();

			base.UserCleanup();
		}


		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			bool passed = true;

			// Emptying the lists first stops a repeated run from calibrating boards twice.
			ClearAbusCalParams();

			// Add device specific parameters

			// Reference Abus - Needs to be before DAC
			if ((BoardsToCal & Boards.ReferenceMain) == Boards.ReferenceMain)
            {
                // Arguments are board name, gain and offset array names, array indices, reference
                // node, ground node, expected reference volts, nominal gain, nominal offset and
                // mux gain.
                AddAbusCalParams("Reference", "REF: ADC_GAIN", "REF: ADC_OFFSET", new int[] { 0 }, "REF: +5V_REG", "REF: ACOM", 5.0, 4.8007116317749, -2.5, 1.0);
            }
			if ((BoardsToCal & Boards.ReferenceMezzanine) == Boards.ReferenceMezzanine)
            {
                AddAbusCalParams("Ref Mezzanine", "REFM: ADC_GAIN", "REFM: ADC_OFFSET", new int[] { 0 }, "REFM: +5V_REF", "REFM: ACOM", 5.0, 4.8007116317749, -2.5, 1.0);
            }

            // DAC (U4)
			if ((BoardsToCal & Boards.Dac) == Boards.Dac)
            {
                AddAbusCalParams("DAC Board 0", "DAC: ADC_GAIN", "DAC: ADC_OFFSET", new int[] { 0 }, "DAC: +1.0V", "DAC: DCOM_2", 1.0, 1.0, 0.0, 1.0);
            }

            // Agile Cleanup (N5180)
			if ((BoardsToCal & Boards.AgileCleanup) == Boards.AgileCleanup)
            {
                // A hardware ID below 3 gets nominal gain 1 and offset 0; 3 or higher gets
                // 4.8007116317749 and -2.5. Any exception, such as a non-numeric ID in
                // Convert.ToInt32, is swallowed, and the board is then left out of the run.
                try
                {
                    if (Convert.ToInt32(Dut.ModuleHWID("ACL")) < 3)
                    {
                        AddAbusCalParams("Agile Cleanup Loop 0", "ACL: ADC_GAIN", "ACL: ADC_OFFSET", new int[] { 0 }, "ACL: +10V_REF", "ACL: ACOM_1", 10.0, 1.0, 0.0, 1.0);
                    }
                    else
                    {
                        AddAbusCalParams("Agile Cleanup Loop 0", "ACL: ADC_GAIN", "ACL: ADC_OFFSET", new int[] { 0 }, "ACL: +10V_REF", "ACL: ACOM_1", 10.0, 4.8007116317749, -2.5, 1.0);
                    }
                }
                catch
                {
                }
            }

            // RF Deck (N5181)
			if ((BoardsToCal & Boards.RfDeck) == Boards.RfDeck)
            {
                AddAbusCalParams("RF Deck", "MID: ADC_GAIN", "MID: ADC_OFFSET", new int[] { 0 }, "MID: +1.0V", "MID: DCOM", 1.0, 4.375, -2.57142853736877,1.0);
            }

            // Low band module (N5182)
			if ((BoardsToCal & Boards.LowbandModule) == Boards.LowbandModule)
            {
                AddAbusCalParams("Low Band Module", "LBM: ADC_GAIN", "LBM: ADC_OFFSET", new int[] { 0 }, "LBM: +2.5VS_F", "LBM: ACOM_1", 2.5, 4.375, -2.57142853736877, 1.0);
            }

            // 20GHz Multiplier (N5183)
			if ((BoardsToCal & Boards._20GhzMultiplier) == Boards._20GhzMultiplier)
            {
                AddAbusCalParams("20GHz Multiplier", "M20X: ADC_GAIN", "M20X: ADC_OFFSET", new int[] { 0 }, "M20X: -13V_REG", "M20X: ACOM", -13.0, 4.375, -2.571428537368771, 1.0);
            }

            // Agile Mod Filter (N5184)
			if ((BoardsToCal & Boards.AgileModFilter) == Boards.AgileModFilter)
            {
                AddAbusCalParams("Agile Mod Filter", "AMF: ADC_GAIN", "AMF: ADC_OFFSET", new int[] { 0 }, "AMF: -13V_REG", "AMF: ACOM", -13.0, 4.375, -2.571428537368771, 1.0);
            }

            // High band detector (N5186)
			if ((BoardsToCal & Boards.HighBandDetector) == Boards.HighBandDetector)
            {
                AddAbusCalParams("High Band Detector", "HBD: ADC_GAIN", "HBD: ADC_OFFSET", new int[] { 0 }, "HBD: +3.3VAF", "HBD: ACOM", 3.3, 4.375, -2.57142853736877, 1.0);
            }

            // EAT
			if ((BoardsToCal & Boards.ElectronicAttenuator) == Boards.ElectronicAttenuator)
            {
                // The board is listed only when the card-data query returns non-empty text.
                if (Dut.QueryDevice("serv:prod:card:data? \"EAT\"") != "")
                {
                    AddAbusCalParams("Electronic Attenuator", "EAT: ADC_GAIN", "EAT: ADC_OFFSET", new int[] { 0 }, "EAT: +12V", "EAT: ACOM", 12.0, 4.375, -2.57142853736877, 1.0);
                }
            }
           
            // IM (N5185)
			if ((BoardsToCal & Boards.Infrastructure) == Boards.Infrastructure)
            {
                AddAbusCalParams("Infrastructure", "INF: ADC_GAIN", "INF: ADC_OFFSET", new int[] { 0 }, "INF: +1.2VD", "INF: ACOM", 1.2, 1.0, 0.0, 1.0);
            }

            // PSI
			if ((BoardsToCal & Boards.PowerSupplyInterface) == Boards.PowerSupplyInterface)
            {
                AddAbusCalParams("Power Supply Interface", "PSI: ADC_GAIN", "PSI: ADC_OFFSET", new int[] { 0 }, "PSI: +5VA", "PSI: ACOM", 5.0, 1.0, 0.0, 1.0);
            }

            // Rear Panel Board
			if ((BoardsToCal & Boards.RearPanelBoard) == Boards.RearPanelBoard)
            {
                try
                {
                    // Listed only with option CC3, and exceptions are swallowed. The same node
                    // serves as both reference and ground, and its mux gain of 2.0 selects the
                    // mux-adjusted offset branch.
                    if (Dut.Options.Contains("CC3"))
                    {
                        AddAbusCalParams("Rear Panel Board", "RPL: ADC_GAIN", "RPL: ADC_OFFSET", new int[] { 0 }, "RPL: ABUS_VREF_P", "RPL: ABUS_VREF_P", 1.25, 1.0, 1.25, 2.0);
                    }
                }
                catch
                {
                }
            }

			// Calibrate each board
			SetProgressBarTotalSteps(mBoardNames.Count);

			// One progress step per board; a board goes through reset, offset, gain-and-verify and
			// commit phases in that order.
			for (int boardIndex = 0;  boardIndex < mBoardNames.Count;  ++boardIndex)
			{
				List<double> calArrayGainValues = null;
				List<double> calArrayOffsetValues = null;
				bool boardPassed = true;

				if (!AbortRequested)
				{
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, string.Format("\nCalibrating \"{0}\"", mBoardNames[boardIndex]));

					calArrayGainValues = GetCalArrayForReadWrite(mCalArrayGainNames[boardIndex]);
					calArrayOffsetValues = GetCalArrayForReadWrite(mCalArrayOffsetNames[boardIndex]);

					// Identity gain and zero offset make the following ground reading the raw,
					// uncorrected ADC value.
					for (int calIndex=0;  calIndex < mCalArrayElements[boardIndex].Length;  ++calIndex)
					{
						// Setting all the calibration array values to the nominal gain 1 and offset 0
						calArrayGainValues[mCalArrayElements[boardIndex][calIndex]] = 1.0; 
						calArrayOffsetValues[mCalArrayElements[boardIndex][calIndex]] = 0.0;
					}
					Dut.CalArrayWrite(mCalArrayGainNames[boardIndex], calArrayGainValues);
					Dut.CalArrayWrite(mCalArrayOffsetNames[boardIndex], calArrayOffsetValues);
					// The refresh applies the written arrays before any measurement depends on
					// them.
					Dut.CalRefresh();
				}

				if (!AbortRequested)
				{
					double measValue;
                    measValue = Dut.AbusRead(mGroundAbus[boardIndex], 1024, 20.0, 0.0);	// ADC Conversions: 1024, AS Settling Time (us) : 20.0, Software Averaging: 0.0
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, string.Format("{0} Meas = {1}", mGroundAbus[boardIndex], measValue));

					for (int calIndex = 0; calIndex < mCalArrayElements[boardIndex].Length; ++calIndex)
					{
						// Mux example: nominal offset 1.25, mux gain 2.0, ground reads 1.30,
						// giving -(0.05 / 2.0) = -0.025. Plain example: ground reads 2.52, giving
						// an offset of -2.52.
						if (mMuxGainValue[boardIndex] != 1.0)
						{
							// value = - (abus ground voltage measured value - nominal offset) / (front-end mux gain value)
							calArrayOffsetValues[mCalArrayElements[boardIndex][calIndex]] = -((measValue - mNominalOffset[boardIndex]) / mMuxGainValue[boardIndex]);
						}
						else
						{
							calArrayOffsetValues[mCalArrayElements[boardIndex][calIndex]] = -((measValue) / mMuxGainValue[boardIndex]);
						}
					}
						
                    double  calCheckSpec = .1;  // Volts

                    // With a mux the correction itself must be within 0.1 V of zero. Without one
                    // it must be within 0.1 V of the nominal offset. Example: correction -2.52
                    // against nominal -2.5 differs by 0.02 and passes.
                    if (mMuxGainValue[boardIndex] != 1.0)
                    {
                        if (Math.Abs(calArrayOffsetValues[mCalArrayElements[boardIndex][0]]) > calCheckSpec)
                        {
                            boardPassed = false;
                            LoggingUtils.logErrorMessage("Abus Calibration", string.Format("The {0} offset correction value {1} is > the nominal correction {2} +/- {3} V. ***** FAIL",
                            mGroundAbus[boardIndex], calArrayOffsetValues[mCalArrayElements[boardIndex][0]], mNominalOffset[boardIndex], calCheckSpec));
                        }
                    }
                    else
                    {
                        if (Math.Abs(calArrayOffsetValues[mCalArrayElements[boardIndex][0]] - mNominalOffset[boardIndex]) > calCheckSpec)
                        {
                            boardPassed = false;
                            LoggingUtils.logErrorMessage("Abus Calibration", string.Format("The {0} offset correction value {1} is > the nominal correction {2} +/- {3} V. ***** FAIL",
                            mGroundAbus[boardIndex], calArrayOffsetValues[mCalArrayElements[boardIndex][0]], mNominalOffset[boardIndex], calCheckSpec));
                        }
                    }
				}

				if (!AbortRequested)
				{
					// The nominal gain goes in with the derived offset, so the reference reading
					// below passes through the fully corrected path.
					for (int calIndex = 0; calIndex < mCalArrayElements[boardIndex].Length; ++calIndex)
						calArrayGainValues[mCalArrayElements[boardIndex][calIndex]] = mNominalGain[boardIndex];

	                Dut.CalArrayWrite(mCalArrayGainNames[boardIndex], calArrayGainValues);
	                Dut.CalArrayWrite(mCalArrayOffsetNames[boardIndex], calArrayOffsetValues);
	                Dut.CalRefresh();

					double calCheckSpecLimitPercent = 5.0;

                    double measValue;
                    measValue = Dut.AbusRead(mRefAbus[boardIndex], 1024, 20.0, 0.0);	// ADC Conversions: 1024, AS Settling Time (us) : 20.0, Software Averaging: 0.0
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, string.Format("{0} Meas = {1}", mRefAbus[boardIndex], measValue));

					// Example: expected 5.0, measured 5.2 gives 4% and passes; 5.3 gives 6% and
					// fails. The absolute value handles negative rails: expected -13.0, measured
					// -12.5 gives about 3.85%.
					double perDelta = Math.Abs((measValue - mRefAbusVoltages[boardIndex]) / mRefAbusVoltages[boardIndex]) * 100.0;
					if (perDelta > calCheckSpecLimitPercent)
					{
                        boardPassed = false;
						LoggingUtils.logErrorMessage("Abus Calibration", string.Format("The {0} measured voltage of {1} is outside the nominal voltage of {2} +/- {3:g}%. ***** FAIL",
							mRefAbus[boardIndex], measValue, mRefAbusVoltages[boardIndex], calCheckSpecLimitPercent));
					}
				}

				if (!AbortRequested)
				{
                    // Each array is committed with the board's pass flag, including when a check
                    // above has failed.
                    CommitModifiedArrayToDut(boardPassed, mCalArrayGainNames[boardIndex]);
                    CommitModifiedArrayToDut(boardPassed, mCalArrayOffsetNames[boardIndex]);
				}

				// A failing board fails the whole run, but the remaining boards are still
				// calibrated.
				passed = passed && boardPassed;
				IncrementProgress();
			}

			// An abort takes precedence over a failure when setting the final status.
			if (AbortRequested)
				this.Status = PrimaryOutcome.Aborted;
			else if (!passed)
				this.Status = PrimaryOutcome.Failed;
			else
                this.Status = PrimaryOutcome.Passed;

			return this.Status;
		}

		/// <summary>
		/// Appends one entry to each parallel list; the argument order matches the field order, and
		/// indices must be valid positions in the named arrays.
		/// </summary>
		private void AddAbusCalParams(string boardName, string adcGainName, string adcOffsetName, int[] calIndices, 
			string refAbusName, string groundAbusName, double refAbusVoltage, double nominalGain, double nominalOffset, double muxGainValue)
		{
			mBoardNames.Add(boardName);
			mCalArrayGainNames.Add(adcGainName);
			mCalArrayOffsetNames.Add(adcOffsetName);
			mCalArrayElements.Add(calIndices);
			mRefAbus.Add(refAbusName);
			mGroundAbus.Add(groundAbusName);
			mRefAbusVoltages.Add(refAbusVoltage);
			mNominalGain.Add(nominalGain);
			mNominalOffset.Add(nominalOffset);
			mMuxGainValue.Add(muxGainValue);
		}

		/// <summary>
		/// Empties all ten lists together so they stay index-aligned.
		/// </summary>
		private void ClearAbusCalParams()
		{
			mBoardNames.Clear();
			mCalArrayGainNames.Clear();
			mCalArrayOffsetNames.Clear();
			mCalArrayElements.Clear();
			mRefAbus.Clear();
			mGroundAbus.Clear();
			mRefAbusVoltages.Clear();
			mNominalGain.Clear();
			mNominalOffset.Clear();
			mMuxGainValue.Clear();
		}
	}
}
