namespace PeldeBex.Baggi
{
    /// <summary>
    /// The nine slots. SlotLayout relies on the gear slots being 0–5 and the quick slots 6–8.
    /// </summary>
    public enum Slot
    {
        None = -1,
        Helmet = 0,
        Chest = 1,
        Legs = 2,
        Cape = 3,
        Utility = 4,
        Trinket = 5,
        Quick1 = 6,
        Quick2 = 7,
        Quick3 = 8,
    }

    /// <summary>
    /// An item as the placement rules see it: where it sits, whether it is worn, the gear slot it
    /// belongs in and the slot tag it carries through a save.
    /// </summary>
    public interface IPlaced
    {
        int X { get; set; }
        int Y { get; set; }
        bool Equipped { get; }
        Slot GearSlot { get; }
        string SlotTag { get; set; }
    }
}
