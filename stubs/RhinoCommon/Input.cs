// Stand-in for the CAD host's RhinoCommon API: command-line prompts (Rhino.Input, Rhino.Input.Custom),
// answered from the running script's words or the typed lines given to RhinoApp.SetInput.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino.Input
{
    /// <summary>
    /// Holds only some of the values of RhinoCommon's GetResult, which also has results such as
    /// Color and Undo, so the numeric values of these members need not match the library's.
    /// </summary>
    public enum GetResult
    {
        NoResult,
        Cancel,
        Nothing,
        Option,
        Number,
        Point,
        Object,
        String
    }
}

namespace Rhino.Input.Custom
{
    public class OptionDouble
    {
        public OptionDouble(double initialValue)
            : this(initialValue, double.NegativeInfinity, double.PositiveInfinity)
        {
        }

        /// <summary>With setLowerLimit the limit is a lower bound, otherwise an upper bound.</summary>
        public OptionDouble(double initialValue, bool setLowerLimit, double limit)
            : this(initialValue, setLowerLimit ? limit : double.NegativeInfinity, setLowerLimit ? double.PositiveInfinity : limit)
        {
        }

        public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
        {
            CurrentValue = initialValue;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public double CurrentValue { get; set; }
        public double LowerLimit { get; }
        public double UpperLimit { get; }
    }

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        public bool CurrentValue { get; set; }
        public string OffValue { get; }
        public string OnValue { get; }
    }

    public class CommandLineOption
    {
        internal enum Kind
        {
            Plain,
            Double,
            Toggle,
            List
        }

        internal Kind OptionKind;
        internal OptionDouble Number;
        internal OptionToggle Toggle;
        internal string[] ListValues;

        /// <summary>1 for the first option added to a getter.</summary>
        public int Index { get; internal set; }
        public string EnglishName { get; internal set; }
        public int CurrentListOptionIndex { get; internal set; } = -1;

        /// <summary>Applies a typed value; false with a message when it is not acceptable.</summary>
        internal bool TrySetValue(string text, out string error)
        {
            error = null;
            switch (OptionKind)
            {
                case Kind.Double:
                {
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                        || double.IsNaN(v) || double.IsInfinity(v))
                    {
                        error = "Number expected for " + EnglishName + ".";
                        return false;
                    }
                    if (v < Number.LowerLimit || v > Number.UpperLimit)
                    {
                        error = string.Format(CultureInfo.InvariantCulture, "{0} must be between {1} and {2}.",
                            EnglishName, Number.LowerLimit, Number.UpperLimit);
                        return false;
                    }
                    Number.CurrentValue = v;
                    return true;
                }
                case Kind.Toggle:
                {
                    if (Same(text, Toggle.OnValue) || Same(text, "Yes") || Same(text, "On") || Same(text, "True"))
                    {
                        Toggle.CurrentValue = true;
                        return true;
                    }
                    if (Same(text, Toggle.OffValue) || Same(text, "No") || Same(text, "Off") || Same(text, "False"))
                    {
                        Toggle.CurrentValue = false;
                        return true;
                    }
                    error = EnglishName + " is " + Toggle.OffValue + " or " + Toggle.OnValue + ".";
                    return false;
                }
                case Kind.List:
                {
                    int i = Array.FindIndex(ListValues, name => Same(text, name));
                    if (i < 0)
                    {
                        error = EnglishName + " is one of: " + string.Join(", ", ListValues) + ".";
                        return false;
                    }
                    CurrentListOptionIndex = i;
                    return true;
                }
                default:
                    return true;
            }
        }

        /// <summary>Case-insensitive, a leading '_' ignored.</summary>
        internal static bool Same(string typed, string name)
        {
            if (typed == null || name == null)
            {
                return false;
            }
            return string.Equals(typed.TrimStart('_'), name.TrimStart('_'), StringComparison.OrdinalIgnoreCase);
        }

        internal string Describe()
        {
            switch (OptionKind)
            {
                case Kind.Double: return EnglishName + "=" + Number.CurrentValue.ToString(CultureInfo.InvariantCulture);
                case Kind.Toggle: return EnglishName + "=" + (Toggle.CurrentValue ? Toggle.OnValue : Toggle.OffValue);
                case Kind.List:
                    return EnglishName + "=" + (CurrentListOptionIndex >= 0 && CurrentListOptionIndex < ListValues.Length
                        ? ListValues[CurrentListOptionIndex] : "");
                default: return EnglishName;
            }
        }
    }

    public abstract class GetBaseClass
    {
        readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        string _prompt = "";
        bool _acceptNothing;
        CommandLineOption _option;
        string _string;

        internal GetResult LastResult { get; set; } = GetResult.NoResult;

        public void SetCommandPrompt(string prompt)
        {
            _prompt = prompt ?? "";
        }

        public void AcceptNothing(bool enable)
        {
            _acceptNothing = enable;
        }

        public int AddOption(string englishOption) => Add(new CommandLineOption { EnglishName = englishOption });

        public int AddOptionDouble(string englishName, ref OptionDouble numberValue)
        {
            return Add(new CommandLineOption { EnglishName = englishName, OptionKind = CommandLineOption.Kind.Double, Number = numberValue });
        }

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            return Add(new CommandLineOption { EnglishName = englishName, OptionKind = CommandLineOption.Kind.Toggle, Toggle = toggleValue });
        }

        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
        {
            return Add(new CommandLineOption
            {
                EnglishName = englishOptionName,
                OptionKind = CommandLineOption.Kind.List,
                ListValues = listValues.ToArray(),
                CurrentListOptionIndex = listCurrentIndex
            });
        }

        int Add(CommandLineOption option)
        {
            option.Index = _options.Count + 1;
            _options.Add(option);
            return option.Index;
        }

        /// <summary>The option chosen by the last Get, or null.</summary>
        public CommandLineOption Option() => _option;

        public string StringResult() => _string;

        public Result CommandResult()
        {
            switch (LastResult)
            {
                case GetResult.Cancel:
                case GetResult.NoResult:
                    return Result.Cancel;
                case GetResult.Nothing:
                    return Result.Nothing;
                default:
                    return Result.Success;
            }
        }

        string FullPrompt()
        {
            if (_options.Count == 0)
            {
                return _prompt;
            }
            return _prompt + " ( " + string.Join(" ", _options.Select(o => o.Describe())) + " )";
        }

        /// <summary>
        /// Reads answers until one is acceptable: Enter (when accepted), an option with a valid value,
        /// or - with acceptString - any other text. Unknown names and bad values are reported and
        /// asked again, as on the host's command line.
        /// </summary>
        internal GetResult ReadAnswer(bool acceptString)
        {
            _option = null;
            _string = null;
            while (true)
            {
                string word = RhinoApp.NextAnswer(FullPrompt(), acceptString && _options.Count == 0);
                if (word == null)
                {
                    return LastResult = GetResult.Cancel;
                }
                if (word.Length == 0)
                {
                    if (_acceptNothing)
                    {
                        return LastResult = GetResult.Nothing;
                    }
                    continue;
                }
                string name = word, inlineValue = null;
                int eq = word.IndexOf('=');
                if (eq > 0)
                {
                    name = word.Substring(0, eq);
                    inlineValue = word.Substring(eq + 1);
                }
                CommandLineOption option = _options.Find(o => CommandLineOption.Same(name, o.EnglishName));
                if (option == null)
                {
                    if (acceptString)
                    {
                        _string = word;
                        return LastResult = GetResult.String;
                    }
                    RhinoApp.WriteLine("Unknown command option \"" + word + "\".");
                    continue;
                }
                if (option.OptionKind == CommandLineOption.Kind.Plain)
                {
                    _option = option;
                    return LastResult = GetResult.Option;
                }
                while (true)
                {
                    string value = inlineValue ?? RhinoApp.NextAnswer(option.Describe(), false);
                    inlineValue = null;
                    if (value == null)
                    {
                        return LastResult = GetResult.Cancel;
                    }
                    if (value.Length == 0)
                    {
                        // Enter at the value prompt keeps the value and goes back to the main prompt.
                        break;
                    }
                    if (option.TrySetValue(value, out string error))
                    {
                        _option = option;
                        return LastResult = GetResult.Option;
                    }
                    RhinoApp.WriteLine(error);
                }
            }
        }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => ReadAnswer(false);
    }

    public class GetString : GetBaseClass
    {
        public GetResult Get() => ReadAnswer(true);
    }

    /// <summary>Takes the active document's pre-selected objects; there is no interactive picking.</summary>
    public class GetObject : GetBaseClass
    {
        bool _preSelect = true;
        ObjRef[] _objects = Array.Empty<ObjRef>();

        /// <summary>
        /// Only this filter is applied to the pre-selected objects. GroupSelect and SubObjectSelect
        /// are stored but never read by GetMultiple, whereas in RhinoCommon they change what
        /// picking selects.
        /// </summary>
        public ObjectType GeometryFilter { get; set; }
        public bool GroupSelect { get; set; }
        public bool SubObjectSelect { get; set; } = true;

        /// <summary>
        /// The second argument is ignored in this stub; in RhinoCommon it controls how pre-selected
        /// objects that the getter would not accept are treated.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects)
        {
            _preSelect = enable;
        }

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>maximumNumber 0 means no upper limit.</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _objects = Array.Empty<ObjRef>();
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // With pre-selection off, RhinoCommon would ask the user to pick objects. This stub
            // returns Cancel here instead, and does the same below when fewer than the minimum of
            // selected objects pass the filter.
            if (!_preSelect || doc == null)
            {
                return LastResult = GetResult.Cancel;
            }
            var picked = new List<ObjRef>();
            foreach (RhinoObject obj in doc.Objects.GetSelectedObjects())
            {
                if (GeometryFilter != ObjectType.None && (obj.ObjectType & GeometryFilter) == 0)
                {
                    continue;
                }
                if (maximumNumber > 0 && picked.Count >= maximumNumber)
                {
                    break;
                }
                picked.Add(new ObjRef(obj));
            }
            if (picked.Count == 0 || picked.Count < minimumNumber)
            {
                return LastResult = GetResult.Cancel;
            }
            _objects = picked.ToArray();
            return LastResult = GetResult.Object;
        }

        public ObjRef Object(int index) => _objects[index];

        public ObjRef[] Objects() => (ObjRef[])_objects.Clone();
    }
}
