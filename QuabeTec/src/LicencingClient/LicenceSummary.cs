using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace QuabeTec.LicencingClient
{
    [Serializable()]
    [DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "LicenceSummary", Namespace = "http://schemas.datacontract.org/2004/07/CaldaNixLicencing")]
    internal class LicenceSummary : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged
    {

        [NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [OptionalField()]
        private System.Nullable<System.DateTime> ExpiresField;

        [OptionalField()]
        private System.Guid GradeField;

        [OptionalField()]
        private string GradeNameField;

        [OptionalField()]
        private System.Guid LicenceKeyField;

        [OptionalField()]
        private System.Guid ProductField;

        [OptionalField()]
        private string ProductNameField;

        [OptionalField()]
        private int UsageField;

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
        internal System.Nullable<System.DateTime> Expires
        {
            get
            {
                return ExpiresField;
            }
            set
            {
                if (!ExpiresField.Equals(value))
                {
                    ExpiresField = value;
                    RaisePropertyChanged("Expires");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Guid Grade
        {
            get
            {
                return GradeField;
            }
            set
            {
                if (!GradeField.Equals(value))
                {
                    GradeField = value;
                    RaisePropertyChanged("Grade");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        internal string GradeName
        {
            get
            {
                return GradeNameField;
            }
            set
            {
                if ((GradeNameField != value))
                {
                    GradeNameField = value;
                    RaisePropertyChanged("GradeName");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Guid LicenceKey
        {
            get
            {
                return LicenceKeyField;
            }
            set
            {
                if (!LicenceKeyField.Equals(value))
                {
                    LicenceKeyField = value;
                    RaisePropertyChanged("LicenceKey");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Guid Product
        {
            get
            {
                return ProductField;
            }
            set
            {
                if (!ProductField.Equals(value))
                {
                    ProductField = value;
                    RaisePropertyChanged("Product");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        internal string ProductName
        {
            get
            {
                return ProductNameField;
            }
            set
            {
                if ((ProductNameField != value))
                {
                    ProductNameField = value;
                    RaisePropertyChanged("ProductName");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        internal int Usage
        {
            get
            {
                return UsageField;
            }
            set
            {
                if (!UsageField.Equals(value))
                {
                    UsageField = value;
                    RaisePropertyChanged("Usage");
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
