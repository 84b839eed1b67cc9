/*
 * Managed declarations of the Windows Shell Folder and FolderItem COM interfaces, so code can look
 * up an item by name in a folder and read its name, link object and link flag.
 */
namespace Shell32
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

	/// <summary>
	/// TypeIdentifier together with the Guid lets the runtime treat this as the same type as other
	/// declarations that carry that Guid.
	/// </summary>
	[ComImport, Guid("BBCBDE60-C3FF-11CE-8350-444553540000"), TypeIdentifier, DefaultMember("Title")]
    public interface Folder
	{
		[DispId(0)]
        string Title { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] [DispId(0)] get; }
		/// <summary>
		/// Takes a name relative to this folder and returns the matching FolderItem through COM.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020005)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItem ParseName([In, MarshalAs(UnmanagedType.BStr)] string bName);
	}

	[TypeIdentifier, Guid("FAC32C80-CBE4-11CE-8350-444553540000"), DefaultMember("Name"), ComImport]
    public interface FolderItem
	{
		[DispId(0x60020005)]
        object GetLink { [DispId(0x60020005)] [return: MarshalAs(UnmanagedType.IDispatch)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0x60020007)]
        bool IsLink { [DispId(0x60020007), MethodImpl(MethodImplOptions.InternalCall)] get; }
		[DispId(0)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] [DispId(0)] set; }
	}
}
