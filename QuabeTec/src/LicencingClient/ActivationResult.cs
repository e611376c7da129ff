using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace QuabeTec.LicencingClient
{
    [Serializable()]
    [DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "ActivationResult", Namespace = "http://schemas.datacontract.org/2004/07/CaldaNixLicencing")]
    internal class ActivationResult : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged
    {

        [NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [OptionalField()]
        private System.Guid ActivationIDField;

        [OptionalField()]
        private bool ActivationSuccessfulField;

        [OptionalField()]
        private byte[] DataField;

        [OptionalField()]
        private ActivationState StateField;

        [System.ComponentModel.Browsable(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return extensionDataField;
            }
            set
            {
                extensionDataField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Guid ActivationID
        {
            get
            {
                return ActivationIDField;
            }
            set
            {
                if (!ActivationIDField.Equals(value))
                {
                    ActivationIDField = value;
                    RaisePropertyChanged("ActivationID");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        internal bool ActivationSuccessful
        {
            get
            {
                return ActivationSuccessfulField;
            }
            set
            {
                if (!ActivationSuccessfulField.Equals(value))
                {
                    ActivationSuccessfulField = value;
                    RaisePropertyChanged("ActivationSuccessful");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        internal byte[] Data
        {
            get
            {
                return DataField;
            }
            set
            {
                if ((DataField != value))
                {
                    DataField = value;
                    RaisePropertyChanged("Data");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        internal ActivationState State
        {
            get
            {
                return StateField;
            }
            set
            {
                if (!StateField.Equals(value))
                {
                    StateField = value;
                    RaisePropertyChanged("State");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
