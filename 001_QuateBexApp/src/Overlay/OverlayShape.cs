/*
 * Abstract shape base: each shape carries label text, and each subclass supplies its screen anchor
 * and bounds.
 */
namespace QuateBex.App.Overlay
{
    /// <summary>
    /// As a record, shapes compare by value, including LabelChipText.
    /// </summary>
    internal abstract record OverlayShape(string LabelChipText)
    {
        public abstract (double ScreenX, double ScreenY) AnchorScreenPoint { get; }
        public abstract (double ScreenX, double ScreenY, double ScreenW, double ScreenH) ScreenBounds { get; }
    }
}
