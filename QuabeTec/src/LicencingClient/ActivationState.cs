using System.Runtime.Serialization;

namespace QuabeTec.LicencingClient
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "ActivationState", Namespace = "http://schemas.datacontract.org/2004/07/CaldaNixLicencing")]
    internal enum ActivationState : int
    {

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Success = 0,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoSuchKey = 1,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExpiredKey = 2,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        DisabledKey = 3,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        LimitReached = 4,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        GiftKey = 5,
    }
}
