/*
 * Describes one port, or one run of ports, that an instance claims: its number, protocol, address,
 * the provisioning setting behind it, and links to a parent port. Equality and hashing use only
 * the number and protocol, so usages from different instances or addresses count as the same port.
 * FromPortRequirement builds a usage from a module's requirement. Clone copies every property so a
 * caller can rebind the instance and address, and ToSummary keeps the number, protocol, name,
 * range and minimum listening count.
 */
using System.Net;
using Newtonsoft.Json;
using ModuleShared;

namespace InstanceManagerPlugin;

public sealed class PortUsage : IEquatable<PortUsage>, ICloneable
{
    public int PortNumber { get; set; }
    public PortProtocol Protocol { get; set; }
    [JsonIgnore] public AMPInstanceBase ByInstance { get; set; }
    public string ProvisionNodeName { get; set; }
    public bool Verified { get; set; }
    public string Description { get; set; }
    public int Range { get; set; }
    public int MinListening { get; set; }
    [JsonIgnore] public IPAddress AssociatedAddress { get; set; }
    public bool IsUserDefined { get; set; }

    public bool IsChild { get; set; }
    public string ParentRef { get; set; }
    public string ParentNode { get; set; }
    public int Offset { get; set; }

    public bool IsFirewallTarget
    {
        get
        {
            if (PortNumber == 0)
                return false;
            if (AssociatedAddress == null)
                return false;
            if (IPAddress.IsLoopback(AssociatedAddress))
                return false;

            return true;
        }
    }

    public override bool Equals(object obj)
    {
        if (obj is PortUsage usage)
            return Equals(usage);
        return false;
    }

    public bool Equals(PortUsage other)
    {
        return other != null &&
               PortNumber == other.PortNumber &&
               Protocol == other.Protocol;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(PortNumber, Protocol);
    }

    /// <summary>
    /// Two nulls are equal; otherwise the ports are compared by number and protocol.
    /// </summary>
    public static bool operator ==(PortUsage left, PortUsage right)
    {
        if (left is null)
            return right is null;
        return left.Equals(right);
    }

    public static bool operator !=(PortUsage left, PortUsage right)
    {
        return !(left == right);
    }

    public override string ToString()
    {
        // Range is the number of ports starting at PortNumber, so 27015 with Range 3 prints
        // "27015-27017 TCP", while a Range of 0 or 1 prints the single number.
        string res = Range > 1 ? 
            $"{PortNumber}-{PortNumber + Math.Max(1, Range) - 1}" :
            PortNumber.ToString();
        return $"{res} {Protocol}";
    }

    /// <summary>
    /// References are copied as they stand, so ByInstance and AssociatedAddress are shared with the
    /// source.
    /// </summary>
    public PortUsage Clone()
        => new()
        {
            PortNumber = PortNumber,
            Protocol = Protocol,
            ByInstance = ByInstance,
            ProvisionNodeName = ProvisionNodeName,
            Verified = Verified,
            Description = Description,
            Range = Range,
            MinListening = MinListening,
            AssociatedAddress = AssociatedAddress,
            IsUserDefined = IsUserDefined,
            IsChild = IsChild,
            ParentRef = ParentRef,
            ParentNode = ParentNode,
            Offset = Offset
        };

    object ICloneable.Clone() => Clone();

    public static PortUsage FromPortRequirement(
        PortRequirement requirement,
        AMPInstanceBase instance = null,
        string portListNode = null)
    {
        // Ports built from a requirement are marked verified and not user-defined; the address is
        // the instance's application address, or null when no instance is given.
        return new PortUsage()
        {
            PortNumber = requirement.Port,
            Description = requirement.Name,
            Range = requirement.Range,
            MinListening = requirement.MinListening,
            Protocol = requirement.Protocol,
            IsUserDefined = false,
            Verified = true,
            ProvisionNodeName = PortRequirement.RefNode(portListNode, requirement.Ref),
            AssociatedAddress = instance?.ApplicationIPAddress,
            ByInstance = instance,
            Offset = requirement.Offset
        };
    }

    public PortSummary ToSummary()
        => new()
        {
            Port = PortNumber,
            Protocol = Protocol,
            Name = Description,
            Range = Range,
            MinListening = MinListening
        };
}
