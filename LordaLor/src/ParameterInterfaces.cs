using System.Collections.Generic;
using System.ComponentModel;

namespace LordaLor
{
    /// <summary>
    /// A parameter seen as its raw text value.
    /// </summary>
    public interface IParameterGeneric
    {
        /// <summary>
        /// Writes are refused when the parameter is read-only.
        /// </summary>
        string Value { get; set; }

        /// <summary>
        /// Raised when the value changes on the simulator side.
        /// </summary>
        event PropertyChangedEventHandler ValueChanged;
    }

    /// <summary>
    /// An application event that can be sent to the simulator.
    /// </summary>
    public interface IParameterAppEvent
    {
        /// <summary>
        /// Sends the event.
        /// </summary>
        void Trigger();

        /// <summary>
        /// Raised when the event's state changes on the simulator side.
        /// </summary>
        event PropertyChangedEventHandler ValueChanged;
    }

    /// <summary>
    /// An application event with an on/off state.
    /// </summary>
    public interface IParameterAppEventBool : IParameterAppEvent
    {
        /// <summary>
        /// The event's current state.
        /// </summary>
        bool Value { get; }
    }

    /// <summary>
    /// A number computed by the physiological model (read only).
    /// </summary>
    public interface IParameterModelDouble
    {
        /// <summary>
        /// The model's current value.
        /// </summary>
        double Value { get; }

        /// <summary>
        /// Raised when the model value changes.
        /// </summary>
        event PropertyChangedEventHandler ValueChanged;
    }

    /// <summary>
    /// An enumerated value of the model (read only), with the names of its values.
    /// </summary>
    public interface IParameterModelEnum
    {
        /// <summary>
        /// The current value.
        /// </summary>
        int Value { get; }

        /// <summary>
        /// Each value's name and number.
        /// </summary>
        IEnumerable<KeyValuePair<string, int>> Items { get; }

        /// <summary>
        /// Raised when the value changes.
        /// </summary>
        event PropertyChangedEventHandler ValueChanged;
    }

    /// <summary>
    /// An application value that is one of the members of the enum T; null when the value is none of them.
    /// </summary>
    public interface IParameterAppEnum<T> where T : struct
    {
        /// <summary>
        /// The current value.
        /// </summary>
        T? Value { get; }

        /// <summary>
        /// Raised when the value changes.
        /// </summary>
        event PropertyChangedEventHandler ValueChanged;
    }

    /// <summary>
    /// A list of timed samples (time in ms, value), such as a waveform.
    /// </summary>
    public interface IParameterAppTimeList<T>
    {
        /// <summary>
        /// The samples last received.
        /// </summary>
        IEnumerable<KeyValuePair<int, T>> Value { get; }

        /// <summary>
        /// Raised when new samples arrive.
        /// </summary>
        event PropertyChangedEventHandler ValueChanged;
    }

    /// <summary>
    /// A variable that a user defined on the simulator.
    /// </summary>
    public interface IUserDefinedVariable
    {
        /// <summary>
        /// The variable's name.
        /// </summary>
        string Name { get; }
    }

    /// <summary>
    /// A user-defined variable holding text.
    /// </summary>
    public interface IUserDefinedVariableString : IUserDefinedVariable
    {
        /// <summary>
        /// The variable's value; setting it sends it to the simulator.
        /// </summary>
        string Value { get; set; }

        /// <summary>
        /// While true, changes made on the simulator raise ValueChanged.
        /// </summary>
        bool IsSubscribed { get; set; }

        /// <summary>
        /// Raised when the value changes on the simulator side.
        /// </summary>
        event PropertyChangedEventHandler ValueChanged;
    }
}
