/*
 * Windows releases as values rising in release order, so relational comparisons work; Unknown,
 * zero, is what OS.Name treats as not yet computed.
 */
namespace Jalvaro
{
    public enum OSName : uint
    {
        Unknown = 0,
        Past = 1,
        WindowsVista = 21, //Windows 2000 = 5.0, XP = 5.1, XP64 5.2
        Windows7 = 31,
        Windows8 = 41,
        Windows81 = 42,
        Windows10 = 52,
        Windows10NovemberUpdate = 53,
        Windows10AnniversaryUpdate = 54,
        Windows10CreatorsUpdate = 55,
        Windows10FallCreatorsUpdate = 56,
        Windows10April2018Update = 57,
        Windows10October2018Update = 58,
        Future = 59
    }
}
