using System;

namespace PeldeBex.Baggi
{
    /// <summary>
    ///     Where every Baggi that carries gear lays it out.
    ///
    ///     Row 10 is the gear row: helmet, chest, legs, cape, utility belt, trinket.
    ///     Row 11 is the bottom row: quick items 1–3.
    /// </summary>
    public static class SlotLayout
    {
        public const int GearRow = 10;     // the gear row
        public const int QuickRow = 11;    // the bottom quick row
        public const int GearCount = 6;    // helmet, chest, legs, cape, utility, trinket
        public const int QuickCount = 3;
        public const int Count = GearCount + QuickCount;
        /// <summary>
        /// The gear row spans six columns, so a narrower grid could not hold it.
        /// </summary>
        public const int MinWidth = 6;

        // Slot order: the gear row left to right, then the quick items.
        public static readonly Slot[] All = { Slot.Helmet, Slot.Chest, Slot.Legs, Slot.Cape, Slot.Utility,
                                              Slot.Trinket, Slot.Quick1, Slot.Quick2, Slot.Quick3 };

        /// <summary>
        /// Relies on the gear slots being enum values 0–5 and the quick slots 6–8, in the same
        /// order as All.
        /// </summary>
        public static bool IsGear(Slot slot) => (int)slot >= 0 && (int)slot < GearCount;
        public static bool IsQuick(Slot slot) => (int)slot >= GearCount && (int)slot < Count;

        /// <summary>The column a slot sits in within its row, or -1.</summary>
        public static int X(Slot slot) => IsGear(slot) ? (int)slot : IsQuick(slot) ? (int)slot - GearCount : -1;

        /// <summary>The row a slot sits in: the gear row, the quick row, or -1.</summary>
        public static int Y(Slot slot) => IsGear(slot) ? GearRow : IsQuick(slot) ? QuickRow : -1;

        /// <summary>
        /// This is the inverse of X and Y. For example, (1, 11) gives GearCount + 1 = 7, which is
        /// Quick2. Any cell outside the two rows gives None.
        /// </summary>
        public static Slot At(int x, int y) =>
            y == GearRow && x >= 0 && x < GearCount ? (Slot)x :
            y == QuickRow && x >= 0 && x < QuickCount ? (Slot)(GearCount + x) : Slot.None;

        public static bool IsSlotPosition(int x, int y) => At(x, y) != Slot.None;

        /// <summary>The gear slot a real item's ItemDrop.ItemData.ItemType.ToString() places in, or None.</summary>
        public static Slot GearSlotFor(string itemTypeName)
        {
            // These must match the ItemType member names exactly, since the match is
            // case-sensitive.
            switch (itemTypeName)
            {
                case "Helmet": return Slot.Helmet;
                case "Chest": return Slot.Chest;
                case "Legs": return Slot.Legs;
                case "Shoulder": return Slot.Cape;        // capes sit in ItemType.Shoulder, as in vanilla
                case "Utility": return Slot.Utility;
                case "Trinket": return Slot.Trinket;
                default: return Slot.None;                // tools, weapons, and anything not worn
            }
        }

        // tag value naming a slot
        public static string TagValue(Slot slot)
        {
            switch (slot)
            {
                case Slot.Helmet: return "helmet";
                case Slot.Chest: return "chest";
                case Slot.Legs: return "legs";
                case Slot.Cape: return "cape";
                case Slot.Utility: return "utility";
                case Slot.Trinket: return "trinket";
                case Slot.Quick1: return "q1";
                case Slot.Quick2: return "q2";
                case Slot.Quick3: return "q3";
                // Covers None and any value outside the nine slots; FromTag maps it back to None.
                default: return "";
            }
        }

        /// <summary>
        /// This is the inverse of TagValue, using a case-sensitive match. Null, empty or unknown
        /// text gives None.
        /// </summary>
        public static Slot FromTag(string value)
        {
            if (value == null) return Slot.None;
            foreach (var slot in All)
                if (string.Equals(TagValue(slot), value, StringComparison.Ordinal)) return slot;
            return Slot.None;
        }
    }
}
