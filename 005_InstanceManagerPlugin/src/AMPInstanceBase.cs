using System.Text.RegularExpressions;

namespace InstanceManagerPlugin;

public partial class AMPInstanceBase
{
    [GeneratedRegex(@"^[a-z][\w-_]*$", RegexOptions.IgnoreCase)]
    internal static partial Regex InstanceNameRules();
}
