using System;

namespace LordaLor
{
    /// <summary>
    /// Base of the parameters that wrap a simulator parameter of the network library.
    /// </summary>
    public abstract class Parameter
    {
        /// <summary>
        /// The name the parameter was asked for by.
        /// </summary>
        protected string name;

        /// <summary>
        /// The name the parameter was asked for by.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// False when the simulator refuses writes to this parameter.
        /// </summary>
        public bool CanWrite
        {
            get { return BaseParameter.IsWritable; }
        }

        /// <summary>
        /// The wrapped network-library parameter.
        /// </summary>
        protected abstract NetParamLibCS.Parameter BaseParameter { get; }

        /// <summary>
        /// The value as an object.
        /// </summary>
        public abstract object ObjectValue { get; set; }
    }

    /// <summary>
    /// Errors raised by the manikin interface.
    /// </summary>
    public class ManikinException : Exception
    {
        public ManikinException(string message) : base(message)
        {
        }
    }

    internal static class ParameterHelper
    {
        /// <summary>
        /// Refuses a write to a read-only parameter.
        /// </summary>
        public static void ThrowWriteParameterNotAllowed(Parameter parameter)
        {
            throw new ManikinException("Parameter '" + parameter.Name + "' is read-only: writing it is not allowed.");
        }
    }
}
