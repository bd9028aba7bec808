// STAND-IN: the core library reads some of its own strings through the class `c`, which hides
// them from a reader and is not part of these sources. They are not decoded here: each member
// returns its own name (c.SDq3404() returns "SDq3404"), so the code that uses them runs.
using System.Runtime.CompilerServices;

internal static class c
{
    private static string Name([CallerMemberName] string name = null)
    {
        return name;
    }

    internal static string SDq3000() { return Name(); }
    internal static string SDq3052() { return Name(); }
    internal static string SDq3224() { return Name(); }
    internal static string SDq3404() { return Name(); }
    internal static string SDq3414() { return Name(); }
    internal static string SDq3838() { return Name(); }
    internal static string SDq3986() { return Name(); }
    internal static string SDq4110() { return Name(); }
    internal static string SDq4406() { return Name(); }
    internal static string SDq4946() { return Name(); }
    internal static string SDq5252() { return Name(); }
    internal static string SHSf4582() { return Name(); }
    internal static string SHSf5072() { return Name(); }
    internal static string SlVH3786() { return Name(); }
    internal static string SyXx2050() { return Name(); }
}
