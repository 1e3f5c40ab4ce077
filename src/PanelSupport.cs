using System;
using System.Globalization;
using PeldeBex.Core;

namespace PeldeBex.Baggi
{
    /// <summary>
    /// A rectangle on screen, {x, y, w, h}.
    /// </summary>
    public struct Box
    {
        /// <summary>
        /// Y grows upward: Top is Y + H, as in Unity screen space.
        /// </summary>
        public float X, Y, W, H;
        public Box(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }
        public float Right { get { return X + W; } }
        public float Top { get { return Y + H; } }
        /// <summary>
        /// The comparisons are strict, so boxes that only touch do not overlap: X 0 W 10 against X
        /// 10 gives false.
        /// </summary>
        public bool Overlaps(Box o) { return X < o.Right && o.X < Right && Y < o.Top && o.Y < Top; }
        public bool Inside(Box o)
        {
            // Half a unit of slack absorbs rounding, so a Right of 100.4 still fits inside a Right
            // of 100.
            const float slack = 0.5f;
            return X >= o.X - slack && Y >= o.Y - slack && Right <= o.Right + slack && Top <= o.Top + slack;
        }
        public static Box Union(Box a, Box b)
        {
            // This is the bounding box, so any gap between the two boxes is included.
            float x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
            return new Box(x, y, Math.Max(a.Right, b.Right) - x, Math.Max(a.Top, b.Top) - y);
        }
        public override string ToString() { return "(" + X.ToString("F0") + "," + Y.ToString("F0") + " " + W.ToString("F0") + "x" + H.ToString("F0") + ")"; }
    }

    /// <summary>
    /// The panel's layout questions with the game's types taken out.
    /// </summary>
    public static class PanelInputs
    {
        public static bool ChestShown(bool hasContainer, bool isOwner)
        {
            return hasContainer && isOwner;
        }

        public static Box ChestCells(Box viewport, float rowsLeft, float rowsWidth, int rows, float cellPx)
        {
            // Negative rows count as zero, and the height never exceeds the viewport. With
            // viewport Y 100 H 300, 4 rows of 64 px give 256 high, centred at 250, so Y is 122.
            float height = Math.Min(Math.Max(rows, 0) * cellPx, viewport.H);
            float mid = viewport.Y + viewport.H / 2f;
            return new Box(rowsLeft, mid - height / 2f, rowsWidth, height);
        }

        public static bool ShouldPlace(bool inventoryOpening)
        {
            return inventoryOpening;
        }

        /// <summary>True when the bag's rectangle is within half a unit of the one it had the last time it was read. False on a first reading and always while the canvas animator is mid-transition.</summary>
        public static bool AtRest(Box? previousBag, Box bag, bool animatorInTransition)
        {
            // A first reading is never at rest, so at least two readings are needed.
            if (animatorInTransition || previousBag == null)
                return false;
            Box p = previousBag.Value;
            return Math.Abs(p.X - bag.X) <= 0.5f && Math.Abs(p.Y - bag.Y) <= 0.5f
                && Math.Abs(p.W - bag.W) <= 0.5f && Math.Abs(p.H - bag.H) <= 0.5f;
        }
    }

    /// <summary>
    /// The panel's remembered rest spots: the format, its parsing and the comparisons, pure string and number work.
    /// </summary>
    public static class RestLayouts
    {
        /// <summary>The most entries kept.</summary>
        public const int MaxEntries = 200;
        /// <summary>The largest file size, in bytes.</summary>
        public const long MaxFileBytes = 64 * 1024L;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The key: versions, screen size, canvas scale, whether a chest is open and its size, and the player's offsets.</summary>
        public static string Key(string versions, int screenW, int screenH, float canvasScale, bool chestOpen, int chestW, int chestH, float offsetX, float offsetY)
        {
            return (versions ?? "").Replace("|", "").Replace("/", "")
                + "/" + screenW + "x" + screenH + "@" + canvasScale.ToString("F3", Inv)
                + (chestOpen ? "/chest" + chestW + "x" + chestH : "/bag")
                + "/" + offsetX.ToString("F1", Inv) + "," + offsetY.ToString("F1", Inv);
        }

        /// <summary>One data line: key|shape|scale|x|y|onTop|backing|hidden. Floats round-trip ('R').</summary>
        public static string Format(string key, RestSpot s)
        {
            // 'R' makes each float parse back to the same value. The invariant culture keeps '.'
            // as the decimal point.
            return key + "|" + ((int)s.Shape).ToString(Inv) + "|" + s.Scale.ToString("R", Inv)
                + "|" + s.X.ToString("R", Inv) + "|" + s.Y.ToString("R", Inv)
                + "|" + (s.OnTop ? 1 : 0).ToString(Inv) + "|" + (s.Backing ? 1 : 0).ToString(Inv)
                + "|" + (s.Hidden ? 1 : 0).ToString(Inv);
        }

        /// <summary>Parses one data line. False on an unreadable line.</summary>
        public static bool TryParse(string line, out string key, out RestSpot s)
        {
            key = null;
            s = default(RestSpot);
            if (string.IsNullOrEmpty(line))
                return false;
            string[] f = line.Split('|');
            // Exactly eight fields are required, and an empty key is rejected.
            if (f.Length != 8 || f[0].Length == 0)
                return false;
            int shape;
            // Only shapes 0 to 2 are accepted.
            if (!int.TryParse(f[1], NumberStyles.Integer, Inv, out shape) || shape < 0 || shape > 2)
                return false;
            // NumberStyles.Float accepts exponent forms, which 'R' output can produce for very
            // small or large values.
            NumberStyles ns = NumberStyles.Float;
            float scale, x, y;
            if (!float.TryParse(f[2], ns, Inv, out scale) || !float.TryParse(f[3], ns, Inv, out x) || !float.TryParse(f[4], ns, Inv, out y))
                return false;
            // A non-positive scale or a non-finite position is rejected like any unreadable line.
            if (scale <= 0f || float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y))
                return false;
            bool onTop, backing, hidden;
            if (!Bit(f[5], out onTop) || !Bit(f[6], out backing) || !Bit(f[7], out hidden))
                return false;
            key = f[0];
            s = new RestSpot { Shape = (PanelShape)shape, Scale = scale, X = x, Y = y, OnTop = onTop, Backing = backing, Hidden = hidden };
            return true;
        }

        /// <summary>Whether two rest spots are the same: two hidden ones always are; otherwise shape, scale within 0.001, position within 0.5 units and the flags must match.</summary>
        public static bool Same(RestSpot a, RestSpot b)
        {
            // Two hidden spots are equal whatever their position or shape.
            return a.Hidden == b.Hidden && (a.Hidden || (a.Shape == b.Shape && Math.Abs(a.Scale - b.Scale) < 0.001f
                && Math.Abs(a.X - b.X) <= 0.5f && Math.Abs(a.Y - b.Y) <= 0.5f
                && a.OnTop == b.OnTop && a.Backing == b.Backing));
        }

        private static bool Bit(string t, out bool v)
        {
            // Only the exact strings "0" and "1" are accepted; "true" or " 1" make the line
            // unreadable.
            v = t == "1";
            return t == "0" || t == "1";
        }
    }
}
