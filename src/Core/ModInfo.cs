namespace PeldeBex.Core
{
    /// <summary>
    /// Who the mod is: its GUID, name and version, and the harmony ids its patch groups use.
    /// </summary>
    public sealed class ModInfo
    {
        public readonly string Guid;
        public readonly string Name;
        public readonly string Version;

        public ModInfo(string guid, string name, string version)
        {
            Guid = guid;
            Name = name;
            Version = version;
        }

        /// <summary>One id per group: the GUID, then the group's name.</summary>
        public string HarmonyId(string group)
        {
            return Guid + "." + group;
        }
    }
}
