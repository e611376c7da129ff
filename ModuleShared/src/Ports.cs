using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ModuleShared
{
    public enum PortProtocol { TCP, UDP, Both }

    /// <summary>A port (or run of ports) that an application needs.</summary>
    public class PortRequirement
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Port { get; set; }
        public int Range { get; set; } = 1;
        public PortProtocol Protocol { get; set; } = PortProtocol.Both;
        public int MinListening { get; set; }
        /// <summary>The name this port is known by within its list of ports, and its distance from the port it follows.</summary>
        public string Ref { get; set; }
        public int Offset { get; set; }

        /// <summary>The setting node of a port within a list node: "List.Ref", or the list node itself when it has no Ref.</summary>
        public static string RefNode(string listNode, string reference) => string.IsNullOrEmpty(reference) ? listNode : $"{listNode}.{reference}";
    }

    public class PortSummary
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public int Range { get; set; } = 1;
        public PortProtocol Protocol { get; set; }
        public int MinListening { get; set; }

        public static PortSummary FromRequirement(PortRequirement r) =>
            new() { Name = r.Name, Port = r.Port, Range = r.Range, Protocol = r.Protocol, MinListening = r.MinListening };

        /// <summary>The port settings (custom field types TCPPort, UDPPort, TCPUDPPort) of the stores.</summary>
        public static IEnumerable<PortSummary> FromSettingStores(IEnumerable<SettingStore> stores) =>
            from store in stores
            from sectionField in store.SectionFields
            let section = sectionField.GetValue(store)
            from field in sectionField.FieldType.GetFields()
            let setting = field.GetCustomAttribute<WebSettingAttribute>()
            where setting != null && setting.CustomFieldType is "TCPPort" or "UDPPort" or "TCPUDPPort" && field.FieldType == typeof(int)
            select new PortSummary
            {
                Name = setting.Name,
                Port = (int)field.GetValue(section),
                Protocol = setting.CustomFieldType switch { "TCPPort" => PortProtocol.TCP, "UDPPort" => PortProtocol.UDP, _ => PortProtocol.Both }
            };
    }

    public class ListeningPortSummary
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public int Range { get; set; }
        public PortProtocol Protocol { get; set; }
        public int MinListening { get; set; }
        public int ListeningCount { get; set; }
        public bool Listening { get; set; }

        public static ListeningPortSummary FromPortSummary(PortSummary p) =>
            new() { Name = p.Name, Port = p.Port, Range = p.Range, Protocol = p.Protocol, MinListening = p.MinListening };
    }
}
