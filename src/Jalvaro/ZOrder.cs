/*
 * Window stacking choices; Normal comes first, so it is the zero default.
 */
namespace Jalvaro
{
    public enum ZOrder
    {
        Normal,
        Topmost,
        Top,
        Bottom
    }
}
