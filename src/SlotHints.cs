using System.Collections.Generic;
using PeldeBex.Core;
using UnityEngine;

namespace PeldeBex.Baggi
{
    /// <summary>
    ///     Gray "you could wear this here" silhouettes for Baggi's empty gear boxes, built from the icons the game already
    ///     has — not new art. We read one icon per gear slot off an ObjectDB sweep and copy it into a fresh texture whose
    ///     pixels are recolored white while keeping their alpha, so the cut-out shape stays.
    /// </summary>
    internal static class SlotHints
    {
        // One shared alpha and tint for every hint, so the boxes read as a family rather than six different items.
        public static readonly Color Tint = new Color(0.85f, 0.82f, 0.78f, 0.18f);

        // The icon a hint is cut from, by gear type — shape and silhouette matter here, not fidelity to the item it shows.
        private static readonly Dictionary<Slot, string> Preferred = new Dictionary<Slot, string>
        {
            { Slot.Helmet, "HelmetLeather" }, { Slot.Chest, "ArmorLeatherChest" },
            { Slot.Legs, "ArmorLeatherLegs" }, { Slot.Cape, "CapeDeerHide" }, { Slot.Utility, "BeltStrength" },
        };

        private static readonly Dictionary<Slot, Sprite> _sprites = new Dictionary<Slot, Sprite>();
        private static ObjectDB _builtFor;   // the database the silhouettes were cut from

        /// <summary>The tint of one gear placement's hint — trinkets and utility items read a little stronger.</summary>
        public static Color TintFor(Slot slot)
        {
            // Color is a struct, so changing this copy's alpha leaves the shared Tint untouched.
            var tint = Tint;
            if (slot == Slot.Trinket)
                tint.a = 0.24f;
            else if (slot == Slot.Utility)
                tint.a = 0.21f;
            return tint;
        }

        /// <summary>The hint for one gear slot — null before the icons have loaded.</summary>
        public static Sprite For(Slot slot)
        {
            var db = ObjectDB.instance;
            // An empty item list means the icons have not loaded yet; returning before Build
            // leaves the cache unbuilt, so a later call tries again.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
                return null;
            // The cache is keyed on the database instance, so a different ObjectDB causes a fresh
            // sweep instead of reusing sprites cut from the old one.
            if (_builtFor != db)
                Build(db);
            return _sprites.TryGetValue(slot, out var sprite) ? sprite : null;
        }

        /// <summary>One icon per gear slot off the database, preferred sprites winning, then cut into silhouettes.</summary>
        private static void Build(ObjectDB db)
        {
            // The silhouettes cut from the old database are destroyed with their textures; an
            // uncut icon is the game's own and stays.
            foreach (var old in _sprites.Values)
                if (old != null && old.name.EndsWith(" (Baggi hint)"))
                {
                    UnityEngine.Object.Destroy(old.texture);
                    UnityEngine.Object.Destroy(old);
                }
            _sprites.Clear();
            var icons = new Dictionary<Slot, Sprite>();    // first working icon seen for each slot
            foreach (var gameObject in db.m_items)
            {
                var shared = (gameObject != null ? gameObject.GetComponent<ItemDrop>() : null)?.m_itemData?.m_shared;
                if (shared == null || shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null)
                    continue;
                var slot = SlotLayout.GearSlotFor(shared.m_itemType.ToString());
                if (slot == Slot.None)
                    continue;
                // A named preference overwrites the slot, while the first-seen icon is still
                // recorded below as a fallback.
                if (Preferred.TryGetValue(slot, out var wanted) && gameObject.name == wanted)
                    _sprites[slot] = shared.m_icons[0];
                if (!icons.ContainsKey(slot))
                    icons[slot] = shared.m_icons[0];
            }

            // Whatever named preference a slot is missing falls back to whichever icon the sweep found first.
            foreach (var item in icons)
                if (!_sprites.ContainsKey(item.Key))
                    _sprites[item.Key] = item.Value;

            // Every icon goes through the same cut, so the hints read as one family.
            foreach (var slot in new List<Slot>(_sprites.Keys))
                _sprites[slot] = Silhouette(_sprites[slot]);
            // Marked built only after every slot is filled, so a sweep that throws partway is
            // repeated on the next call.
            _builtFor = db;
            Log.Debug("Slot hints found for: "
                + string.Join(", ", new List<Slot>(_sprites.Keys).ConvertAll(s => s.ToString()).ToArray()));
        }

        /// <summary>
        ///     A copy of an icon with every pixel painted white and its alpha kept, so it reads as a hint and not a second
        ///     icon. The read-back happens on a throwaway render texture so the texture that owns the icon is never touched.
        /// </summary>
        private static Sprite Silhouette(Sprite icon)
        {
            if (icon == null)
                return null;
            RenderTexture temp = null;
            // ReadPixels reads from whatever render texture is active, so the caller's active
            // target is saved here and restored in finally.
            var previous = RenderTexture.active;
            try
            {
                var tex = icon.texture;
                var rect = icon.textureRect;
                // At least one pixel each way, so a degenerate rect still gets a valid temporary
                // texture.
                var width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
                var height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
                temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                // Scale and offset are in UV units and pick out just the sprite's region of its
                // texture. For example, a 64×64 rect at (128, 0) on a 512×512 texture gives a
                // scale of 0.125 and an offset of (0.25, 0).
                Graphics.Blit(tex, temp, new Vector2(rect.width / tex.width, rect.height / tex.height),
                    new Vector2(rect.x / tex.width, rect.y / tex.height));
                RenderTexture.active = temp;
                var copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                var pixels = copy.GetPixels32();
                for (var i = 0; i < pixels.Length; i++) { pixels[i].r = pixels[i].g = pixels[i].b = 255; }
                copy.SetPixels32(pixels);
                // No mipmaps, and the CPU copy is dropped, so this texture can't be read or recut
                // afterwards.
                copy.Apply(false, true);
                // Sprite.pivot is in pixels, but Sprite.Create takes a 0–1 fraction. For example,
                // a pivot of (32, 32) on a 64×64 rect becomes (0.5, 0.5).
                var pivot = new Vector2(icon.pivot.x / icon.rect.width, icon.pivot.y / icon.rect.height);
                var sprite = Sprite.Create(copy, new Rect(0, 0, width, height), pivot, icon.pixelsPerUnit);
                sprite.name = icon.name + " (Baggi hint)";
                return sprite;
            }
            catch (System.Exception ex)
            {
                Log.Warning("Could not make a hint silhouette from " + icon.name + "; using the icon. " + ex.Message);
                // The uncut icon still gives the slot a hint, just not a silhouette.
                return icon;
            }
            finally
            {
                RenderTexture.active = previous;
                // Null when the failure came before GetTemporary ran.
                if (temp != null)
                    RenderTexture.ReleaseTemporary(temp);
            }
        }
    }
}
