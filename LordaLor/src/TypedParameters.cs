/*
 * Typed views of a simulator parameter: reads pass generic.Value through Parse, writes send
 * Format's text to generic.ObjectValue, and change events are forwarded to the ParameterGeneric.
 * Subclasses fix the wire type as double, bool, int or string and add what their interface needs:
 * Trigger, the enum's items, mapping a number to an enum member, splitting a sample list, or
 * passing events on only while subscribed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace LordaLor
{
    /// <summary>
    /// A simulator parameter read and written as T; the text on the wire uses the invariant culture and
    /// "1"/"0" for booleans. Reads, writes and change events go through ParameterGeneric.
    /// </summary>
    internal class TypedParameter<T> : IParameterAppValue<T>
    {
        protected readonly ParameterGeneric generic;
        /// <summary>
        /// Used directly by Trigger and by the enum's Items.
        /// </summary>
        protected readonly NetParamLibCS.Parameter baseParameter;

        public TypedParameter(string name, NetParamLibCS.Parameter parameter)
        {
            generic = new ParameterGeneric(name, parameter);
            baseParameter = parameter;
        }

        public T Value
        {
            get { return Parse<T>(generic.Value); }
            set { generic.ObjectValue = Format(value); }
        }

        public event PropertyChangedEventHandler ValueChanged
        {
            // Handlers are registered on the ParameterGeneric itself and see whatever sender it
            // raises with.
            add { generic.ValueChanged += value; }
            remove { generic.ValueChanged -= value; }
        }

        internal static TResult Parse<TResult>(string text)
        {
            // Booleans are checked first, so null or empty reads as false; only "1" or "true" in
            // any case is true.
            if (typeof(TResult) == typeof(bool))
                return (TResult)(object)(text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(text))
                return default(TResult);
            // Parsed as double and rounded: "72.6" gives 73 and "2.5" gives 2, as Math.Round
            // rounds halves to even; non-numeric text throws FormatException.
            if (typeof(TResult) == typeof(int))
                return (TResult)(object)(int)Math.Round(double.Parse(text, CultureInfo.InvariantCulture));
            return (TResult)Convert.ChangeType(text, typeof(TResult), CultureInfo.InvariantCulture);
        }

        internal static string Format(object value)
        {
            // Booleans go out as "1"/"0"; the invariant culture writes 36.6 as "36.6" whatever the
            // machine's culture.
            if (value is bool)
                return (bool)value ? "1" : "0";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    internal class ParameterModelDouble : TypedParameter<double>, IParameterModelDouble
    {
        public ParameterModelDouble(string name, NetParamLibCS.Parameter parameter) : base(name, parameter) { }
    }

    internal class ParameterAppEvent : TypedParameter<bool>, IParameterAppEventBool
    {
        public ParameterAppEvent(string name, NetParamLibCS.Parameter parameter) : base(name, parameter) { }

        public void Trigger()
        {
            baseParameter.Trigger();
        }
    }

    internal class ParameterModelEnum : TypedParameter<int>, IParameterModelEnum
    {
        public ParameterModelEnum(string name, NetParamLibCS.Parameter parameter) : base(name, parameter) { }

        public IEnumerable<KeyValuePair<string, int>> Items
        {
            get { return baseParameter.EnumItems; }
        }
    }

    internal class ParameterAppEnum<T> : TypedParameter<int>, IParameterAppEnum<T> where T : struct
    {
        public ParameterAppEnum(string name, NetParamLibCS.Parameter parameter) : base(name, parameter) { }

        /// <summary>
        /// Explicit, so only the interface sees T?; through the class, Value stays the inherited
        /// int.
        /// </summary>
        T? IParameterAppEnum<T>.Value
        {
            get
            {
                var number = Value;
                // With T = ExtraSystoleEnum, 3 gives PVC and 7 gives null; Enum.IsDefined with an
                // int needs T's underlying type to be int.
                return Enum.IsDefined(typeof(T), number) ? (T)Enum.ToObject(typeof(T), number) : null;
            }
        }
    }

    /// <summary>
    /// Samples as "time:value" pairs separated by ';'.
    /// </summary>
    internal class ParameterAppTimeList<T> : TypedParameter<string>, IParameterAppTimeList<T>
    {
        public ParameterAppTimeList(string name, NetParamLibCS.Parameter parameter) : base(name, parameter) { }

        IEnumerable<KeyValuePair<int, T>> IParameterAppTimeList<T>.Value
        {
            get
            {
                // "0:1.5;20:2;" with T = double gives (0, 1.5) and (20, 2); the empty entry is
                // dropped, null gives an empty list, a sample without ':' throws. Rebuilt on each
                // read.
                return (Value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(sample => sample.Split(':'))
                    .Select(pair => new KeyValuePair<int, T>(Parse<int>(pair[0]), Parse<T>(pair[1])))
                    .ToList();
            }
        }
    }

    internal class UserDefinedVariableString : TypedParameter<string>, IUserDefinedVariableString
    {
        private event PropertyChangedEventHandler changed;

        public UserDefinedVariableString(string name, NetParamLibCS.Parameter parameter) : base(name, parameter)
        {
            Name = name;
            // Subscribed once; events go on with this as sender, and are dropped while
            // IsSubscribed is false.
            generic.ValueChanged += (sender, e) =>
            {
                if (IsSubscribed)
                    changed?.Invoke(this, e);
            };
        }

        public string Name { get; }

        public bool IsSubscribed { get; set; }

        /// <summary>
        /// Raised only while IsSubscribed is set.
        /// </summary>
        public new event PropertyChangedEventHandler ValueChanged
        {
            // Handlers land in changed rather than on the ParameterGeneric, which is what lets
            // IsSubscribed gate them.
            add { changed += value; }
            remove { changed -= value; }
        }
    }
}
