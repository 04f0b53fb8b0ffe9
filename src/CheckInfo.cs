using System.Collections.Generic;

namespace SoulstoneAP
{
    /// <summary>One location from slot_data's location_info table.</summary>
    internal sealed class CheckInfo
    {
        public int Id;
        public string Name;
        public string Map;
        public string Character;
        /// <summary>Item names or profile flags ("Character: X", "Map: X", "Craft: X") the check needs.</summary>
        public readonly List<string> Needs = new List<string>();
    }
}
