// Stand-in for the calibration framework's utilities: list math (Agilent.Apa), verbosity-based
// logging (Agilent.Apa.MfgTools.MfgUtils), component-model attributes and the outcome enum
// (Agilent.TMDeveloper/TMFramework.ComponentModel), graphs kept in memory (Agilent.Gondor.Base), and
// the namespaces the project only imports (each holds one empty placeholder so `using` compiles).
// Note: inside Agilent.Apa.* the name Math means the namespace Agilent.Apa.Math, hence System.Math.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.Apa
{
    public static class ArrayMath
    {
        public static List<double> Zeros(int count)
        {
            return Enumerable.Repeat(0.0, count).ToList();
        }

        public static List<double> Ones(int count)
        {
            return Enumerable.Repeat(1.0, count).ToList();
        }

        public static List<double> Scale(List<double> array, double factor)
        {
            return array.Select(v => v * factor).ToList();
        }

        public static double MinValue(List<double> array)
        {
            return array.Min();
        }

        public static double MaxValue(List<double> array)
        {
            return array.Max();
        }

        /// <summary>yIn(xIn) interpolated linearly at each xOut; outside xIn the end values are kept.</summary>
        public static List<double> ResampleArray(List<double> xIn, List<double> yIn, List<double> xOut)
        {
            if (xIn.Count == 0 || xIn.Count != yIn.Count)
                throw new ArgumentException("ResampleArray needs as many y values as x values, at least one");
            List<int> order = Enumerable.Range(0, xIn.Count).OrderBy(i => xIn[i]).ToList();
            List<double> x = order.Select(i => xIn[i]).ToList();
            List<double> y = order.Select(i => yIn[i]).ToList();
            List<double> result = new List<double>(xOut.Count);
            foreach (double at in xOut)
            {
                int last = x.Count - 1;
                if (at <= x[0]) { result.Add(y[0]); continue; }
                if (at >= x[last]) { result.Add(y[last]); continue; }
                int k = 0;
                while (x[k + 1] < at) k++;
                double width = x[k + 1] - x[k];
                result.Add(width == 0 ? y[k] : y[k] + (y[k + 1] - y[k]) * (at - x[k]) / width);
            }
            return result;
        }

        /// <summary>Element by element a op b, op one of '+', '-', '*', '/'; the lists must be as long.</summary>
        public static List<double> MathOperation(List<double> a, List<double> b, char operation)
        {
            if (a.Count != b.Count)
                throw new ArgumentException(string.Format("MathOperation on lists of {0} and {1} values", a.Count, b.Count));
            Func<double, double, double> op;
            switch (operation)
            {
                case '+': op = (p, q) => p + q; break;
                case '-': op = (p, q) => p - q; break;
                case '*': op = (p, q) => p * q; break;
                case '/': op = (p, q) => p / q; break;
                default: throw new ArgumentException("Unknown operation " + operation);
            }
            return a.Zip(b, op).ToList();
        }

        /// <summary>Sets elements startIndex..stopIndex to value, growing the list (default values) to reach stopIndex.</summary>
        public static void DefaultArray<T>(ref List<T> array, T value, int startIndex, int stopIndex)
        {
            if (array == null) array = new List<T>();
            while (array.Count <= stopIndex) array.Add(default(T));
            for (int i = System.Math.Max(0, startIndex); i <= stopIndex; i++) array[i] = value;
        }

        /// <summary>Sets every element to value.</summary>
        public static void DefaultArray<T>(ref List<T> array, T value)
        {
            if (array == null) array = new List<T>();
            for (int i = 0; i < array.Count; i++) array[i] = value;
        }
    }
}

namespace Agilent.Apa.MfgTools.MfgUtils
{
    /// <summary>
    /// Message levels, from most to least important: NoLogging, VerbosityNone (0); Critical, Error,
    /// Always, Minimum, Low, LogToStdout (1); Normal, Default, VerbosityMedium (2); VerbosityDebug (3).
    /// </summary>
    public enum LogVerbosityEnum
    {
        NoLogging, VerbosityNone,
        Critical, Error, Always, Minimum, Low, LogToStdout,
        Normal, Default, VerbosityMedium,
        VerbosityDebug
    }

    /// <summary>
    /// Writes to the logging service that Perform points it at, at the level of the LogVerbosity flag:
    /// a message is written when its level is at or below the configured one. Configured OFF, missing,
    /// NoLogging or VerbosityNone: nothing is written. A value that is no level name counts as Normal.
    /// </summary>
    public static class LoggingUtils
    {
        private static int mLevel = -1;

        public static LoggingService Logger { get; set; }

        private static int Level(LogVerbosityEnum verbosity)
        {
            if (verbosity <= LogVerbosityEnum.VerbosityNone) return 0;
            if (verbosity <= LogVerbosityEnum.LogToStdout) return 1;
            if (verbosity <= LogVerbosityEnum.VerbosityMedium) return 2;
            return 3;
        }

        /// <summary>Reads a LogVerbosity flag value (level name, any case).</summary>
        public static void SetVerbosity(string flagValue)
        {
            LogVerbosityEnum verbosity;
            if (string.IsNullOrEmpty(flagValue) || flagValue.Trim().Equals("OFF", StringComparison.OrdinalIgnoreCase))
                mLevel = -1;
            else if (Enum.TryParse(flagValue.Trim(), true, out verbosity) && Enum.IsDefined(typeof(LogVerbosityEnum), verbosity))
                mLevel = Level(verbosity) == 0 ? -1 : Level(verbosity);
            else
                mLevel = Level(LogVerbosityEnum.Normal);
        }

        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text)
        {
            if (Logger == null || mLevel < 1 || Level(verbosity) > mLevel) return;
            Logger.WriteLog(text + "\n");
            if (verbosity == LogVerbosityEnum.LogToStdout) Console.WriteLine(text);
        }

        public static void logErrorMessage(string source, string message)
        {
            WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, string.Format("ERROR ({0}): {1}", source, message));
        }
    }
}

namespace Agilent.TMDeveloper.ComponentModel
{
    public enum ResourceKind { Instrument, SCPI, Submodule }

    /// <summary>Names a resource (instrument, sub-module) an operation uses; GetOperationDevices lists them.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public class ResourceAttribute : Attribute
    {
        public ResourceAttribute(ResourceKind kind, string name)
        {
            Kind = kind;
            Name = name;
        }

        public ResourceKind Kind { get; private set; }
        public string Name { get; private set; }
    }

    public enum PropertyKinds { Datum, Information }

    public class PropertyKindAttribute : Attribute
    {
        public PropertyKindAttribute(PropertyKinds kind)
        {
            Kind = kind;
        }

        public PropertyKinds Kind { get; private set; }
    }

    public class UnitsAttribute : Attribute
    {
        public UnitsAttribute(string units)
        {
            Units = units;
        }

        public string Units { get; private set; }
    }
}

namespace Agilent.TMFramework.ComponentModel
{
    /// <summary>An operation's outcome; both spellings of each are the same value (Pass is the default).</summary>
    public enum PrimaryOutcome
    {
        Pass = 0, Passed = 0,
        Fail = 1, Failed = 1,
        Abort = 2, Aborted = 2
    }
}

namespace Agilent.Gondor.Base
{
    public enum LedgendPosition { Bottom, Top, Left, Right }

    public enum SymbolType { Diamond, FilledDiamond, FilledSquare, UpperTriangle }

    public interface IXYGraphProperties
    {
        string Name { get; set; }
        string Title { get; set; }
        string XAxisLabel { get; set; }
        string YAxisLabel { get; set; }
        double XAxisMin { get; set; }
        double XAxisMax { get; set; }
        bool YAxisMaxAutoScale { get; set; }
        bool YAxisMinAutoScale { get; set; }
        bool CurveColorAutoMode { get; set; }
        bool SymbolTypeAutoMode { get; set; }
        LedgendPosition LedgendPosition { get; set; }
        SymbolType FirstAutoSymbol { get; set; }
    }

    public interface IXYCurveProperties
    {
        string Label { get; set; }
        Color Color { get; set; }
        Color YDataLimitViolationColor { get; set; }
        SymbolType SymbolType { get; set; }
        double[] XData { get; set; }
        double[] YData { get; set; }
    }

    public class XYGraph : IXYGraphProperties
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string XAxisLabel { get; set; }
        public string YAxisLabel { get; set; }
        public double XAxisMin { get; set; }
        public double XAxisMax { get; set; }
        public bool YAxisMaxAutoScale { get; set; }
        public bool YAxisMinAutoScale { get; set; }
        public bool CurveColorAutoMode { get; set; }
        public bool SymbolTypeAutoMode { get; set; }
        public LedgendPosition LedgendPosition { get; set; }
        public SymbolType FirstAutoSymbol { get; set; }
        public readonly List<IXYCurveProperties> Curves = new List<IXYCurveProperties>();
    }

    public class XYCurve : IXYCurveProperties
    {
        public string Label { get; set; }
        public Color Color { get; set; }
        public Color YDataLimitViolationColor { get; set; }
        public SymbolType SymbolType { get; set; }
        public double[] XData { get; set; }
        public double[] YData { get; set; }
    }

    /// <summary>
    /// Graphs in memory: plotting a curve opens its graph; saving keeps the open graphs in Saved (by
    /// name; overwrite replaces one saved before); closing forgets the open ones.
    /// </summary>
    public class InMemoryGraphingService : IGraphingService
    {
        public readonly List<IXYGraphProperties> Open = new List<IXYGraphProperties>();
        public readonly Dictionary<string, IXYGraphProperties> Saved = new Dictionary<string, IXYGraphProperties>();

        public IXYGraphProperties GetGraphProperties() { return new XYGraph(); }

        public IXYCurveProperties GetCurveProperties() { return new XYCurve(); }

        public void PlotCurveOnGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {
            if (!Open.Contains(graph)) Open.Add(graph);
            XYGraph xyGraph = graph as XYGraph;
            if (xyGraph != null) xyGraph.Curves.Add(curve);
        }

        public void SaveAllGraphsToFiles(bool overwrite)
        {
            foreach (IXYGraphProperties graph in Open)
            {
                string name = graph.Name ?? "";
                if (overwrite || !Saved.ContainsKey(name)) Saved[name] = graph;
            }
        }

        public void CloseAllGraphs()
        {
            Open.Clear();
        }
    }
}

// Namespaces the project imports without using a type from them.
namespace Agilent.Apa.Math { internal class Placeholder { } }
namespace Agilent.CalTest.CalDataComponents { internal class Placeholder { } }
namespace Agilent.CalTest.Common.Attributes { internal class Placeholder { } }
namespace Agilent.CalTest.Common.BaseTypes { internal class Placeholder { } }
namespace Agilent.CalTest.Common.UIDialogs { internal class Placeholder { } }
namespace Agilent.CalTest.MeasurementDrivers.Interfaces { internal class Placeholder { } }
namespace Agilent.CalTest.MeasurementDrivers.SS.Interfaces { internal class Placeholder { } }
namespace Agilent.Etms.CommonLibraries { internal class Placeholder { } }
namespace Agilent.Etms.Drivers.SMC { internal class Placeholder { } }
namespace Agilent.Etms.Drivers.Tbird { internal class Placeholder { } }
namespace Agilent.Etms.DutDrivers.Interfaces { internal class Placeholder { } }
namespace Agilent.Etms.DutDrivers.SS.Standalone { internal class Placeholder { } }
namespace Agilent.Etms.MeasurementDrivers.Standalone { internal class Placeholder { } }
namespace Agilent.Etms.Tm.Operations { internal class Placeholder { } }
namespace Agilent.Gondor.OEX { internal class Placeholder { } }
namespace Agilent.TMDeveloper.ComponentModel.Common { internal class Placeholder { } }
namespace Agilent.TMFramework.ComponentModel.SelInstrBase { internal class Placeholder { } }
namespace PowerMeterLib { internal class Placeholder { } }
