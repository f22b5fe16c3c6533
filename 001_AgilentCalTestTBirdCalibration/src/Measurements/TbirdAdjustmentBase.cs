/*
 * Serves as the abstract base for adjustment measurements. It takes the operation number from the
 * class's CalTestAlgorithmAttribute and sends cal-array, latch, region and error-queue work to the
 * DUT held in Dut. Dut must be set before any of these helpers run. Cal arrays are cached by name
 * in a read-only or a read-write dictionary so each is fetched once per measurement. Graph helpers
 * give each curve a color and symbol that cycle separately for each graph name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.Gondor.Base;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Gondor.OEX;
using System.Drawing;
using Agilent.CalTest.Common.UIDialogs;
using System.Threading;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.CommonLibraries;
using Agilent.Etms.MeasurementDrivers.Standalone;
using System.Globalization;

namespace Agilent.CalTest.TBirdCalibration.Measurements
{
	/// <summary>
	/// Base measurement class for adjustments.
	/// </summary>
	public abstract class TBirdAdjustmentBase : TmrMeasurementModule
	{
		#region Local Variables
		public const double MINRFCALFREQMHZ = 0.5;
		public const double STARTHETBANDMHZ = 5.0;

		/// <summary>
		/// Stays null when the class has no CalTestAlgorithmAttribute, and OperationNumber then
		/// cannot be read.
		/// </summary>
		private CalTestAlgorithmAttribute mCalTestAttribute;
		protected DiagnosticFlagsEnum mInteractiveFlag;
		private ITBirdBaseAdjustment mDut;

		private IConfigurationService mConfigurationService;

		public bool rebootFlag = false;
		/// <summary>
		/// Arrays fetched for writing; GetUpdatedArray checks this dictionary first, so a name held
		/// here is returned even when only read access is asked for.
		/// </summary>
		protected Dictionary<string, List<double>> mArraysForReadWrite = new Dictionary<string, List<double>>();
		protected Dictionary<string, List<double>> mArraysForReadOnly = new Dictionary<string, List<double>>();

		protected Dictionary<string,IXYGraphProperties> mGraphs = new Dictionary<string,IXYGraphProperties>();

		/// <summary>
		/// Sixteen colors and four symbols give 64 distinct color and symbol pairs per graph before
		/// CreateCurve repeats one.
		/// </summary>
		private Color[] colors={Color.Green,Color.Blue,Color.Red,Color.Purple,Color.Orange,Color.Gray,Color.GreenYellow,Color.LightBlue,Color.Pink,Color.Magenta,Color.Indigo,Color.Honeydew,Color.Lavender,Color.LawnGreen,Color.LemonChiffon,Color.LightGray};
		private SymbolType[] symbols={SymbolType.Diamond,SymbolType.FilledDiamond,SymbolType.FilledSquare,SymbolType.UpperTriangle};
		/// <summary>
		/// Next color and symbol positions, keyed by graph name; graphs that share a title share
		/// counters.
		/// </summary>
		private Dictionary<string, int> colorIndex = new Dictionary<string, int>();
		private Dictionary<string, int> symbolIndex = new Dictionary<string, int>();

		#endregion


		#region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="container"></param>
		public TBirdAdjustmentBase(System.ComponentModel.IContainer container)
			: base(container)
		{
			//Look for cals module algorithm attributes
			object[] attributes = this.GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true);
			// Only the first attribute is used, including one inherited from a base class, since
			// inherit is true.
			if (attributes.Length > 0)
			{
				CalTestAlgorithmAttribute attr = (CalTestAlgorithmAttribute)attributes[0];
				mCalTestAttribute = attr;
			}
		}

		public TBirdAdjustmentBase()
			: base()
		{
			//Look for cals module algorithm attributes
			object[] attributes = this.GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true);
			if (attributes.Length > 0)
			{
				CalTestAlgorithmAttribute attr = (CalTestAlgorithmAttribute)attributes[0];
				mCalTestAttribute = attr;
			}

		}
		
		#endregion

		#region Properties

		protected ITBirdBaseAdjustment Dut
		{
			get
			{
				return mDut;
			}
			set
			{
				mDut = value;
			}
		}

		public override int OperationNumber
		{
			get
			{
				return mCalTestAttribute.OperationNumber;
			}
		}
		
		protected IConfigurationService ConfigurationService
		{
			get
			{
				// If GetService returns null, nothing is cached and the lookup is tried again on
				// the next access.
				if (mConfigurationService == null)
					mConfigurationService = (IConfigurationService)GetService(typeof(IConfigurationService));
				return mConfigurationService;
			}
		}
		
		#endregion

		#region Protected
		protected void SetLatchBit(string latchName, int bit, bool val)
		{
			// Read-modify-write: the other bits of the latch keep their current values.
			long originalVal = Convert.ToInt64(mDut.LatchRead(latchName));
			long newVal = 0;
			long latchMask = 0x1L << bit;
			if (val)
			{
				newVal = originalVal | latchMask;
			}
			else
			{
				// Example: bit 3 on latch value 15 gives mask 8, and 15 & (0x7FFFFFFFFFFFFFFF - 8)
				// = 7.
				newVal = originalVal & (0x7FFFFFFFFFFFFFFF - latchMask);
			}

			mDut.LatchWrite(latchName, newVal);

		}

		public virtual double  ReadPowerAtAlcDetector()
		{
 			// Converts the latch reading to dB as 10*log10(20*v/2^21); e.g. a reading of 2097152
 			// gives 10*log10(20) ≈ 13.01.
 			return 10.0*Math.Log10(20.0*(mDut.LatchRead("DAC: V604_ALC_DEBUG_VDET_SQ_AVG"))/(Math.Pow(2.0,21)));
		}

		protected void CalibrationBegin()
		{
			// Instrument errors are checked right after the queue switch, so errors raised before
			// calibration are reported at the start.
			mDut.WriteDevice("SYST:ERROR:QUEUE ALTERNATE");
			mDut.CheckInstErrors();
		} 

		protected void CalibrationEnd()
		{
			// Errors are checked before the primary queue is restored, so errors from the
			// calibration are reported while the alternate queue is active.
			mDut.CheckInstErrors();
			mDut.WriteDevice("SYST:ERROR:QUEUE PRIMARY");
		} 

		protected override void UserCleanup()
		{
			// Runs the error check and queue restore before the RF output is turned off and base
			// cleanup runs.
			CalibrationEnd();
			mDut.RFState = false;
			base.UserCleanup();
		}

		protected override void UpdateIndexedResult(string arrayName, int calArrayIndex, double value, string valueUnits, double uL, double lL)
		{
		}

		protected override void UpdateFrequencyIndexedResult(string arrayName, double frequency_MHz, double value, string valueUnits, double uL, double lL)
		{
		}


		protected int displayMessage(string message)
		{

			int returnValue = 0;

			ISequenceService sequenceService = (ISequenceService)GetService(typeof(ISequenceService));


			// Returns 0 when no ISequenceService is available; otherwise it returns whatever
			// PopupDialogBox reports for the Cont/Abort choice.
			if (sequenceService != null) returnValue = sequenceService.PopupDialogBox(message, "Cont", "Abort", "", "", "");


			return returnValue;
		}

		#endregion

		#region Methods to wrap Dut
		
		protected override void WriteCalArray(string calArrayName, List<double> array)
		{
			mDut.CalArrayWrite(calArrayName, array);
		}

		protected override List<double> GetCalArray(string calArrayName)
		{
			return mDut.CalArrayRead(calArrayName);
		}

		protected override void SetCalArraySize(string calArrayName, int size)
		{
			mDut.CalArrayResize(calArrayName, size);
		}

		protected override int GetCalArraySize(string calArrayName)
		{
			return mDut.CalArrayGetSize(calArrayName);
		}

		/// <summary>
		/// Writes the DUT's cal data to EEPROM, while ApplyCalArrays only makes the DUT reload it
		/// through CalRefresh.
		/// </summary>
		protected override void PersistCalArrays()
		{
			mDut.CalStoreToEeprom();
		}

		protected override void ApplyCalArrays()
		{
			mDut.CalRefresh();
		}

		protected void AddArraysMatchingExpression(String arrayExpression, bool readOnly, Dictionary<string, List<double>> arrays)
		{
			List<String> arrayNames;
			mDut.GetCalArrayNamesMatchingExpression(arrayExpression, out arrayNames);

			foreach (String arrayName in arrayNames)
			{
				// Gives the pause service a chance to suspend the measurement between arrays,
				// since each fetch goes to the instrument.
				PauseService.Check(this);
				List<double> tempArray = GetUpdatedArray(arrayName, readOnly);
				// The target dictionary must not already hold a matching name, because Add throws
				// on a duplicate key.
				arrays.Add(arrayName, tempArray);
			}

		}

		protected List<double> GetUpdatedArray(String name, bool readOnly)
		{
			List<double> tempArray;
			if (mArraysForReadWrite.ContainsKey(name))
			{
				tempArray = mArraysForReadWrite[name];
			}
			else if (mArraysForReadOnly.ContainsKey(name))
			{
				// A name first cached read-only and now requested read-write is fetched again for
				// writing and added to mArraysForReadWrite. The read-only entry stays in place but
				// is shadowed from then on.
				if (readOnly)
					tempArray = mArraysForReadOnly[name];
				else
				{
					tempArray = GetCalArrayForReadWrite(name);
					mArraysForReadWrite.Add(name, tempArray);
				}

			}
			else
			{
				if (readOnly)
				{
					tempArray = GetCalArrayForRead(name);
					mArraysForReadOnly.Add(name, tempArray);
				}
				else
				{
					tempArray = GetCalArrayForReadWrite(name);
					// The guard keeps a second Add from throwing if GetCalArrayForReadWrite has
					// already recorded the name.
					if (!mArraysForReadWrite.ContainsKey(name))
					{
						mArraysForReadWrite.Add(name, tempArray);
					}
				}
			}

			return tempArray;
		}

		protected void RegionSelect(string regionName)
		{
			string selectedRegion = mDut.QueryDevice("diag:region:sel?");
			// Exact string comparison against the query reply; the select command is sent only
			// when they differ.
			if (regionName != selectedRegion)
			{
				mDut.WriteDevice(String.Format("diag:region:sel \"{0}\"", regionName));
				// The 100 ms pause happens only after a region change, so repeated accesses to the
				// current region carry no delay.
				System.Threading.Thread.Sleep(100);
			}
		}

		protected void RegionWrite(string regionName, int regionIndex, double value)
		{
			RegionSelect(regionName);
			// Invariant culture keeps the decimal point as '.'; e.g. index 3 and value 1.5 send
			// "diag:region:val 3,1.5".
			mDut.WriteDevice(String.Format(CultureInfo.InvariantCulture, "diag:region:val {0},{1}", regionIndex, value));
		}

		protected double RegionRead(string regionName, int regionIndex)
		{
			RegionSelect(regionName);
			return Convert.ToDouble(mDut.QueryDevice(String.Format(CultureInfo.InvariantCulture, "diag:region:val? {0}", regionIndex)), CultureInfo.InvariantCulture);
		}

		protected virtual void CreateGraph(String title, String xAxisLablel, String yAxisLabel, double minFreq_MHz, double maxFreq_MHz, out IXYGraphProperties graph)
		{
			graph = GraphingService.GetGraphProperties();
			// The graph name is the key CreateCurve uses for its color and symbol counters.
			graph.Name = title;
			graph.Title = title;
			graph.YAxisLabel = yAxisLabel;
			graph.XAxisLabel = xAxisLablel;
			graph.XAxisMin = minFreq_MHz;
			graph.XAxisMax = maxFreq_MHz;
			graph.YAxisMaxAutoScale = true;
			graph.YAxisMinAutoScale = true;
			// Auto color and symbol modes are off, so each curve keeps the color and symbol that
			// CreateCurve assigns.
			graph.CurveColorAutoMode = false;
			graph.SymbolTypeAutoMode = false;
			graph.LedgendPosition = LedgendPosition.Bottom;
			graph.FirstAutoSymbol = SymbolType.Diamond;

		}

		protected virtual IXYCurveProperties CreateCurve(IXYGraphProperties graph, string curveName)
		{
			if (!colorIndex.ContainsKey(graph.Name)) colorIndex.Add(graph.Name, 0);
			if (!symbolIndex.ContainsKey(graph.Name)) symbolIndex.Add(graph.Name, 0);

			IXYCurveProperties curve = GraphingService.GetCurveProperties();
			curve.YDataLimitViolationColor = Color.Red;
			curve.Label = curveName;
			curve.Color = colors[colorIndex[graph.Name]];
			curve.SymbolType = symbols[symbolIndex[graph.Name]];
			// The color advances on every curve, and the symbol advances only when the color
			// wraps. So the 17th curve on a graph is Green with FilledDiamond, and after 64 curves
			// both counters return to the first pair.
			if (colorIndex[graph.Name] == (colors.Length - 1))
			{
				if (symbolIndex[graph.Name] == (symbols.Length - 1))
				{
					symbolIndex[graph.Name] = 0;
				}
				else
				{
					symbolIndex[graph.Name]=symbolIndex[graph.Name] + 1;
				}
				colorIndex[graph.Name] = 0;
			}
			else
			{
				colorIndex[graph.Name] = colorIndex[graph.Name] + 1;
			}

			return curve;
		}

		#endregion	
	}
}
