namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.CalTest.TBirdCalibration.Properties;

    /// <summary>
    /// Module prefix of a cal array name, e.g. Mid gives "MID: ".
    /// </summary>
    public enum ArrayType
    {
        Mid
    }

    /// <summary>
    /// Writes the default cal arrays that ship as the module's resources to the DUT.
    ///
    /// Every byte[] resource of Properties/Resources.resx is one default file, in plain text:
    /// <code>
    /// ' a comment (lines starting with ' and blank lines are skipped everywhere)
    /// Array = MID: SWEPT_PATH_FREQ_STEP      the array the file holds, or
    /// Method = CalculateBandConfiguration    the public method of the derived class that works its arrays out
    /// Group = Hwc                            the group the default belongs to (see IsGroupToDefault)
    /// Condition = At2And40GOr20G             optional: a public bool method (string, string, string) of the
    ///                                        derived class; the default is used only when it returns true
    /// 0, 250000000                           data lines: for an Array file "Index, Value" with the indices
    /// 1, 250000000                           0, 1, 2, ... in order; for a Method file what the method parses
    /// </code>
    /// The header lines ("Name = Value") come first; the first line that is not a header line, a comment
    /// or blank is the first data line. A Method file's method is called with the resource name, the first
    /// data line, its line number (from 1) and the reader positioned after it, and reads on with ReadLine;
    /// its signature is (string resourceName, string line, int lineNumber, StreamReader fileContents,
    /// out Dictionary&lt;string, List&lt;double&gt;&gt; arrays).
    ///
    /// The files are used in the ordinal order of their resource names, so the capitalized plain defaults
    /// come before the "aCalculated..." files, whose methods read what the plain ones wrote.
    /// </summary>
    [DesignerCategory("Code")]
    public abstract class CalArrayDefaultBase : TBirdAdjustmentBase
    {
        private const string ARRAY_KEY = "Array";
        private const string METHOD_KEY = "Method";
        private const string GROUP_KEY = "Group";
        private const string CONDITION_KEY = "Condition";

        /// <summary>
        /// Arrays of the DUT's catalog that got no default in this run (locked arrays are not listed).
        /// </summary>
        protected List<string> mArraysThatWontBeDefaulted = new List<string>();

        /// <summary>
        /// One default file: its header and where its data begins.
        /// </summary>
        private class DefaultFile
        {
            public string ResourceName;
            public string ArrayName;
            public string MethodName;
            public int MethodLineNumber;
            public string GroupName;
            public int GroupLineNumber;
            public string ConditionName;
            public int ConditionLineNumber;
            public string FirstDataLine = "";
            public int FirstDataLineNumber;
            public StreamReader Contents;
        }

        protected CalArrayDefaultBase(IContainer container)
            : base(container)
        {
        }

        protected CalArrayDefaultBase()
            : base()
        {
        }

        #region Members the derived class implements

        /// <summary>
        /// Arrays that are never defaulted.
        /// </summary>
        public abstract List<string> LockedArrays
        {
            get;
        }

        /// <summary>
        /// True when the defaults of the named group are to be written.
        /// </summary>
        protected abstract bool IsGroupToDefault(string groupName);

        /// <summary>
        /// Sets the status from the arrays that got no default.
        /// </summary>
        protected abstract void DeterminePassStatus();

        #endregion

        #region Helpers for the derived class

        /// <summary>
        /// The full name of a module's array, e.g. ("SWEPT_PATH_FREQ_STEP", ArrayType.Mid) gives
        /// "MID: SWEPT_PATH_FREQ_STEP".
        /// </summary>
        protected string GetArrayName(string name, ArrayType arrayType)
        {
            return string.Format("{0}: {1}", arrayType.ToString().ToUpperInvariant(), name);
        }

        /// <summary>
        /// The next line of a default file; "" past its end.
        /// </summary>
        protected string ReadLine(StreamReader fileContents)
        {
            string line = fileContents.ReadLine();
            return (line == null) ? "" : line;
        }

        #endregion

        #region Run

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            List<string> lockedArrays = LockedArrays;
            List<string> catalog;
            Dut.GetCalArrayNamesMatchingExpression(".*", out catalog);

            List<string> defaultedArrays = new List<string>();
            List<string> committedArrays = new List<string>();
            mArraysThatWontBeDefaulted = new List<string>();

            List<string> resourceNames = GetDefaultResourceNames();
            SetProgressBarTotalSteps(resourceNames.Count);

            foreach (string resourceName in resourceNames)
            {
                PauseService.Check(this);

                byte[] contents = (byte[])Resources.ResourceManager.GetObject(resourceName, Resources.Culture);
                using (StreamReader fileContents = new StreamReader(new MemoryStream(contents)))
                {
                    DefaultFile file = ReadHeader(resourceName, fileContents);

                    if (!GroupIsChosen(file))
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                            string.Format("{0}: group {1} is not being defaulted", resourceName, file.GroupName));
                    }
                    else if ((file.ConditionName != null) && !ConditionHolds(file))
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                            string.Format("{0}: {1} does not hold for this instrument", resourceName, file.ConditionName));
                    }
                    else
                    {
                        Dictionary<string, List<double>> arrays = (file.MethodName == null) ? ReadArrayFile(file) : CallMethodFile(file);

                        foreach (KeyValuePair<string, List<double>> array in arrays)
                        {
                            if (lockedArrays.Contains(array.Key))
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                                    string.Format("{0}: {1} is locked and keeps its values", resourceName, array.Key));
                            }
                            else if (!catalog.Contains(array.Key))
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                                    string.Format("{0}: {1} is not on this instrument", resourceName, array.Key));
                            }
                            else
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                                    string.Format("{0}: writing {1} ({2} values)", resourceName, array.Key, array.Value.Count));
                                WriteDefault(array.Key, array.Value, committedArrays);
                                if (!defaultedArrays.Contains(array.Key))
                                    defaultedArrays.Add(array.Key);
                            }
                        }
                    }
                }

                IncrementProgress();
            }

            int lockedCount = 0;
            foreach (string name in catalog)
            {
                if (lockedArrays.Contains(name))
                    lockedCount++;
                else if (!defaultedArrays.Contains(name))
                    mArraysThatWontBeDefaulted.Add(name);
            }

            ApplyCalArrays();
            PersistCalArrays();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                string.Format("Cal arrays: {0} defaulted, {1} locked, {2} without a default", defaultedArrays.Count, lockedCount, mArraysThatWontBeDefaulted.Count));

            DeterminePassStatus();
            return Status;
        }

        /// <summary>
        /// The names of the default files, in ordinal order.
        /// </summary>
        private static List<string> GetDefaultResourceNames()
        {
            List<string> names = new List<string>();
            IDictionaryEnumerator entry = Resources.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true).GetEnumerator();
            while (entry.MoveNext())
            {
                if (entry.Value is byte[])
                    names.Add((string)entry.Key);
            }
            names.Sort(StringComparer.Ordinal);
            return names;
        }

        /// <summary>
        /// Reads the header lines and the first data line.
        /// </summary>
        private DefaultFile ReadHeader(string resourceName, StreamReader fileContents)
        {
            DefaultFile file = new DefaultFile();
            file.ResourceName = resourceName;
            file.Contents = fileContents;

            int lineNumber = 0;
            while (!fileContents.EndOfStream)
            {
                lineNumber++;
                string line = ReadLine(fileContents).Trim();

                if (line.StartsWith("'") || (line == ""))
                    continue;

                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    file.FirstDataLine = line;
                    file.FirstDataLineNumber = lineNumber;
                    break;
                }

                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                if (value == "")
                    throw HeaderException(resourceName, lineNumber, string.Format("{0} has no value", key));

                switch (key)
                {
                    case ARRAY_KEY:
                        file.ArrayName = value;
                        break;
                    case METHOD_KEY:
                        file.MethodName = value;
                        file.MethodLineNumber = lineNumber;
                        break;
                    case GROUP_KEY:
                        file.GroupName = value;
                        file.GroupLineNumber = lineNumber;
                        break;
                    case CONDITION_KEY:
                        file.ConditionName = value;
                        file.ConditionLineNumber = lineNumber;
                        break;
                    default:
                        throw HeaderException(resourceName, lineNumber, string.Format("unknown header {0}", key));
                }
            }

            if (file.FirstDataLineNumber == 0)
                file.FirstDataLineNumber = lineNumber + 1;

            if ((file.ArrayName == null) == (file.MethodName == null))
                throw HeaderException(resourceName, lineNumber, string.Format("a default file names either an {0} or a {1}", ARRAY_KEY, METHOD_KEY));
            if (file.GroupName == null)
                throw HeaderException(resourceName, lineNumber, string.Format("a default file names its {0}", GROUP_KEY));

            return file;
        }

        private Exception HeaderException(string resourceName, int lineNumber, string problem)
        {
            return new Exception(string.Format("Problem reading {0} cal array file line number {1}.", resourceName, lineNumber),
                new Exception("Header lines are \"Name = Value\": " + problem));
        }

        private bool GroupIsChosen(DefaultFile file)
        {
            try
            {
                return IsGroupToDefault(file.GroupName);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Problem reading {0} cal array file line number {1}.", file.ResourceName, file.GroupLineNumber), e);
            }
        }

        /// <summary>
        /// Calls the derived class's predicate named by the file with the array's module name; the
        /// files carry no hardware id or revision, so those arguments are empty.
        /// </summary>
        private bool ConditionHolds(DefaultFile file)
        {
            MethodInfo condition = GetType().GetMethod(file.ConditionName, BindingFlags.Public | BindingFlags.Instance, null,
                new Type[] { typeof(string), typeof(string), typeof(string) }, null);
            if ((condition == null) || (condition.ReturnType != typeof(bool)))
                throw HeaderException(file.ResourceName, file.ConditionLineNumber, string.Format("{0} is not a condition of {1}", file.ConditionName, GetType().Name));

            string moduleName = "";
            if (file.ArrayName != null && file.ArrayName.Contains(":"))
                moduleName = file.ArrayName.Substring(0, file.ArrayName.IndexOf(':'));

            return (bool)Invoke(condition, new object[] { moduleName, "", "" });
        }

        /// <summary>
        /// Reads an Array file: "Index, Value" lines, the indices counting up from 0.
        /// </summary>
        private Dictionary<string, List<double>> ReadArrayFile(DefaultFile file)
        {
            string arrayHeader = "Index, Value";
            Dictionary<string, List<double>> arrays = new Dictionary<string, List<double>>();
            arrays.Add(file.ArrayName, new List<double>());

            string line = file.FirstDataLine;
            int lineNumber = file.FirstDataLineNumber;
            try
            {
                while (true)
                {
                    line = line.Trim();

                    if ((!line.StartsWith("'")) && (line != ""))
                    {
                        try
                        {
                            string[] splitLine = line.Split(',');
                            if (splitLine.Length != 2)
                                throw new FormatException();

                            int index = Convert.ToInt32(splitLine[0].Trim(), CultureInfo.InvariantCulture);
                            if (index != arrays[file.ArrayName].Count)
                                throw new FormatException();
                            arrays[file.ArrayName].Add(Convert.ToDouble(splitLine[1].Trim(), CultureInfo.InvariantCulture));
                        }
                        catch
                        {
                            throw new Exception("Could not parse line in file to expected cal array value. Format is expected to be " +
                                arrayHeader + ", the indices counting up from 0");
                        }
                    }

                    if (file.Contents.EndOfStream)
                    {
                        break;
                    }

                    lineNumber++;
                    line = ReadLine(file.Contents);
                }
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Problem reading {0} cal array file line number {1}.", file.ResourceName, lineNumber), e);
            }

            return arrays;
        }

        /// <summary>
        /// Calls the derived class's method named by a Method file.
        /// </summary>
        private Dictionary<string, List<double>> CallMethodFile(DefaultFile file)
        {
            MethodInfo method = GetType().GetMethod(file.MethodName, BindingFlags.Public | BindingFlags.Instance, null,
                new Type[] { typeof(string), typeof(string), typeof(int), typeof(StreamReader), typeof(Dictionary<string, List<double>>).MakeByRefType() }, null);
            if (method == null)
                throw HeaderException(file.ResourceName, file.MethodLineNumber, string.Format("{0} is not a default method of {1}", file.MethodName, GetType().Name));

            object[] arguments = new object[] { file.ResourceName, file.FirstDataLine, file.FirstDataLineNumber, file.Contents, null };
            Invoke(method, arguments);
            return (Dictionary<string, List<double>>)arguments[4];
        }

        /// <summary>
        /// Invokes a member of the derived class, letting its own exception through.
        /// </summary>
        private object Invoke(MethodInfo method, object[] arguments)
        {
            try
            {
                return method.Invoke(this, arguments);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Writes a default to the DUT, size then values. An array held for read-write is committed
        /// through the framework instead, so it is neither written again nor restored at the end; the
        /// lists kept for this run take the default values.
        /// </summary>
        private void WriteDefault(string name, List<double> values, List<string> committedArrays)
        {
            List<double> held;
            if (mArraysForReadOnly.TryGetValue(name, out held) && !ReferenceEquals(held, values))
            {
                held.Clear();
                held.AddRange(values);
            }

            if (mArraysForReadWrite.TryGetValue(name, out held))
            {
                if (!ReferenceEquals(held, values))
                {
                    held.Clear();
                    held.AddRange(values);
                }
                if (!committedArrays.Contains(name))
                {
                    CommitModifiedArrayToDut(true, name);
                    committedArrays.Add(name);
                    return;
                }
            }

            SetCalArraySize(name, values.Count);
            if (values.Count > 0)
                WriteCalArray(name, values);
        }

        #endregion
    }
}
