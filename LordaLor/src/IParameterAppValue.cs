using System.Collections.Generic;
using NetParamLibCS;
using System.ComponentModel;

namespace LordaLor
{
    //! Parameter application that just holds a value
    //! Read only or read/write, depending on the Net Manager
    //!
    public interface IParameterAppValue<TValue>
    {
        /// <summary>
        /// Writes may be refused when the parameter is read-only.
        /// </summary>
        TValue Value
        {
            get;
            set;
        }

        /// <summary>
        /// Raised when the value changes on the simulator side.
        /// </summary>
        event PropertyChangedEventHandler ValueChanged;
    }
}
