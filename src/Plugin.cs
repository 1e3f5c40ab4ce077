/*
 * Runs Baggi as a BepInEx plugin: Awake creates the config and logging, and Start decides once per
 * session what is patched. A disabled config gets only the item-returning patch, a server build or
 * a conflicting mod gets nothing, and otherwise the storage, lock and stack-lock groups are
 * applied. While active, Update drives the quick bar and its keys, and LateUpdate builds and
 * refreshes the slot panel. A throw from either goes to PanelFailed, which sets _panelBroken so
 * that StorageOn turns false. ReleaseOnLoad then moves slot items back into the bag whenever slots
 * are off.
 */
namespace PeldeBex.Baggi
{
    using System;
    using System.Linq;
    using BepInEx;
    using BepInEx.Bootstrap;
    using HarmonyLib;
    using UnityEngine;
    using PeldeBex.Baggi.Patches;
    using PeldeBex.Core;

    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string Guid = Names.Guid;
        private const string Name = "PeldeBex Baggi";
        private const string Version = "1.0.0";

        internal static ModInfo Mod;
        internal static ModConfig Cfg;

        /// <summary>The panel and its slots, applied together.</summary>
        internal static PatchGroup Storage;

        /// <summary>The UI that shows and toggles locks.</summary>
        internal static PatchGroup Locks;

        /// <summary>The patch that keeps locked items out of Place stacks.</summary>
        internal static PatchGroup StackLocks;

        /// <summary>
        /// The item-returning code, on its own - so it stands up even when the storage panel
        /// did not. This is the part that keeps a mod removal safe.
        /// </summary>
        internal static PatchGroup Release;

        /// <summary>
        /// Set only by PanelFailed and never cleared, so after one failure StorageOn stays false
        /// for the rest of the session even though the storage patches remain applied.
        /// </summary>
        private static bool _panelBroken;

        /// <summary>True once Baggi will act this session. False under a server build and behind another inventory mod.</summary>
        internal static bool Active { get; private set; }

        /// <summary>Slots on. False when the panel could not be applied or after it broke; items then return to the bag.</summary>
        internal static bool StorageOn
        {
            // False in three cases: Storage is null because Start returned before applying it, the
            // group failed to apply, or the panel broke.
            get { return Storage != null && Storage.Applied && !_panelBroken; }
        }

        private void Awake()
        {
            // Awake runs before Start, so Mod and Cfg exist by the time Start and the patch groups
            // use them.
            Mod = new ModInfo(Guid, Name, Version);
            Cfg = new ModConfig(Config);

            // A delegate is passed rather than a value, so the debug setting is read whenever Log
            // calls it.
            Log.Init(Logger, () => Cfg.DebugLogging.Value);
        }

        private void Start()
        {
            // When disabled, Active stays false, so Update and LateUpdate do nothing; only the
            // release patch goes in, so items left in slots return to the bag on load.
            if (!Cfg.Enabled.Value)
            {
                Log.Info("Disabled in config. No patches.");
                ApplyRelease();
                return;
            }

            // Batch mode or a null graphics device means nothing is drawn; this returns before any
            // patch, including the release patch.
            if (Application.isBatchMode || SystemInfo.graphicsDeviceType ==
                UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                Log.Info(Mod.Name + " " + Mod.Version + " is client-only. Nothing to do on a server.");
                return;
            }

            string conflict = FindConflict();

            // Returns with Active false and no group applied.
            if (conflict != null)
            {
                Log.Warning("Another inventory mod is loaded (" + conflict + "). Baggi turns itself off and the game's own inventory is used. Remove one of the two to change that.");
                return;
            }

            Active = true;

            // If this fails, StorageOn is false and the release patch is added. Locks and
            // StackLocks are still applied either way.
            Storage = PatchGroup.Apply(Mod, Names.StorageGroup, StoragePatches.All);

            if (!Storage.Applied)
            {
                Log.Error("The storage patches could not be applied, so slots hold nothing this session. Anything found in a slot goes back into the bag when you load.");
                ApplyRelease();
            }

            Locks = PatchGroup.Apply(Mod, Names.LocksGroup, LockPatches.All);
            StackLocks = PatchGroup.Apply(Mod, Names.StackLocksGroup, new[] { typeof(StackLockPatch.SkipLocked) });

            // The key labels are drawn on the slot panel and on the quick bar, so a changed key
            // rebuilds both.
            foreach (var key in new[] { Cfg.QuickSlot1, Cfg.QuickSlot2, Cfg.QuickSlot3 })
                key.SettingChanged += delegate
                {
                    // This only tears down. QuickBar rebuilds on its next Update because its root
                    // is gone, and LateUpdate rebuilds the slot panel when SlotPanel.Built is
                    // false.
                    try { SlotPanel.Destroy(); QuickBar.Destroy(); }
                    catch (Exception e) { Log.Warning("Could not redraw the key labels: " + e.Message); }
                };

            ReleaseCommand.Register();

            Log.Info(Mod.Name + " " + Mod.Version + " loaded. Slots "
                + (StorageOn ? "on" : "off") + ", locks " + (Locks.Applied ? "on" : "off")
                + ", Place stacks skips locked items " + (StackLocks.Applied ? "yes" : "no") + ".");
        }

        private static void ApplyRelease()
        {
            // The null check keeps the release group to a single application. It can be reached
            // from Start when disabled, from a failed storage apply, and from PanelFailed.
            if (Release == null)
                Release = PatchGroup.Apply(Mod, "returning slot items to the bag",
                    new[] { typeof(ReleaseOnLoad) });
        }

        private string FindConflict()
        {
            // Reads a comma-separated list of plugin GUIDs; for example " a.b , ,c.d" yields "a.b"
            // then "c.d". Returns the first one that is loaded, or null when none is loaded or the
            // setting is empty.
            return Cfg.ConflictingPlugins.Value.Split(',')
                .Select(g => g.Trim())
                .Where(g => g.Length > 0)
                .FirstOrDefault(g => Chainloader.PluginInfos.ContainsKey(g));
        }

        private void Update()
        {
            if (!Active) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            if (!StorageOn) return;

            // The quick bar is refreshed before the input check, so tiles update even while input
            // is blocked; a throw counts as a panel failure.
            try { QuickBar.Update(player); }
            catch (Exception e) { PanelFailed(player, e); return; }

            // Keys work only when the player takes input and the inventory is closed. The else-if
            // chain uses at most one slot per frame, lowest first.
            if (!player.TakeInput() || InventoryGui.IsVisible()) return;

            if (Pressed(Cfg.QuickSlot1.Value)) QuickBar.Use(player, 0);
            else if (Pressed(Cfg.QuickSlot2.Value)) QuickBar.Use(player, 1);
            else if (Pressed(Cfg.QuickSlot3.Value)) QuickBar.Use(player, 2);
        }

        private void LateUpdate()
        {
            if (!Active || !StorageOn) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            try
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null) return;

                // The panel is built lazily, once InventoryGui exists, and refreshed only while it
                // is visible.
                if (!SlotPanel.Built)
                    SlotPanel.Build(gui);

                if (InventoryGui.IsVisible())
                    SlotPanel.Refresh(gui, player);
            }
            catch (Exception e)
            {
                PanelFailed(player, e);
            }
        }

        private static bool Pressed(KeyCode key)
        {
            // KeyCode.None means the key is unbound and is never pressed.
            return key != KeyCode.None && ZInput.GetKeyDown(key, false);
        }

        private static void PanelFailed(Player player, Exception e)
        {
            Log.Error("The slot panel failed, so Baggi stops holding items in slots this session. " + e);
            // The flag is set first, so StorageOn is false at once and later frames skip the
            // panel. The message and teardown are wrapped in their own try blocks so a second
            // failure cannot stop the release below.
            _panelBroken = true;

            try { player.Message(MessageHud.MessageType.Center, "Baggi's gear slots stopped working. Your slot items are back in the bag.", 0, null); }
            catch { }
            try { SlotPanel.Destroy(); QuickBar.Destroy(); }
            catch { }

            // Slots.Release returns how many items did not fit in the bag.
            int left = Slots.Release(player.GetInventory());
            if (left > 0)
                Log.Warning(left + " slot item(s) did not fit in the bag; they stay below it and the game drops them at your feet when you next spawn.");

            // Adds the release patch, so later loads this session also empty the slots.
            ApplyRelease();
        }

        private void OnDestroy()
        {
            // Teardown on plugin destruction; exceptions are ignored.
            try { SlotPanel.Destroy(); QuickBar.Destroy(); }
            catch { }
        }

        /// <summary>
        /// The other half of safe removal: if Baggi's slots are off, the items it was holding in slots go
        /// back into the bag, where the game saves them.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Load")]
        internal static class ReleaseOnLoad
        {
            private static void Postfix(Player __instance)
            {
                // Runs after Player.Load, and only when slots are off.
                if (StorageOn || __instance == null) return;

                try
                {
                    var inv = __instance.GetInventory();
                    int held = SlotRules.CountInSlots(Slots.Wrap(inv));
                    if (held == 0) return;

                    // ReleaseAll is given the bag's width and height and returns the count left
                    // over. For example, held 5 and left 2 logs "moved 3" and "2 did not fit".
                    int left = SlotRules.ReleaseAll(Slots.Wrap(inv), inv.GetWidth(), inv.GetHeight());
                    Log.Info("Baggi is off: moved " + (held - left) + " item(s) out of its slots into the bag"
                        + (left > 0 ? "; " + left + " did not fit and the game will drop them at your feet." : "."));
                }
                catch (Exception e)
                {
                    Log.Error("Releasing slot items failed. " + e.Message);
                }
            }
        }
    }
}
