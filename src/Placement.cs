namespace PeldeBex.Baggi
{
    /// <summary>The panel's three arrangements; PanelPlacer and RestLayouts rely on the values 0, 1 and 2.</summary>
    public enum PanelShape
    {
        Block = 0,
        Wide = 1,
        Strip = 2,
    }

    /// <summary>Where PanelPlacer put the panel, in screen units. Left and Top name its top-left corner.</summary>
    public struct Placement
    {
        public PanelShape Shape;
        public float Scale;
        public float Left, Top;
        public bool OnTop;
        public bool Hidden;
        public string Where;
        public Box Box;
    }

    /// <summary>A remembered spot of the panel for one layout, in its parent's local units.</summary>
    public struct RestSpot
    {
        public PanelShape Shape;
        public float Scale;
        public float X, Y;
        public bool OnTop;
        public bool Backing;
        public bool Hidden;
    }
}
