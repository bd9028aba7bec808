// STAND-IN: declarations of the Windows shell's automation interfaces (the Shell32 type library,
// shldisp.h), which UIShortcut uses to read and write .lnk files. Only the members it calls are
// declared; they are called through IDispatch with the type library's dispatch ids, on the COM
// objects Windows itself provides.
using System.Runtime.InteropServices;

namespace Shell32
{
    /// <summary>
    /// IShellDispatch, the default interface of the Shell object.
    /// </summary>
    [ComImport, Guid("D8F015C0-C278-11CE-A49E-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Shell
    {
        [DispId(0x60020002)]
        Folder NameSpace(object vDir);
    }

    [ComImport, Guid("BBCBDE60-C3FF-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Folder
    {
        [DispId(0x60020004)]
        FolderItems Items();

        [DispId(0x60020005)]
        FolderItem ParseName(string bName);
    }

    [ComImport, Guid("744129E0-CBE5-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItems
    {
        [DispId(0x60020003)]
        FolderItem Item(object index);
    }

    [ComImport, Guid("FAC32C80-CBE4-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItem
    {
        [DispId(0x60020004)]
        string Path { get; }

        [DispId(0x60020005)]
        object GetLink { get; }
    }

    /// <summary>
    /// IShellLinkDual2, the default interface of the ShellLinkObject object.
    /// </summary>
    [ComImport, Guid("317EE249-F12E-11D2-B1E4-00C04F8EEB3E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ShellLinkObject
    {
        [DispId(0x60020000)]
        string Path { get; set; }

        [DispId(0x6002000E)]
        void SetIconLocation(string bs, int iIcon);

        [DispId(0x6002000F)]
        void Save(object vWhere);

        [DispId(0x60030000)]
        FolderItem Target { get; }
    }
}
