/*
 * Adds a console command that empties Baggi's slots into the bag. Run counts the items held in
 * slots and calls Slots.Release. It then reports how many moved and how many did not fit, both
 * through Slots.Tell and as the command's output.
 */
namespace PeldeBex.Baggi
{
    using System;
    using PeldeBex.Core;

    /// <summary>
    /// Moves everything back out of the slots into the bag, so nothing is left in a slot when
    /// Baggi is removed.
    /// </summary>
    internal static class ReleaseCommand
    {
        public const string Name = "baggi_release";

        internal static void Register()
        {
            try
            {
                // Called from Start; a failure here is logged and does not stop loading.
                new Terminal.ConsoleCommand(Name,
                    "moves every item in Baggi's slots into the bag, to get ready for removing Baggi",
                    delegate (Terminal.ConsoleEventArgs args) { return Run(args); });
            }
            catch (Exception e)
            {
                Log.Error("Could not add the baggi_release command: " + e);
            }
        }

        internal static string Run(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "No character is loaded.";

            var inv = player.GetInventory();
            int held = SlotRules.CountInSlots(Slots.Wrap(inv));

            if (held == 0) return "Nothing is in Baggi's slots. Removing Baggi loses nothing.";

            // Moved is held minus left. For example, held 4 and left 1 reports 3 moved and 1 that
            // did not fit.
            int left = Slots.Release(inv);
            string msg = left == 0
                ? "Moved " + (held - left) + " item(s) into the bag. Removing Baggi now loses nothing."
                : "Moved " + (held - left) + " item(s) into the bag; " + left + " did not fit. " +
                  "Free " + left + " bag cell(s) and run it again, or the game will drop them at your feet when you load without Baggi.";

            Slots.Tell(msg);
            return msg;
        }
    }
}
