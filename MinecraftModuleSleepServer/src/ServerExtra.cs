using System;

namespace MinecraftModule.SleepServer
{
    /// <summary>
    /// Server Extra data
    /// </summary>
    [Serializable]
    public class ServerExtra
    {
       /// <summary>
       /// Lowercase name sets the JSON key "text" under default Newtonsoft.Json settings.
       /// </summary>
       public string text { get; set; }
    }
}
