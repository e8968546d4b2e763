using System;
using System.Drawing;
using System.Linq;

namespace ScamCheckPro
{
    /// <summary>
    /// Picking which edge of a screen the floating help button has snapped to, and placing, sizing and
    /// re-anchoring it there. The button sits on the right, left, top or bottom of the monitor; the right is the default.
    /// </summary>
    internal static class ButtonDock
    {
        /// <summary>
        /// The edges the button can sit against. Keeping a closed set here is what lets an unknown word fall back to
        /// the right (see <see cref="CleanEdge"/>).
        /// </summary>
        internal static readonly string[] Edges = { "right", "left", "top", "bottom" };

        /// <summary>Whatever is saved as the edge, reduced to one the layout knows - an unknown word falls back to the right.</summary>
        internal static string CleanEdge(string edge) => Edges.Contains(edge ?? "") ? edge! : "right";

        /// <summary>Whether the edge runs along the top or the bottom of the monitor.</summary>
        internal static bool Horizontal(string edge) => edge == "top" || edge == "bottom";

        /// <summary>
        /// Which edge the button is almost against, or null when nowhere near enough. Of the nearby ones the closest
        /// wins, so the button comes to rest where it has been put rather than snapping to the first edge tested.
        /// </summary>
        internal static string? NearestEdge(Rectangle wa, Rectangle r, int within) =>
            new[]
            {
                ("right",  wa.Right  - r.Right),
                ("left",   r.Left    - wa.Left),
                ("top",    r.Top     - wa.Top),
                ("bottom", wa.Bottom - r.Bottom),
            }
            .Where(x => x.Item2 <= within)
            .OrderBy(x => x.Item2)
            .Select(x => x.Item1).FirstOrDefault();

        /// <summary>Whether a point is close enough to an edge to count as being at it.</summary>
        internal static bool NearEdge(Rectangle area, string edge, Point p, int zone) =>
            CleanEdge(edge) switch
            {
                "left"   => p.X - area.Left <= zone,
                "top"    => p.Y - area.Top  <= zone,
                "bottom" => area.Bottom - 1 - p.Y <= zone,
                _        => area.Right  - 1 - p.X <= zone,
            };

        /// <summary>The size of the strip when tucked against this edge - turned on its side along the top or bottom.</summary>
        internal static Size TabSize(string edge, Size side) =>
            Horizontal(edge) ? new Size(side.Height, side.Width) : side;

        /// <summary>Where the button goes in this mode, limited to the working area so it cannot be left half off an edge.</summary>
        internal static Rectangle Layout(Rectangle wa, Mode mode, Placement place, Size size, int margin)
        {
            // An unknown saved edge is treated as the right.
            string edge = CleanEdge(place.Edge);
            // The inner Min stops a negative gap pushing the button past the bottom; the outer Max
            // is applied last, so a button taller than the area sits at its top. For example,
            // bottom 1040, height 200 and gap 40 give 800; a gap of -10 gives 840.
            int top  = Math.Max(wa.Top, Math.Min(wa.Bottom - (place.BottomGap ?? margin) - size.Height, wa.Bottom - size.Height));
            // A null gap falls back to the margin, as it does for the other gaps.
            int left = Math.Max(wa.Left, Math.Min(wa.Left + (place.LeftGap ?? margin), wa.Right - size.Width));

            if (mode == Mode.Full)
            {
                // Against the right edge the full button keeps its gap from the right; anywhere else it keeps its gap
                // from the left.
                int x = edge == "right"
                    ? Math.Max(wa.Left, Math.Min(wa.Right - (place.RightGap ?? margin) - size.Width, wa.Right - size.Width))
                    : left;
                return new Rectangle(new Point(x, top), size);
            }

            // Tucked and Peek are placed alike: flush against the edge, keeping the remembered gap
            // along it.
            return edge switch
            {
                "left"   => new Rectangle(new Point(wa.Left, top), size),
                "top"    => new Rectangle(new Point(left, wa.Top), size),
                "bottom" => new Rectangle(new Point(left, wa.Bottom - size.Height), size),
                _        => new Rectangle(new Point(wa.Right - size.Width, top), size),
            };
        }

        /// <summary>
        /// Remembering where the button should now live, having been moved or dropped - a gap from the monitor's own
        /// edge on each side, and the edge it is against now (or none of them, when it has just been dropped mid-screen).
        /// The gap against that edge is never allowed below the margin.
        /// </summary>
        internal static void Remember(Placement p, Rectangle wa, Rectangle r, string? dockedTo, int margin)
        {
            // Clamped at 0, so a button partly outside the working area stores 0 rather than a
            // negative gap.
            p.BottomGap = Math.Max(0, wa.Bottom - r.Bottom);
            p.LeftGap   = Math.Max(0, r.Left - wa.Left);
            p.RightGap  = Math.Max(0, wa.Right - r.Right);
            // When dropped mid-screen, the gaps change but the edge stays as it was.
            if (dockedTo == null) return;

            p.Edge = CleanEdge(dockedTo);
            switch (p.Edge)
            {
                // For example, dropped 5 px from the right with a margin of 12, the right gap
                // becomes 12.
                case "right":  p.RightGap  = Math.Max(p.RightGap ?? 0, margin); break;
                case "left":   p.LeftGap   = Math.Max(p.LeftGap  ?? 0, margin); break;
                // Against the top, the gap below is capped so that the gap above stays at least the margin.
                case "top":    p.BottomGap = Math.Min(p.BottomGap ?? 0, Math.Max(0, wa.Height - r.Height - margin)); break;
                // p.Edge has passed through CleanEdge, so only "bottom" reaches here.
                default:       p.BottomGap = Math.Max(p.BottomGap ?? 0, margin); break;
            }
        }

        internal enum Mode { Full, Tucked, Peek }

        internal sealed class Placement
        {
            public bool   Tucked    { get; set; }
            /// <summary>Where it is, as gaps from the right, left and lower edges of the monitor's working area.</summary>
            public int?   RightGap  { get; set; }
            /// <summary>
            /// Null means no gap has been remembered yet, and Layout uses the margin instead.
            /// </summary>
            public int?   LeftGap   { get; set; }
            public int?   BottomGap { get; set; }
            public string Screen    { get; set; } = "";
            /// <summary>The edge it comes to - one of <see cref="Edges"/>.</summary>
            public string Edge      { get; set; } = "right";
        }
    }
}
