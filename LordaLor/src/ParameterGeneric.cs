/*
 * Exposes a NetParamLibCS.Parameter as a string-valued parameter. Value and ObjectValue both read
 * and write its paramValue, and a write goes through only when CanWrite is true. Change
 * notification is wired lazily: the first ValueChanged subscriber registers one callback on the
 * wrapped parameter, and that callback then raises ValueChanged.
 */
using System;
using NetParamLibCS;
using NetDataLib;
using System.ComponentModel;
namespace LordaLor
{
    internal class ParameterGeneric : Parameter, IParameterGeneric
    {
#region Private members
        private NetParamLibCS.Parameter parameter;
        /// <summary>
        /// Stays true once set, because removing handlers never unregisters the callback from the
        /// wrapped parameter.
        /// </summary>
        private bool isCallbackSet = false;
        private event PropertyChangedEventHandler valueChanged;
        /// <summary>
        /// The received bytes are ignored; subscribers get only the parameter name and must read
        /// Value themselves.
        /// </summary>
        private void OnChanged(byte[] aData)
        {
            if (valueChanged != null)
                valueChanged(this, new PropertyChangedEventArgs(parameter.Name));
        }
        #endregion
        
        #region Constructors and Destructor

        public ParameterGeneric(string name, NetParamLibCS.Parameter parameter)
        {
            // Checked up front because every member dereferences parameter.
            if (parameter == null)
                throw new ArgumentNullException("ParameterGeneric.Constructor called with null parameter");
            
            this.name = name;
            this.parameter = parameter;
        }

        #endregion

        #region Methods

        protected override NetParamLibCS.Parameter BaseParameter
        {
            get { return parameter;}
        }
        
        #endregion

        #region Properties

        public string Value //setter/getter for Value
        {
            get
            {
                return parameter.paramValue;
            }
            set
            {
                if (CanWrite)
                    parameter.paramValue = value;
                else
                    ParameterHelper.ThrowWriteParameterNotAllowed(this);
            }
        }

        public override object ObjectValue
        {
            get
            {
                return parameter.paramValue;
            }
            set
            {
                // Any object is stored as its string form, so an int 5 is written as "5".
                if (CanWrite)
                    parameter.paramValue = System.Convert.ToString(value);
                else
                    ParameterHelper.ThrowWriteParameterNotAllowed(this);
            }
        }
        #endregion

        #region Event/Delegate
        public event PropertyChangedEventHandler ValueChanged
        {
            add
            {
                // Registers at most one callback however many handlers are added, so each change
                // raises the event once.
                if (!isCallbackSet)
                {
                    parameter.AddOnChangeCallback(new ByteArrayDelegate(OnChanged));
                    isCallbackSet = true;
                }

                valueChanged += value;
            }
            remove
            {
                valueChanged -= value;
            }
        }

        #endregion
    }
}
