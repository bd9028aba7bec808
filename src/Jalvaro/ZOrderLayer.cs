/*
 * Declares three stacking layers, plus two alias names that reuse existing values.
 */
namespace Jalvaro
{
    public enum ZOrderLayer
    {
        Normal,
        Top,
        Bottom,
        /// <summary>
        /// Equals Top (1), so a switch cannot list both labels.
        /// </summary>
        AlwaysOnTop = Top,
        AlwaysOnBottom = Bottom
    }
}
