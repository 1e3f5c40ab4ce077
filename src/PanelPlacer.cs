namespace PeldeBex.Baggi
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Picks a spot for the slot panel by trying the scales from largest first, then each candidate
    /// spot in order, then each shape in Shapes' order. A spot must fit on the screen and miss
    /// everything in taken.
    /// </summary>
    public static class PanelPlacer
    {
        public static readonly float[] Scales = { 1f, 0.85f, 0.7f };
        public static readonly PanelShape[] Shapes =
        {
            PanelShape.Block,
            PanelShape.Wide,
            PanelShape.Strip,
        };

        /// <param name="bag">the inventory panel.</param>
        /// <param name="chest">the open chest, or null when it is closed.</param>
        /// <param name="others">the recipe rows, the Craft button and everything else the panel could fall over.</param>
        /// <param name="sizes">the panel's size in each shape, in Shapes' order.</param>
        /// <param name="keepClear">what the spot along the bottom is not allowed to overlap.</param>
        /// <param name="ratherNot">a spot over this is fine, but only when nothing else is.</param>
        public static Placement Choose(Box screen, Box bag, Box? chest, IList<Box> others,
            Box[] sizes, float gap,
            IList<Box> keepClear = null, IList<Box> ratherNot = null)
        {
            var taken = new List<Box> { bag };
            if (chest.HasValue) taken.Add(chest.Value);
            if (others != null) taken.AddRange(others);

            // With a chest open, the below spot sits under the bag and chest together, lined up
            // with their shared left edge. Boxes are y-up, so this top is below the column's
            // bottom.
            var column = chest.HasValue ? Box.Union(bag, chest.Value) : bag;
            var candidates = new List<KeyValuePair<string, Func<float, float, Box>>>
            {
                new KeyValuePair<string, Func<float, float, Box>>(
                    "beside the bag", (w, h) => At(bag.Right + gap, bag.Top, w, h)),
                new KeyValuePair<string, Func<float, float, Box>>(
                    chest.HasValue ? "below the chest" : "below the bag",
                    (w, h) => At(column.X, column.Y - gap, w, h)),
            };
            if (chest.HasValue)
                candidates.Add(new KeyValuePair<string, Func<float, float, Box>>(
                    "beside the chest",
                    (w, h) => At(chest.Value.Right + gap, chest.Value.Top, w, h)));

            // Scale is the outer loop, so a full-size panel at any allowed spot beats a smaller
            // panel at the first spot.
            foreach (var scale in Scales)
            {
                Placement? fallback = null;

                foreach (var candidate in candidates)
                foreach (var shape in Shapes)
                {
                    // sizes is indexed by the shape's enum value, so it must have an entry for
                    // every shape in that order.
                    var box = candidate.Value(sizes[(int)shape].W * scale, sizes[(int)shape].H * scale);

                    if (!box.Inside(screen)) continue;
                    if (HitsAny(box, taken)) continue;

                    var placed = new Placement
                    {
                        Shape = shape, Scale = scale,
                        Left = box.X, Top = box.Top,
                        Where = candidate.Key,
                        Box = box,
                    };

                    // With no ratherNot list, the first spot clear of taken wins.
                    if (ratherNot == null || !HitsAny(box, ratherNot)) return placed;

                    // Clear of the grids but over something better left uncovered; keep it for
                    // when no spot at this scale is clear of that as well.
                    if (fallback == null)
                    {
                        // Only the first covered spot at this scale is kept as the fallback.
                        placed.Where += ", over the HUD column";
                        fallback = placed;
                    }
                }

                // A spot at this scale over the HUD column is still preferred to any clear spot at
                // a smaller scale.
                if (fallback != null) return fallback.Value;
            }

            // Last resort, only with a chest open: a strip at the very bottom of the screen that
            // may cover the chest's frame but nothing else in taken.
            if (chest.HasValue)
            {
                var under = new List<Box>(taken);
                // Only the chest is dropped from the obstacles; the bag, recipe rows and others
                // still block the strip.
                under.Remove(chest.Value);

                foreach (var scale in Scales)
                {
                    float w = sizes[(int)PanelShape.Strip].W * scale;
                    float h = sizes[(int)PanelShape.Strip].H * scale;
                    // The bottom edge is the screen's bottom, and the left edge lines up with the
                    // column.
                    var box = new Box(column.X, screen.Y, w, h);

                    if (!box.Inside(screen)) continue;
                    if (HitsAny(box, under)) continue;
                    // keepClear is only checked for this bottom strip.
                    if (keepClear != null && HitsAny(box, keepClear)) continue;

                    return new Placement
                    {
                        Shape = PanelShape.Strip, Scale = scale,
                        Left = box.X, Top = box.Top, OnTop = true,
                        Where = "along the bottom, over the chest's lower frame",
                        Box = box,
                    };
                }
            }

            // A hidden placement carries no box, and its Left and Top stay zero.
            return new Placement { Hidden = true, Where = "hidden, no spot clear of the grids, the recipe rows, and the Craft button" };
        }

        /// <summary>Where the panel would go with a nudge, kept on the screen. (0, 0) is where it was.</summary>
        public static Placement Nudge(Placement p, float dx, float dy, Box screen)
        {
            // A hidden panel or a zero nudge comes back unchanged, so Where gains no ", nudged".
            if (p.Hidden || (dx == 0f && dy == 0f)) return p;

            // Example: screen from 0 to 1920 and a panel 300 wide gives a left edge from 0 to
            // 1620.
            float left = Clamp(p.Left + dx, screen.X, screen.Right - p.Box.W);
            // Top runs from the screen bottom plus the panel height up to the screen top. Example:
            // screen 0 to 1080 and height 200 gives 200 to 1080.
            float top  = Clamp(p.Top + dy, screen.Y + p.Box.H, screen.Top);

            p.Left = left;
            p.Top = top;
            // Box stores the bottom edge, so it is rebuilt from the new top.
            p.Box = new Box(left, top - p.Box.H, p.Box.W, p.Box.H);
            p.Where += ", nudged";
            return p;
        }

        /// <summary>How much of two boxes overlap, in square pixels.</summary>
        public static float OverlapArea(Box a, Box b)
        {
            float w = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
            float h = Math.Min(a.Top, b.Top) - Math.Max(a.Y, b.Y);
            // Negated tests make NaN count as no overlap. Edges that only touch give zero.
            return (!(w > 0f) || !(h > 0f)) ? 0f : w * h;
        }

        private static bool HitsAny(Box box, IList<Box> list)
        {
            foreach (var other in list)
                if (other.Overlaps(box)) return true;
            return false;
        }

        private static Box At(float left, float top, float w, float h)
        {
            return new Box(left, top - h, w, h);
        }

        private static float Clamp(float v, float lo, float hi)
        {
            // If the panel is larger than the screen, it is pinned to the low edge.
            if (hi < lo) return lo;
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
