/*
 * Abstract shape base: each shape carries label text, and each subclass supplies its screen anchor
 * and bounds.
 */
namespace QuateBex.App.Overlay
{
    /// <summary>
    /// As a record, shapes compare by value, including LabelChipText.
    /// </summary>
    internal abstract record OverlayShape(string? LabelChipText)
    {
        public abstract (double X, double Y) AnchorScreenPoint { get; }
        public abstract (double Left, double Top, double Right, double Bottom) ScreenBounds { get; }
    }
}
