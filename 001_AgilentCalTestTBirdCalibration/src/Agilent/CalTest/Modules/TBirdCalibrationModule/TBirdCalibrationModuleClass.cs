/*
 * Provides the calibration module that groups every operation under one name, supplies the flag
 * values the hardware settings editor expects, and writes the header and footer around each
 * measurement's log. It also runs one results record across the sequence. Its sub-module service
 * is created on first use as the WrapperServices variant, so driver lookups made here and by
 * measurements go through that class. WriteLogfileHeader stores the start time that
 * WriteLogfileFooter subtracts from, so the header must run first. StartSequence opens a results
 * record for the sequence measurement, and EndSequence later publishes that same object.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections.Generic;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.Modules.TBirdCalibrationModule.WrapperServices;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using System.Reflection;

namespace Agilent.CalTest.Modules.TBirdCalibrationModule
{
	/// <summary>
	/// Module entry point; the designer category keeps it opening in the code view rather than a
	/// visual designer.
	/// </summary>
	[DesignerCategory("Code")]
	public class TBirdCalibrationModuleClass : TmrCalTestModule
	{
		#region Constructor

		public TBirdCalibrationModuleClass()
		{
		}

		/// <summary>
		/// This method should return a list of all possible Algorithms for the module
		/// developer to specify the unique \ locked Operation ID
		/// </summary>
		/// <returns></returns>
		protected override Dictionary<int, CalTestAlgorithmAttribute> GetAllPossibleAlgorithms()
		{

			// Adds no algorithms of its own; the base class result is returned unchanged.
			return base.GetAllPossibleAlgorithms();
		}
		#endregion //Constructor

		#region HwSettingsEditor interface
		// You can override these methods to provide expected flags and values for the HW Settings Editor.
		public override System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> ExpectedFlagsAndValues
		{
			get
			{
				// Built once on first read and cached, so later reads return the same dictionary
				// instance.
				if (mExpectedFlagsAndValues == null)
				{
					mExpectedFlagsAndValues = new Dictionary<string, List<string>>();
					mExpectedFlagsAndValues.Add("RestoreOriginalDataOnAbortOrFail", new List<string>(new string[] { "true", "false" }));
					// The "PowerSensor Channel" key follows the "<module> Channel" flag pattern
					// that the wrapper sub-module service reads when it builds a power sensor.
					mExpectedFlagsAndValues.Add("PowerSensor Channel", new List<string>(new string[] { "A", "B" }));
					mExpectedFlagsAndValues.Add("PADB", new List<string>(new string[] { "On", "Off" }));
				}

				return mExpectedFlagsAndValues;
			}
		}
		#endregion

		#region TBirdCalibrationModuleClass Members
		public override string GetOperationGroupName(int operationID)
		{
			// Every operation ID maps to the same group, so operationID is not consulted.
			return "TBird Alignments";
		}
		#endregion

		#region Module Class Properties

		Dictionary<string, List<string>> mExpectedFlagsAndValues;
		/// <summary>
		/// Created lazily by the SubModuleService property and disposed in Dispose only if it was
		/// ever created.
		/// </summary>
		Agilent.CalTest.Common.Services.SubModuleService mSubModuleService;

		protected override Agilent.CalTest.Common.Services.SubModuleService SubModuleService
		{
			get
			{
				if (this.mSubModuleService == null)
				{
					// The equipment service is fetched from this component's container at first
					// access, so it must already be registered by then.
					mSubModuleService = new WrapperServices.SubModuleService((IEquipmentService)this.GetService(typeof(IEquipmentService)));
				}
				return mSubModuleService;
			}
		}

		#endregion

		#region Overridden Methods

		/// <summary>
		/// Single measurement object that StartSequence opens and EndSequence publishes.
		/// </summary>
		MeasurementModule mSequenceMeasurement = new MeasurementModule();

		public override void Dispose()
		{
			base.Dispose();
			if (mSubModuleService != null) mSubModuleService.Dispose();
		}

		/// <summary>
		/// Set by WriteLogfileHeader; if the footer runs without a header, it is still the default
		/// DateTime and the elapsed time comes out very large.
		/// </summary>
		DateTime mStartTime;

		/// <param name="measurement"></param>
		public override void WriteLogfileHeader(TmrMeasurementModule measurement)
		{
			mStartTime = DateTime.Now;

			String entryString = "";

			// The verbatim string starts with a line break, so a blank line comes before the
			// timestamp; {0,-20} left-aligns each label in a 20-character column.
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, String.Format(@"
{0,-20}{1} {2}", "Start Timestamp: ", mStartTime.ToLongTimeString(), mStartTime.ToShortDateString()));

			// Example: for runtime type TBirdCalibrationModuleClass and operation 42, {2:d4}
			// zero-pads the number and gives "TBirdCalibrationModuleClass0042Log.txt".
			entryString = String.Format("{0,-20}{1}{2:d4}Log.txt", "Logfile Name: ", this.GetType().Name, measurement.OperationNumber);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, entryString);

			entryString = String.Format("{0,-20}{1}", "Module Name: ", measurement.GetType().Assembly.GetName().Name);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, entryString);

			entryString = String.Format("{0,-20}{1}", "Module Version: ", measurement.GetType().Assembly.GetName().Version);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, entryString);

			// The measurement's assembly must carry an AssemblyDescriptionAttribute, because
			// indexing [0] on an empty result throws.
			AssemblyDescriptionAttribute ada = ((AssemblyDescriptionAttribute)(measurement.GetType().Assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false))[0]);
			entryString = String.Format("{0,-20}{1}", "Module Description: ", ada.Description);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, entryString);

			entryString = String.Format("{0,-20}{1}", "Test Name: ", measurement.OperationName);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, entryString);

			// throwException is true, so a missing "DUT" sub-module aborts the header with an
			// exception rather than returning null.
			TBirdDutBase tbirdDut = (TBirdDutBase)SubModuleService.GetSubmodule(this, "DUT", typeof(TBirdDutBase), true);

			// Write Instrument Info
			tbirdDut.DisplayInstrumentInfo();

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, "");
		}

		/// <param name="measurement"></param>
		/// <param name="outcome"></param>
		public override void WriteLogfileFooter(TmrMeasurementModule measurement, CalTestStatusEnum outcome)
		{
			String opName = measurement.OperationName;
			String entryString = "";

			DateTime stopTime = DateTime.Now;
			stopTime = DateTime.Now;
			// Elapsed time is measured from the start time stored by the most recent
			// WriteLogfileHeader call.
			TimeSpan totalTime = stopTime - mStartTime;

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, String.Format(@"
{0,-20}{1} {2}", "Stop Timestamp: ", stopTime.ToLongTimeString(), stopTime.ToShortDateString()));

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, String.Format("{0,-20}{1}", "Elapsed Time:", totalTime.ToString()));

			entryString = String.Format("{0,-20}", "Cal/Test Status: ");
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, entryString + outcome.ToString().ToUpper());

		}

		public override void StartSequence()
		{
			// Services must be added before RunInfoService and ResultsService are used on the next
			// lines.
			AddTmrServicesToContainer();

			// Resets the field path to the root so the sequence record is not nested under a path
			// left by an earlier run.
			RunInfoService.CurrentFieldPath = RunInfoService.RootFieldPath;
			ResultsService.Open(mSequenceMeasurement, "Sequence", "Sequence", null);
		}

		public override void EndSequence()
		{
			ResultsService.Publish(mSequenceMeasurement);
		}

		#endregion
	}
}
