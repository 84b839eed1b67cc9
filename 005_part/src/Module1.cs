/*
 * Runtime support for a mixed native and managed program, plus a small Direct3D 10 layer that
 * draws one textured bitmap. Module start-up and shutdown run through LanguageSupport_Construct,
 * LanguageSupport_Initialize, DomainUnload and LanguageSupport_Cleanup. These share the s_
 * progress flags, the domain counter and a message slot that names the phase that failed. Exit
 * callbacks go into growable arrays whose begin and end pointers are stored encoded and are
 * changed only under a reference-counted monitor lock. Window messages pass from WndProc to
 * SystemClass_MessageHandler and into InputClass. Each frame runs SystemClass_Frame, then
 * GraphicsClass_Render, then the BitmapClass and TextureShaderClass calls, and Timer measures the
 * frame rate.
 */
#define DEBUG
#pragma warning disable RC1096
#pragma warning disable RCS1213

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Threading;

using std;
using CrtImplementationDetails;

#pragma warning disable CS0626
#pragma warning disable CS0169
#pragma warning disable CS0414
#pragma warning disable CS1058

internal partial class Module1
{
	/// <summary>
	/// Set to 1 by DomainUnload through Interlocked.Exchange, so the unload work runs once even if
	/// the event fires more than once. ResetUninitialized puts it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int s_uninitialized;

	/// <summary>
	/// Progress of vtable set-up for this module. ResetInitializedVtables returns it to
	/// Uninitialized.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State s_initializedVtables;

	/// <summary>
	/// Whether the current domain is the default one. ResetIsDefaultDomain clears it.
	/// </summary>
	[FixedAddressValueType]
	internal static bool s_isDefaultDomain;

	/// <summary>
	/// Progress of native initialisation in this domain. ResetInitializedNative returns it to
	/// Uninitialized.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State s_initializedNative;

	/// <summary>
	/// DomainUnload does nothing while this is 0, so an unload before initialisation finished does
	/// no teardown.
	/// </summary>
	[FixedAddressValueType]
	internal static int s_initialized;

	/// <summary>
	/// Progress of the per-process part of start-up. ResetInitializedPerProcess returns it to
	/// Uninitialized.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State s_initializedPerProcess;

	/// <summary>
	/// Progress of the per-appdomain part of start-up. ResetInitializedPerAppDomain returns it to
	/// Uninitialized.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State s_initializedPerAppDomain;

	/// <summary>
	/// Value of the type that FacTidyReg_Destruct receives. That routine ignores its argument and
	/// runs FacTidy.
	/// </summary>
	[FixedAddressValueType]
	internal static std._Fac_tidy_reg_t s_facTidyReg;

	/// <summary>
	/// Capacity of the appdomain exit list, counted in 4-byte slots. _initatexit_app_domain sets it
	/// to 32 and _atexit_helper raises it when the list grows.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// Start of the appdomain exit-callback array, kept in EncodePointer form. It must go through
	/// DecodePointer before any pointer arithmetic.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// Encoded pointer one slot past the last registered callback. It equals the begin pointer
	/// while the list is empty.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// GCHandle of the at-exit lock object, stored as a raw pointer. Null means no lock exists, and
	/// AtExitLock_Handle then returns null.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* s_atExitLockHandle;

	/// <summary>
	/// Number of AtExitLock_Initialize calls not yet matched by AtExitLock_Uninitialize. The lock
	/// object is destroyed when this count falls to zero.
	/// </summary>
	[FixedAddressValueType]
	internal static int s_atExitLockRefCount;

	/// <summary>
	/// Reverses EncodePointer. _atexit_helper decodes both list pointers before comparing or moving
	/// them.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe void* DecodePointer(void* Ptr);

	[DllImport("MSVCR100D.dll", EntryPoint = "_encoded_null", CallingConvention = CallingConvention.Cdecl)]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe void* _encoded_null();

	/// <summary>
	/// Turns a pointer into its encoded form. The exit-list begin and end are stored this way and
	/// read back only through DecodePointer.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	public extern static unsafe void* EncodePointer(void* Ptr);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void* @new(uint p0);

	/// <summary>
	/// Double-precision absolute value. fabsf widens to double and calls this.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static double fabs(double p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void delete(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void* memset(void* p0, int p1, uint p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void* memcpy(void* p0, void* p1, uint p2);

	/// <summary>
	/// Like the other D3DX routines declared here, this writes its result into the first pointer
	/// argument and returns that same pointer.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe D3DXMATRIX* D3DXMatrixRotationYawPitchRoll(D3DXMATRIX* p0, float p1, float p2, float p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe D3DXVECTOR3* D3DXVec3TransformCoord(D3DXVECTOR3* p0, D3DXVECTOR3* p1, D3DXMATRIX* p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe D3DXMATRIX* D3DXMatrixLookAtLH(D3DXMATRIX* p0, D3DXVECTOR3* p1, D3DXVECTOR3* p2, D3DXVECTOR3* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe D3DXMATRIX* D3DXMatrixPerspectiveFovLH(D3DXMATRIX* p0, float p1, float p2, float p3, float p4);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int wcstombs_s(uint* p0, sbyte* p1, uint p2, char* p3, uint p4);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int CreateDXGIFactory(_GUID* p0, void** p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int strcpy_s(sbyte* p0, uint p1, sbyte* p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe D3DXMATRIX* D3DXMatrixOrthoLH(D3DXMATRIX* p0, float p1, float p2, float p3, float p4);

	/// <summary>
	/// Creates the device and swap chain together and writes them through the two double-pointer
	/// out arguments. It returns an HRESULT-style int.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int D3D10CreateDeviceAndSwapChain(IDXGIAdapter* p0, D3D10_DRIVER_TYPE p1, HINSTANCE__* p2, uint p3, uint p4, DXGI_SWAP_CHAIN_DESC* p5, IDXGISwapChain** p6, ID3D10Device** p7);

	/// <summary>
	/// Adds a reference to a locale facet. Locale_Copy calls it after sharing a facet pointer, and
	/// Facet_Decref undoes it.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void Facet_Incref(std.locale.facet* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void DeleteArray(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int MessageBoxW(HWND__* p0, char* p1, char* p2, uint p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void __ExceptionPtrCopy(void* p0, void* p1);

	/// <summary>
	/// Builds a lock guard on the given lock index. Lockit_Destruct releases it.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe _Lockit* Lockit_Construct(_Lockit* p0, int p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void Lockit_Destruct(_Lockit* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe exception* Exception_Copy(exception* p0, exception* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void Exception_Destruct(exception* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void DebugMessage(char* p0, char* p1, uint p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int DestroyWindow(HWND__* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static void PostQuitMessage(int p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int ChangeDisplaySettingsW(_devicemodeW* p0, uint p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int UnregisterClassW(char* p0, HINSTANCE__* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int SetForegroundWindow(HWND__* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe HICON__* LoadCursorW(HINSTANCE__* p0, char* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe HWND__* SetFocus(HWND__* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int TranslateMessage(tagMSG* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static int ShowCursor(int p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe ushort RegisterClassExW(tagWNDCLASSEXW* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe HICON__* LoadIconW(HINSTANCE__* p0, char* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int PeekMessageW(tagMSG* p0, HWND__* p1, uint p2, uint p3, uint p4);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe HINSTANCE__* GetModuleHandleW(char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int ShowWindow(HWND__* p0, int p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe HWND__* CreateWindowExW(uint p0, char* p1, char* p2, uint p3, int p4, int p5, int p6, int p7, HWND__* p8, HMENU__* p9, HINSTANCE__* p10, void* p11);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static int GetSystemMetrics(int p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void* GetStockObject(int p0);

	/// <summary>
	/// Default window-message handling. SystemClass_MessageHandler uses it for every message it
	/// does not handle itself.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int DefWindowProcW(HWND__* p0, uint p1, uint p2, int p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int DispatchMessageW(tagMSG* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void* UnwindHelper(void* p0, void* p1, int p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int D3DX10CreateShaderResourceViewFromMemory(ID3D10Device* p0, void* p1, uint p2, D3DX10_IMAGE_LOAD_INFO* p3, ID3DX10ThreadPump* p4, ID3D10ShaderResourceView** p5, int* p6);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int fclose(_iobuf* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int fseek(_iobuf* p0, int p1, int p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int ftell(_iobuf* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe uint fread(void* p0, uint p1, uint p2, _iobuf* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe _iobuf* fopen(sbyte* p0, sbyte* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe _iobuf* __iob_func();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void* malloc(uint p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int D3DX10GetImageInfoFromFileW(char* p0, ID3DX10ThreadPump* p1, D3DX10_IMAGE_INFO* p2, int* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe std._Container_base12* ContainerBase12_Construct(std._Container_base12* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void ContainerBase12_OrphanAll(std._Container_base12* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void ContainerBase12_Destruct(std._Container_base12* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe uint LocaleId_ToIndex(std.locale.id* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe std.locale.facet* Facet_Decref(std.locale.facet* p0);

	/// <summary>
	/// Reports whether a converter passes bytes through unchanged. Filebuf_InitCvt uses the answer
	/// to decide whether to keep the converter.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal  extern static unsafe bool Codecvt_AlwaysNoconv(std.codecvt_base* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal  extern static unsafe bool IosBase_Good(std.ios_base* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int IosBase_Flags(std.ios_base* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe long IosBase_Width(std.ios_base* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe long IosBase_Width(std.ios_base* p0, long p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void Streambuf_Destruct(std.basic_streambuf_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void BasicIos_Destruct(std.basic_ios_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void BasicIos_Clear(std.basic_ios_char* p0, int p1, [MarshalAs(UnmanagedType.U1)] bool p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe std.basic_streambuf_char* BasicIos_Rdbuf(std.basic_ios_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void Ostream_Destruct(std.basic_ostream_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe std.basic_ostream_char* Ostream_Flush(std.basic_ostream_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int Codecvt_In(std.codecvt_char* p0, int* p1, sbyte* p2, sbyte* p3, sbyte** p4, sbyte* p5, sbyte* p6, sbyte** p7);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int Codecvt_Out(std.codecvt_char* p0, int* p1, sbyte* p2, sbyte* p3, sbyte** p4, sbyte* p5, sbyte* p6, sbyte** p7);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int Streambuf_Sputc(std.basic_streambuf_char* p0, sbyte p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe sbyte* Streambuf_Eback(std.basic_streambuf_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe sbyte* Streambuf_Gptr(std.basic_streambuf_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe sbyte* Streambuf_Pbase(std.basic_streambuf_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe sbyte* Streambuf_Egptr(std.basic_streambuf_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe sbyte* Streambuf_Pptr(std.basic_streambuf_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe sbyte* Streambuf_Epptr(std.basic_streambuf_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe sbyte* Streambuf_Gndec(std.basic_streambuf_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe sbyte* Streambuf_Gninc(std.basic_streambuf_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void BasicIos_Setstate(std.basic_ios_char* p0, int p1, [MarshalAs(UnmanagedType.U1)] bool p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe std.basic_ios_char* BasicIos_Construct(std.basic_ios_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe std.basic_ostream_char* Ostream_Construct(std.basic_ostream_char* p0, std.basic_streambuf_char* p1, [MarshalAs(UnmanagedType.U1)] bool p2, int p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int Codecvt_Unshift(std.codecvt_char* p0, int* p1, sbyte* p2, sbyte* p3, sbyte** p4);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe std.basic_streambuf_char* Streambuf_Construct(std.basic_streambuf_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe std.locale* Streambuf_Getloc(std.basic_streambuf_char* p0, std.locale* p1);

	/// <summary>
	/// Sets the get area of a stream buffer to begin, current and end pointers. Filebuf_SetBack and
	/// Filebuf_ResetBack swap the get area with it.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void Streambuf_Setg(std.basic_streambuf_char* p0, sbyte* p1, sbyte* p2, sbyte* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void Streambuf_Init(std.basic_streambuf_char* p0);

	/// <summary>
	/// Points the stream buffer's get and put areas at caller-owned pointer and count cells, so the
	/// buffer reads and writes them in place. Filebuf_Init passes fields of the FILE structure
	/// here.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void Streambuf_Init(std.basic_streambuf_char* p0, sbyte** p1, sbyte** p2, int* p3, sbyte** p4, sbyte** p5, int* p6);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe std.basic_ostream_char* BasicIos_Tie(std.basic_ios_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void Ostream_Osfx(std.basic_ostream_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe uint Codecvt_Getcat(std.locale.facet** p0, std.locale* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe sbyte BasicIos_Fill(std.basic_ios_char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static int __CxxQueryExceptionSize();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int __CxxDetectRethrow(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe uint fwrite(void* p0, uint p1, uint p2, _iobuf* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int memcpy_s(void* p0, uint p1, void* p2, uint p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void _lock_file(_iobuf* p0);

	/// <summary>
	/// Filebuf_SetBuffer passes mode 4 when both the buffer and the count are empty, and mode 0
	/// otherwise. It treats any nonzero return as failure.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int setvbuf(_iobuf* p0, sbyte* p1, int p2, uint p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int fsetpos(_iobuf* p0, long* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int fgetc(_iobuf* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int fflush(_iobuf* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int _fseeki64(_iobuf* p0, long p1, int p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int fgetpos(_iobuf* p0, long* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int D3DX10CreateEffectFromResourceW(HINSTANCE__* p0, char* p1, char* p2, _D3D_SHADER_MACRO* p3, ID3DInclude* p4, sbyte* p5, uint p6, uint p7, ID3D10Device* p8, ID3D10EffectPool* p9, ID3DX10ThreadPump* p10, ID3D10Effect** p11, ID3D10Blob** p12, int* p13);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int ungetc(int p0, _iobuf* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void _unlock_file(_iobuf* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void free(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void _invalid_parameter(char* p0, char* p1, char* p2, uint p3, uint p4);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void* memmove(void* p0, void* p1, uint p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe _iobuf* Fsopen(sbyte* p0, int p1, int p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe std.locale._Locimp* Locale_InitImpl();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal  extern static bool UncaughtException();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void ThrowLengthError(sbyte* p0);

	/// <summary>
	/// FacTidy holds this lock, index 0, while it empties the facet list, and releases it with
	/// Lockit_Unlock.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static void Lockit_Lock(int p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static void Lockit_Unlock(int p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void ThrowOutOfRange(sbyte* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe exception* Exception_Construct(exception* p0, sbyte** p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe bad_cast* BadCast_Construct(bad_cast* p0, sbyte* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int fputc(int p0, _iobuf* p1);

	/// <summary>
	/// Writes the counter frequency in counts per second. Timer_Construct stores it and the
	/// elapsed-time conversions divide by it.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int QueryPerformanceFrequency(_LARGE_INTEGER* p0);

	/// <summary>
	/// Writes the current counter value. Timer_Start, Timer_Stop and a running
	/// Timer_GetElapsedMicroseconds store it as start or stop samples.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int QueryPerformanceCounter(_LARGE_INTEGER* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void* _getFiberPtrId();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static void _amsg_exit(int p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static void __security_init_cookie();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static void Sleep(uint p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static void _cexit();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static void terminate();

	/// <summary>
	/// Allocation overload that also takes a heap tag, a name string and a line number. delete has
	/// a matching overload.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void* @new(uint p0, _DebugHeapTag_t* p1, sbyte* p2, int p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe void delete(void* p0, _DebugHeapTag_t* p1, sbyte* p2, int p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal  extern static unsafe _DebugHeapTag_t* DebugHeapTag();

	/// <summary>
	/// Widens to double, takes the native absolute value and narrows back. Example: -2.5f becomes
	/// -2.5, then 2.5, then 2.5f.
	/// </summary>
	internal static float fabsf(float _X)
	{
		float result = (float)fabs((double)_X);
		return result;
	}

	/// <summary>
	/// Float overload of fabs, so float calls such as those in BitmapClass_RenderFit land here and
	/// are sent to fabsf.
	/// </summary>
	internal static float fabs(float _X)
	{
		float result = fabsf(_X);
		return result;
	}

	/// <summary>
	/// Appends func to one of the exit-callback arrays. Both lists share this code because their
	/// size, begin and end pointers are passed by address. It returns 0 when the callback was
	/// stored, and -1 when func is null, the lock does not exist or memory could not be found.
	/// </summary>
	[SecurityCritical]
	internal static unsafe int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, delegate*<void>** __ponexitend_e, delegate*<void>** __ponexitbegin_e)
	{
		bool flag = true;
		delegate*<void> result = null;
		int result2;
		// A null callback is rejected before any lock is taken.
		if (func == null)
		{
			result2 = -1;
			return result2;
		}
		// When the lock was never created, TryEnter returns false. The list is then left alone,
		// result stays null and the call returns -1.
		if (AtExitLock_TryEnter() == flag)
		{
			try
			{
				try
				{
					// Both stored pointers are decoded first, because arithmetic on the encoded
					// values would be meaningless.
					delegate*<void>* ptr = (delegate*<void>*)DecodePointer(*__ponexitbegin_e);
					delegate*<void>* ptr2 = (delegate*<void>*)DecodePointer(*__ponexitend_e);
					// Full when capacity minus one is below the number of used slots. Example:
					// capacity 32 with 32 used gives 31 < 32, so the list grows. With 31 used, 31
					// < 31 is false and the free slot is used.
					if (*__pexit_list_size - 1 < (uint)(ptr2 - ptr))
					{
						try
						{
							// Growth in bytes is the current byte size capped at 2048, and the
							// slot count grows by the matching amount, capped at 512. Example: 32
							// slots is 128 bytes, so 256 bytes are requested and capacity becomes
							// 64. At 600 slots, 2400 + 2048 = 4448 bytes, and capacity becomes
							// 1112.
							uint increment = (*__pexit_list_size * 4 < 2048U) ? *__pexit_list_size * 4 : 2048U;
							System.IntPtr intPtr = new System.IntPtr((int)(*__pexit_list_size * 4 + increment));
							System.IntPtr intPtr2 = new System.IntPtr((void*)ptr);
							IntPtr intPtr3 = Marshal.ReAllocHGlobal(intPtr2, intPtr);
							// ReAllocHGlobal may move the block, so the end pointer is rebuilt
							// from its byte distance to the old start before ptr is replaced.
							ptr2 = (delegate*<void>*)((byte*)intPtr3.ToPointer() + ((byte*)ptr2 - (byte*)ptr));
							ptr = (delegate*<void>*)intPtr3.ToPointer();
							*__pexit_list_size += (512U < *__pexit_list_size) ? 512U : *__pexit_list_size;
						}
						catch (OutOfMemoryException)
						{
							// If the larger request fails, a second try adds only 8 bytes, which
							// is two slots. If that also fails, the exception reaches the outer
							// catch, nothing is stored and the call returns -1.
							System.IntPtr intPtr4 = new System.IntPtr((int)(*__pexit_list_size * 4 + 8U));
							System.IntPtr intPtr5 = new System.IntPtr((void*)ptr);
							IntPtr intPtr6 = Marshal.ReAllocHGlobal(intPtr5, intPtr4);
							ptr2 = (delegate*<void>*)((byte*)intPtr6.ToPointer() + ((byte*)ptr2 - (byte*)ptr));
							ptr = (delegate*<void>*)intPtr6.ToPointer();
							*__pexit_list_size += 2;
						}
					}
					*ptr2 = func;
					// Advance past the new entry so end again points one past the last stored
					// callback.
					ptr2++;
					// A non-null result is the success marker that the final check reads.
					result = func;
					*__ponexitbegin_e = (delegate*<void>*)EncodePointer(ptr);
					*__ponexitend_e = (delegate*<void>*)EncodePointer(ptr2);
				}
				catch (OutOfMemoryException)
				{
				}
			}
			finally
			{
				// Runs even when reallocation threw, so the monitor is never left held.
				AtExitLock_TryExit();
			}
		}
		if (result == null)
		{
			result2 = -1;
			return result2;
		}
		result2 = 0;
		return result2;
	}

	/// <summary>
	/// Creates the default-domain exit list with room for 32 slots of 4 bytes. Begin and end start
	/// equal, which means empty. It returns 1 when the lock could be created and 0 otherwise, and
	/// it asserts that it is running in the default domain.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe int _initatexit_m()
	{
		bool flag = true;
		Debug.Assert(AppDomain.CurrentDomain.IsDefaultAppDomain(), "This function must be called in the default domain");
		int result = 0;
		if (AtExitLock_Initialize() == flag)
		{
			System.IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_m = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size = 32U;
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Same set-up for the current appdomain's list. It returns 1 even when the lock could not be
	/// created, in which case the list pointers are left unset.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe int _initatexit_app_domain()
	{
		bool flag = true;
		if (AtExitLock_Initialize() == flag)
		{
			System.IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32U;
		}
		return 1;
	}

	/// <summary>
	/// Used when cleanup after a failed load fails as well. The exception keeps both the first
	/// failure and the cleanup failure.
	/// </summary>
	internal static void ThrowNestedModuleLoadException(System.Exception innerException, System.Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, System.Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	/// <summary>
	/// Adds the handler to the module uninitializer's handler list.
	/// LanguageSupport_InitializeUninitializer registers DomainUnload this way.
	/// </summary>
	internal static void RegisterModuleUninitializer(System.EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	/// <summary>
	/// Reads a native GUID field by field: a 4-byte value at offset 0, 2-byte values at 4 and 6,
	/// then the single bytes at 8 through 15. These go into System.Guid in the same order, so the
	/// bytes are not rearranged.
	/// </summary>
	[SecuritySafeCritical]
	internal static unsafe System.Guid FromGUID(_GUID* guid)
	{
		System.Guid result = new System.Guid(*(uint*)guid, *(ushort*)((byte*)guid + 4), *(ushort*)((byte*)guid + 6), ((byte*)guid)[8], ((byte*)guid)[9], ((byte*)guid)[10], ((byte*)guid)[11], ((byte*)guid)[12], ((byte*)guid)[13], ((byte*)guid)[14], ((byte*)guid)[15]);
		return result;
	}

	/// <summary>
	/// Callback that does no work and returns 0. The cookie is not read.
	/// </summary>
	[SecuritySafeCritical]
	internal static unsafe int DoNothing(void* cookie)
	{
		System.GC.KeepAlive(int.MaxValue);
		int result = 0;
		return result;
	}

	/// <summary>
	/// True when a per-process part exists and the default domain has not set it up yet, or when a
	/// native part exists that neither the default domain nor native start-up has initialised yet.
	/// </summary>
	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsInitialization()
	{
		int result;
		if ((HasPerProcess() && !s_defaultInitializedPerProcess) || (HasNative() && !s_defaultInitializedNative && __native_startup_state == __enative_startup_state.__uninitialized))
		{
			result = 1;
		}
		else
		{
			result = 0;
		}
		bool result2 = result != 0;
		return result2;
	}

	/// <summary>
	/// Teardown is needed only if the default domain was entered.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsUninitialization()
	{
		return s_defaultEntered;
	}

	/// <summary>
	/// This and the Reset helpers below each return one progress field to its starting value, so a
	/// later start-up begins from a clean state.
	/// </summary>
	internal static void ResetInitialized()
	{
		s_initialized = 0;
	}

	internal static void ResetUninitialized()
	{
		s_uninitialized = 0;
	}

	internal static void ResetIsDefaultDomain()
	{
		s_isDefaultDomain = false;
	}

	internal static void ResetInitializedPerProcess()
	{
		s_initializedPerProcess = Progress.State.Uninitialized;
	}

	internal static void ResetInitializedNative()
	{
		s_initializedNative = Progress.State.Uninitialized;
	}

	internal static void ResetInitializedPerAppDomain()
	{
		s_initializedPerAppDomain = Progress.State.Uninitialized;
	}

	internal static void ResetInitializedVtables()
	{
		s_initializedVtables = Progress.State.Uninitialized;
	}

	/// <summary>
	/// The failure message is stored before the step runs. If InitializeDefaultDomain throws, the
	/// catch in LanguageSupport_Initialize reports this message.
	/// </summary>
	[SecurityCritical]
	internal static unsafe void LanguageSupport_InitializeDefaultAppDomain(LanguageSupport* state)
	{
		ManagedStateSlot_Assign((ManagedStateSlot*)state, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeDefaultDomain();
	}

	/// <summary>
	/// Stores its own failure message first, then registers DomainUnload so that domain teardown
	/// runs the exit callbacks.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void LanguageSupport_InitializeUninitializer(LanguageSupport* state)
	{
		System.EventHandler eventHandler = null;
		ManagedStateSlot_Assign((ManagedStateSlot*)state, "The C++ module failed to load during registration for the unload events.\n");
		eventHandler = new System.EventHandler(DomainUnload);
		RegisterModuleUninitializer(eventHandler);
	}

	/// <summary>
	/// Runs the current domain's exit callbacks.
	/// </summary>
	[SecurityCritical]
	internal static void UninitializeCurrentDomain()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Runs the process-level exit callbacks and clears the default per-process flag. If native
	/// start-up ran from a static constructor, it also runs _cexit and marks native start-up
	/// uninitialised so a later load can set it up again. It returns 0.
	/// </summary>
	[SecurityCritical]
	internal static unsafe int UninitializeDefaultDomainCallback(void* cookie)
	{
		Debug.Assert(AppDomain.CurrentDomain.IsDefaultAppDomain(), "This function must be called in the default domain");
		_exit_callback();
		s_defaultInitializedPerProcess = false;
		if (s_initializedNativeFromCctor)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			s_initializedNativeFromCctor = false;
		}
		s_defaultInitializedNative = false;
		int result = 0;
		return result;
	}

	/// <summary>
	/// Unload handler for each domain. Only the last domain to leave, when the shared counter
	/// reaches zero, also tears down the default domain.
	/// </summary>
	[PrePrepareMethod]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void DomainUnload(object source, System.EventArgs arguments)
	{
		// The Exchange lets only the first caller through, and a module that never finished
		// initialising is skipped.
		if (s_initialized == 0 || Interlocked.Exchange(ref s_uninitialized, 1) != 0)
		{
			return;
		}
		int num;
		// Example: with two domains loaded the counter is 2. The first unload takes it to 1 and
		// cleans only its own domain. The second takes it to 0 and also cleans the default domain.
		if (Interlocked.Decrement(ref s_defaultDomainCount) == 0)
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		bool b = num != 0;
		// The current domain is always cleaned before the default domain.
		UninitializeCurrentDomain();
		if (b)
		{
			UninitializeDefaultDomain();
		}
	}

	/// <summary>
	/// Undoes the counter increment made in LanguageSupport_Initialize and runs the same teardown
	/// as DomainUnload. Any failure here is rethrown as a nested load exception that still carries
	/// the original innerException.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void LanguageSupport_Cleanup(LanguageSupport* state, System.Exception innerException)
	{
		System.Exception ex = null;
		bool flag;
		try
		{
			int num;
			if (Interlocked.Decrement(ref s_defaultDomainCount) == 0)
			{
				num = 1;
			}
			else
			{
				num = 0;
			}
			flag = (num != 0);
			UninitializeCurrentDomain();
			if (flag)
			{
				UninitializeDefaultDomain();
			}
		}
		catch (System.Exception ex2)
		{
			// The cleanup failure is kept beside the first failure, so neither is lost.
			ex = ex2;
			ThrowNestedModuleLoadException(innerException, ex);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	/// <summary>
	/// Gives the state block its message slot. This must run before LanguageSupport_Initialize, and
	/// LanguageSupport_Destruct frees the slot.
	/// </summary>
	[SecurityCritical]
	internal static unsafe LanguageSupport* LanguageSupport_Construct(LanguageSupport* state)
	{
		ManagedStateSlot_Construct((ManagedStateSlot*)state);
		return state;
	}

	/// <summary>
	/// Frees the GCHandle created by LanguageSupport_Construct.
	/// </summary>
	[SecurityCritical]
	internal static unsafe void LanguageSupport_Destruct(LanguageSupport* state)
	{
		ManagedStateSlot_Destruct((ManagedStateSlot*)state);
	}

	/// <summary>
	/// Runs module start-up. Each phase stores a failure message in the state slot before it
	/// starts. On any throw, cleanup runs only if the domain counter was incremented, and a
	/// ModuleLoadException is thrown with the message of the phase that failed.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void LanguageSupport_Initialize(LanguageSupport* state)
	{
		bool flag = false;
		System.Exception ex = null;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			ManagedStateSlot_Assign((ManagedStateSlot*)state, "The C++ module failed to load.\n");
			// The increment sits in the finally of an empty try inside a constrained region, so
			// the counter change and the flag that records it cannot be separated by an
			// asynchronous abort.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref s_defaultDomainCount);
				flag = true;
			}
			// This runs only after the increment, so every failure from here on needs cleanup.
			LanguageSupport_InitializeModule(state);
		}
		catch (System.Exception ex2)
		{
			ex = ex2;
			// If the throw came before the increment, cleanup would decrement a counter that was
			// never raised, so it is skipped.
			if (flag)
			{
				LanguageSupport_Cleanup(state, ex);
			}
			// The message read here is the one the last phase stored, which names the step that
			// failed.
			ThrowModuleLoadException(ManagedStateSlot_GetString((ManagedStateSlot*)state), ex);
		}
		catch
		{
			// Catches throws that are not System.Exception objects. They get the same cleanup with
			// no inner exception.
			if (flag)
			{
				LanguageSupport_Cleanup(state, null);
			}
			ThrowModuleLoadException(ManagedStateSlot_GetString((ManagedStateSlot*)state), null);
		}
	}

	/// <summary>
	/// Allocates a normal GCHandle with a null target and keeps its raw value in the native struct,
	/// so unmanaged memory can refer to a managed string.
	/// </summary>
	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal static unsafe ManagedStateSlot* ManagedStateSlot_Construct(ManagedStateSlot* state)
	{
		System.IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(null));
		state->__store_handle = handle.ToPointer();
		return state;
	}

	/// <summary>
	/// Frees the handle and nulls the stored pointer.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void ManagedStateSlot_Destruct(ManagedStateSlot* state)
	{
		System.IntPtr handle = new System.IntPtr(state->__store_handle);
		GCHandle gchandle = (GCHandle)handle;
		gchandle.Free();
		state->__store_handle = null;
	}

	/// <summary>
	/// Replaces the handle's target with the message and returns the same state for chaining.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe ManagedStateSlot* ManagedStateSlot_Assign(ManagedStateSlot* state, string message)
	{
		System.IntPtr handle = new System.IntPtr(state->__store_handle);
		GCHandle gchandle = (GCHandle)handle;
		gchandle.Target = message;
		return state;
	}

	/// <summary>
	/// Reads the stored message back. It is null if nothing has been assigned since construction.
	/// </summary>
	[SecuritySafeCritical]
	internal static unsafe string ManagedStateSlot_GetString(ManagedStateSlot* state)
	{
		System.IntPtr handle = new System.IntPtr(state->__store_handle);
		GCHandle gchandle = (GCHandle)handle;
		return (string)gchandle.Target;
	}

	/// <summary>
	/// Looks at the exception record through the first pointer in the exception-pointers block and
	/// compares its first int, the exception code, with one fixed value. On a match it calls
	/// terminate. Otherwise it returns 0 so the search goes on.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
	internal static unsafe int CxxUnwindFilter(_EXCEPTION_POINTERS* pExPtrs)
	{
		EHExceptionRecord* ptr = *(EHExceptionRecord**)pExPtrs;
		int result;
		if (*(int*)ptr == -529697949)
		{
			terminate();
		}
		result = 0;
		return result;
	}

	/// <summary>
	/// _N counts 2-byte characters, so it is doubled into a byte count. Example: 5 characters copy
	/// 10 bytes.
	/// </summary>
	internal static unsafe char* wmemcpy(char* _S1, char* _S2, uint _N)
	{
		return (char*)memcpy(_S1, _S2, _N * 2U);
	}

	/// <summary>
	/// Byte-doubling like wmemcpy, but uses memmove so the regions may overlap. StringWchar_Erase
	/// needs this when it shifts text left inside one buffer.
	/// </summary>
	internal static unsafe char* wmemmove(char* _S1, char* _S2, uint _N)
	{
		return (char*)memmove(_S1, _S2, _N * 2U);
	}

	internal static unsafe char* CharTraitsWchar_Copy(char* _First1, char* _First2, uint _Count)
	{
		return wmemcpy(_First1, _First2, _Count);
	}

	internal static unsafe char* CharTraitsWchar_Move(char* _First1, char* _First2, uint _Count)
	{
		return wmemmove(_First1, _First2, _Count);
	}

	/// <summary>
	/// Copies one 16-bit unit.
	/// </summary>
	internal static unsafe void CharTraitsWchar_Assign(char* _Left, char* _Right)
	{
		*(ushort*)_Left = *(ushort*)_Right;
	}

	/// <summary>
	/// Node layout: the next pointer at offset 0 and the facet pointer at offset 4. FacTidy walks
	/// the list through the offset-0 field.
	/// </summary>
	internal static unsafe _Fac_node* FacNode_Construct(_Fac_node* __this, _Fac_node* _Nextarg, std.locale.facet* _Facptrarg)
	{
		*(_Fac_node**)__this = _Nextarg;
		*(std.locale.facet**)((byte*)__this + 4) = _Facptrarg;
		return __this;
	}

	/// <summary>
	/// Drops the node's reference to its facet and passes what Facet_Decref returns to
	/// Facet_Delete.
	/// </summary>
	internal static unsafe void FacNode_Destruct(_Fac_node* __this)
	{
		Facet_Delete(Facet_Decref(*(std.locale.facet**)((byte*)__this + 4)));
	}

	/// <summary>
	/// Empties the facet list held in s_facHead while holding lock 0. The lock is taken in the
	/// finally of an empty try, so the flag shows whether it is held, and the outer finally unlocks
	/// only in that case.
	/// </summary>
	internal static unsafe void FacTidy()
	{
		_Fac_node* ptr = null;
		bool flag = false;
		int num = 0;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Lockit_Lock(num);
				flag = true;
			}
			while (s_facHead != null)
			{
				ptr = s_facHead;
				// The head moves to the next node before the current node is freed, so the link is
				// never read from released memory.
				s_facHead = *(_Fac_node**)ptr;
				FacNode_Delete(ptr);
			}
		}
		finally
		{
			if (flag)
			{
				Lockit_Unlock(num);
			}
		}
	}

	internal static unsafe void FacTidyReg_Destruct(std._Fac_tidy_reg_t* _Unused)
	{
		FacTidy();
	}

	/// <summary>
	/// Puts FacTidyAtExit on the appdomain exit list, so the facet list is emptied when the domain
	/// shuts down.
	/// </summary>
	internal static unsafe void RegisterFacTidy()
	{
		_atexit_m_appdomain(&FacTidyAtExit);
	}

	/// <summary>
	/// Copies the iterator's base part, which holds its registration. The copy starts unregistered
	/// before taking the source's state.
	/// </summary>
	[SpecialName]
	internal static unsafe std.iterator_char* IteratorChar_Copy(std.iterator_char* __this, std.iterator_char* _Right)
	{
		IteratorBase12_Copy((_Iterator_base12*)__this, (_Iterator_base12*)_Right);
		return __this;
	}

	/// <summary>
	/// Assigns _Count characters of _Right starting at _Roff, with the count clamped to what
	/// remains. An offset past the end raises the range error. Example: _Right is "abcdef", _Roff
	/// 2, _Count 3, so num is min(3, 4) = 3 and the result is "cde".
	/// </summary>
	internal static unsafe std.basic_string_wchar* StringWchar_Assign(std.basic_string_wchar* __this, std.basic_string_wchar* _Right, uint _Roff, uint _Count)
	{
		if (StringWchar_Size(_Right) < _Roff)
		{
			StringWchar_Xran(__this);
		}
		uint num = StringWchar_Size(_Right) - _Roff;
		if (_Count < num)
		{
			num = _Count;
		}
		// On self-assignment the tail is erased first, then the head. Erasing the head first would
		// shift the text, and _Roff + num would no longer point at the right place.
		if (__this == _Right)
		{
			StringWchar_Erase(__this, _Roff + num, s_stringWcharNpos);
			StringWchar_Erase(__this, 0U, _Roff);
		}
		else if (StringWchar_Grow(__this, num, false))
		{
			CharTraitsWchar_Copy(StringWchar_Myptr(__this), StringWchar_MyptrConst(_Right) + _Roff, num);
			StringWchar_Eos(__this, num);
		}
		std.basic_string_wchar* result = __this;
		return result;
	}

	/// <summary>
	/// Wide-string layout: inline buffer or heap pointer at offset 4, size at 20, capacity at 24. A
	/// capacity of 8 or more means the text is on the heap. This copies up to _Newsize characters
	/// back into the inline buffer, frees the heap block, sets the capacity back to 7 and writes
	/// the terminator.
	/// </summary>
	internal static unsafe void StringWchar_Tidy(std.basic_string_wchar* __this, [MarshalAs(UnmanagedType.U1)] bool _Built, uint _Newsize)
	{
		if (_Built && 8U <= *(uint*)((byte*)__this + 24))
		{
			char* ptr = *(char**)((byte*)__this + 4);
			if (0U < _Newsize)
			{
				// The heap pointer is read before the copy, because the copy writes over the bytes
				// that hold it.
				CharTraitsWchar_Copy((char*)((byte*)__this + 4), ptr, _Newsize);
			}
			AllocatorWchar_Deallocate((std.allocator_wchar*)((byte*)__this + 28), ptr, *(uint*)((byte*)__this + 24) + 1);
		}
		*(int*)((byte*)__this + 24) = 7;
		StringWchar_Eos(__this, _Newsize);
	}

	/// <summary>
	/// Chooses between the heap pointer and the inline buffer by capacity. Example: capacity 7
	/// returns the address of offset 4 itself, and capacity 20 returns the pointer stored there.
	/// </summary>
	internal static unsafe char* StringWchar_MyptrConst(std.basic_string_wchar* __this)
	{
		char* result = (8U <= *(uint*)((byte*)__this + 24)) ? *(char**)((byte*)__this + 4) : (char*)((byte*)__this + 4);
		return result;
	}

	/// <summary>
	/// Removes _Count characters at _Off by shifting the tail left and moving the terminator.
	/// Example: size 10, _Off 3, _Count 4 moves 3 characters from index 7 to index 3, and the size
	/// becomes 6.
	/// </summary>
	internal static unsafe std.basic_string_wchar* StringWchar_Erase(std.basic_string_wchar* __this, uint _Off, uint _Count)
	{
		if (*(uint*)((byte*)__this + 20) < _Off)
		{
			StringWchar_Xran(__this);
		}
		// The count is clamped so the erase never runs past the end. Passing npos, as
		// StringWchar_Assign does, erases to the end.
		if (*(uint*)((byte*)__this + 20) - _Off < _Count)
		{
			_Count = *(uint*)((byte*)__this + 20) - _Off;
		}
		if (0U < _Count)
		{
			CharTraitsWchar_Move(StringWchar_Myptr(__this) + _Off, StringWchar_Myptr(__this) + _Off + _Count, *(uint*)((byte*)__this + 20) - _Off - _Count);
			StringWchar_Eos(__this, *(uint*)((byte*)__this + 20) - _Count);
		}
		std.basic_string_wchar* result = __this;
		return result;
	}

	internal static unsafe uint StringWchar_Size(std.basic_string_wchar* __this)
	{
		uint result = *(uint*)((byte*)__this + 20);
		return result;
	}

	/// <summary>
	/// Makes sure the string can hold _Newsize characters and returns true only when the caller
	/// must write some. A larger request reallocates and keeps the current text. A trimmed request
	/// below 8 moves back to the inline buffer and keeps min(_Newsize, size) characters. A request
	/// of 0 only writes the terminator.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringWchar_Grow(std.basic_string_wchar* __this, uint _Newsize, [MarshalAs(UnmanagedType.U1)] bool _Trim)
	{
		if (StringWchar_MaxSize(__this) < _Newsize)
		{
			StringWchar_Xlen(__this);
		}
		if (*(uint*)((byte*)__this + 24) < _Newsize)
		{
			StringWchar_Copy(__this, _Newsize, *(uint*)((byte*)__this + 20));
		}
		else if (_Trim && _Newsize < 8U)
		{
			uint num;
			if (_Newsize < *(uint*)((byte*)__this + 20))
			{
				num = _Newsize;
			}
			else
			{
				num = *(uint*)((byte*)__this + 20);
			}
			StringWchar_Tidy(__this, true, num);
		}
		else if (_Newsize == 0U)
		{
			StringWchar_Eos(__this, 0U);
		}
		bool result = 0U < _Newsize;
		return result;
	}

	internal static unsafe char* StringWchar_Myptr(std.basic_string_wchar* __this)
	{
		char* result = (8U <= *(uint*)((byte*)__this + 24)) ? *(char**)((byte*)__this + 4) : (char*)((byte*)__this + 4);
		return result;
	}

	/// <summary>
	/// The element count is not used. The block is released with delete.
	/// </summary>
	internal static unsafe void AllocatorWchar_Deallocate(std.allocator_wchar* __this, char* _Ptr, uint operand_2)
	{
		delete(_Ptr);
	}

	[SpecialName]
	internal static unsafe std.string_iterator_char* StringIterator_Copy(std.string_iterator_char* __this, std.string_iterator_char* _Right)
	{
		StringConstIterator_Copy((std.string_const_iterator_char*)__this, (std.string_const_iterator_char*)_Right);
		return __this;
	}

	/// <summary>
	/// One element is held back for the terminator. Example: the wide allocator's limit of
	/// 2147483647 becomes 2147483646.
	/// </summary>
	internal static unsafe uint StringWchar_MaxSize(std.basic_string_wchar* __this)
	{
		uint num = AllocatorWchar_MaxSize((std.allocator_wchar*)((byte*)__this + 28));
		uint result = (num <= 1U) ? 1U : (num - 1U);
		return result;
	}

	internal static unsafe char* AllocatorWchar_Allocate(std.allocator_wchar* __this, uint _Count)
	{
		char* result = AllocateWchars(_Count, null);
		return result;
	}

	internal static unsafe uint AllocatorWchar_MaxSize(std.allocator_wchar* __this)
	{
		uint num = 2147483647U;
		uint result = (0U < num) ? num : 1U;
		return result;
	}

	/// <summary>
	/// Runs the node's destructor without its delete flag, then releases the storage with free.
	/// </summary>
	internal static unsafe void FacNode_Delete(_Fac_node* _Ptr)
	{
		if (_Ptr != null)
		{
			FacNode_DeletingDestruct(_Ptr, 0U);
			free(_Ptr);
		}
	}

	internal static unsafe std.allocator_container_proxy* AllocatorProxy_ConstructFromWchar(std.allocator_container_proxy* __this, std.allocator_wchar* _Al)
	{
		return __this;
	}

	/// <summary>
	/// Destruction helper pattern used by every class here: the object is destroyed first, and bit
	/// 1 of flags decides whether its storage is also freed with delete. Shutdown code passes 1.
	/// </summary>
	internal static unsafe void* FacNode_DeletingDestruct(_Fac_node* __this, uint flags)
	{
		FacNode_Destruct(__this);
		if ((flags & 1U) != 0U)
		{
			delete(__this);
		}
		void* result = __this;
		return result;
	}

	/// <summary>
	/// Returns the lock's GCHandle boxed as a ValueType, or null when no handle is stored.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe System.ValueType AtExitLock_Handle()
	{
		System.ValueType result;
		if (s_atExitLockHandle != null)
		{
			System.IntPtr handle = new System.IntPtr(s_atExitLockHandle);
			result = GCHandle.FromIntPtr(handle);
		}
		else
		{
			result = null;
		}
		return result;
	}

	/// <summary>
	/// Clears the stored handle pointer before setting the new target.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe void AtExitLock_Set(object value)
	{
		s_atExitLockHandle = null;
		AtExitLock_SetTarget(value);
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AtExitLock_IsInitialized()
	{
		bool result = AtExitLock_Get() != null;
		return result;
	}

	/// <summary>
	/// Creates the lock object on the first reference and restarts the count at 0, then counts this
	/// reference.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void AtExitLock_AddRef()
	{
		if (!AtExitLock_IsInitialized())
		{
			AtExitLock_Set(new object());
			s_atExitLockRefCount = 0;
		}
		s_atExitLockRefCount = s_atExitLockRefCount + 1;
	}

	/// <summary>
	/// Drops one reference and destroys the lock when none remain. Debug builds assert that the
	/// count was positive.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void AtExitLock_RemoveRef()
	{
		Debug.Assert(s_atExitLockRefCount > 0, "Reference count must be greater than zero");
		s_atExitLockRefCount = s_atExitLockRefCount - 1;
		if (s_atExitLockRefCount == 0)
		{
			Debug.Assert(AtExitLock_IsInitialized(), "Lock must be initialized");
			AtExitLock_Destruct();
		}
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void AtExitLock_Enter()
	{
		Monitor.Enter(AtExitLock_Get());
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void AtExitLock_Exit()
	{
		Monitor.Exit(AtExitLock_Get());
	}

	/// <summary>
	/// Returns false without blocking when the lock was never created. _atexit_helper relies on
	/// this to skip list changes before set-up.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AtExitLock_TryEnter()
	{
		bool result = false;
		if (AtExitLock_IsInitialized())
		{
			AtExitLock_Enter();
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Releases the monitor only if the lock exists, matching TryEnter.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AtExitLock_TryExit()
	{
		bool result = false;
		if (AtExitLock_IsInitialized())
		{
			AtExitLock_Exit();
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Adds a reference, creating the lock if needed, then reports whether the lock exists.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AtExitLock_Initialize()
	{
		AtExitLock_AddRef();
		bool result = AtExitLock_IsInitialized();
		return result;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void AtExitLock_Uninitialize()
	{
		AtExitLock_RemoveRef();
	}

	/// <summary>
	/// Default constructors for D3DX values leave the memory as it was. Callers must set every
	/// field before reading.
	/// </summary>
	internal static unsafe D3DXVECTOR2* D3DXVECTOR2_Construct(D3DXVECTOR2* __this)
	{
		return __this;
	}

	internal static unsafe D3DXVECTOR3* D3DXVECTOR3_Construct(D3DXVECTOR3* __this)
	{
		return __this;
	}

	/// <summary>
	/// Copies the 16-bit half-float value.
	/// </summary>
	[SpecialName]
	internal static unsafe D3DXFLOAT16* D3DXFLOAT16_Assign(D3DXFLOAT16* __this, D3DXFLOAT16* _Right)
	{
		*(ushort*)__this = *(ushort*)_Right;
		return __this;
	}

	/// <summary>
	/// Vector layout: x at offset 0 and y at 4. The three-part version adds z at 8.
	/// </summary>
	internal static unsafe D3DXVECTOR2* D3DXVECTOR2_Construct(D3DXVECTOR2* __this, float x, float y)
	{
		*(float*)__this = x;
		*(float*)((byte*)__this + 4) = y;
		return __this;
	}

	internal static unsafe D3DXVECTOR3* D3DXVECTOR3_Construct(D3DXVECTOR3* __this, float x, float y, float z)
	{
		*(float*)__this = x;
		*(float*)((byte*)__this + 4) = y;
		*(float*)((byte*)__this + 8) = z;
		return __this;
	}

	/// <summary>
	/// Sends the request to the bitmap's texture object together with the bitmap's stored width,
	/// height and stride.
	/// </summary>
	internal static unsafe void BitmapClass_CreateTextures(BitmapClass* __this, ID3D10Device* device, int nCount)
	{
		TextureClass_CreateTextures(__this->m_video_bufferptr, device, nCount, __this->m_bitmapWidth, __this->m_bitmapHeight, __this->m_bitmapStride);
	}

	internal static unsafe void BitmapClass_CreateBuffer(BitmapClass* __this, ID3D10Device* device, int imageWidth, int imageHeight, int imageStride)
	{
		TextureClass_CreateBuffer(__this->m_video_bufferptr, device, imageWidth, imageHeight, imageStride);
	}

	/// <summary>
	/// Returns the texture object's staging buffer. The index is passed on, and
	/// TextureClass_GetBuffer does not read it.
	/// </summary>
	internal static unsafe void* BitmapClass_GetBuffer(BitmapClass* __this, int nCount)
	{
		void* result = TextureClass_GetBuffer(__this->m_video_bufferptr, nCount);
		return result;
	}

	[SpecialName]
	internal static unsafe BitmapClass* BitmapClass_Assign(BitmapClass* __this, BitmapClass* _Right)
	{
		return __this;
	}

	internal static unsafe void BitmapClass_Destruct(BitmapClass* __this)
	{
	}

	/// <summary>
	/// Loads a texture from a file. Screen and bitmap sizes are stored first, and the ints at
	/// offsets 40 to 52 are set to -1. Vertex buffers are built, then the texture is loaded. The
	/// texture mode is stored only if both steps succeed.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BitmapClass_Initialize(BitmapClass* __this, ID3D10Device* device, enTextureMode textureMode, int screenWidth, int screenHeight, char* textureFilename, int bitmapWidth, int bitmapHeight)
	{
		__this->m_screenWidth = screenWidth;
		__this->m_screenHeight = screenHeight;
		__this->m_bitmapWidth = bitmapWidth;
		__this->m_bitmapHeight = bitmapHeight;
		*(int*)((byte*)__this + 40) = -1;
		*(int*)((byte*)__this + 44) = -1;
		*(int*)((byte*)__this + 48) = -1;
		*(int*)((byte*)__this + 52) = -1;
		bool result;
		if (!BitmapClass_InitializeBuffers(__this, device))
		{
			result = false;
			return result;
		}
		if (!BitmapClass_LoadTexture(__this, device, textureFilename))
		{
			result = false;
			return result;
		}
		__this->m_textureMode = (int)textureMode;
		result = true;
		return result;
	}

	/// <summary>
	/// Loads the texture from memory instead. The bitmap's size is not stored here, because
	/// BitmapClass_ResetTexture records width, height and stride for the in-memory image.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BitmapClass_Initialize(BitmapClass* __this, ID3D10Device* device, enTextureMode textureMode, int screenWidth, int screenHeight, void* textureData, int bitmapWidth, int bitmapHeight, int bitmapStride)
	{
		__this->m_screenWidth = screenWidth;
		__this->m_screenHeight = screenHeight;
		*(int*)((byte*)__this + 40) = -1;
		*(int*)((byte*)__this + 44) = -1;
		*(int*)((byte*)__this + 48) = -1;
		*(int*)((byte*)__this + 52) = -1;
		bool result = BitmapClass_InitializeBuffers(__this, device);
		bool result2;
		if (!result)
		{
			result2 = false;
			return result2;
		}
		result = BitmapClass_ResetTexture(__this, device, textureMode, textureData, bitmapWidth, bitmapHeight, bitmapStride);
		result2 = result;
		return result2;
	}

	/// <summary>
	/// Releases the old texture first, then stores the new size, stride and mode before loading, so
	/// later UpdateTexture calls use the new layout.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BitmapClass_ResetTexture(BitmapClass* __this, ID3D10Device* device, enTextureMode textureMode, void* textureData, int bitmapWidth, int bitmapHeight, int bitmapStride)
	{
		BitmapClass_ReleaseTexture(__this);
		__this->m_bitmapWidth = bitmapWidth;
		__this->m_bitmapHeight = bitmapHeight;
		__this->m_bitmapStride = bitmapStride;
		__this->m_textureMode = (int)textureMode;
		bool result;
		result = BitmapClass_LoadTexture(__this, device, textureData, __this->m_bitmapWidth, __this->m_bitmapHeight, __this->m_bitmapStride);
		return result;
	}

	/// <summary>
	/// Uploads new pixels using the size and stride stored by BitmapClass_ResetTexture. The data
	/// must follow that layout.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BitmapClass_UpdateTexture(BitmapClass* __this, ID3D10Device* device, void* textureData)
	{
		bool result;
		result = TextureClass_UpdateTexture(__this->m_video_bufferptr, device, textureData, __this->m_bitmapWidth, __this->m_bitmapHeight, __this->m_bitmapStride);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BitmapClass_SelectTexture(BitmapClass* __this, ID3D10Device* device, int textureIndex)
	{
		bool result;
		result = TextureClass_SelectTexture(__this->m_video_bufferptr, device, textureIndex);
		return result;
	}

	internal static unsafe void BitmapClass_SetTextureMode(BitmapClass* __this, enTextureMode textureMode)
	{
		__this->m_textureMode = (int)textureMode;
	}

	internal static unsafe void BitmapClass_Shutdown(BitmapClass* __this)
	{
		BitmapClass_ReleaseTexture(__this);
		BitmapClass_ShutdownBuffers(__this);
	}

	/// <summary>
	/// Fills the vertex buffer for the given top-left position at the bitmap's own size, then
	/// issues the draw. It returns false without drawing if the buffer update fails.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BitmapClass_Render(BitmapClass* __this, ID3D10Device* device, int positionX, int positionY)
	{
		bool result;
		if (!BitmapClass_UpdateBuffers(__this, positionX, positionY, __this->m_bitmapWidth, __this->m_bitmapHeight))
		{
			result = false;
			return result;
		}
		BitmapClass_RenderBuffers(__this, device);
		result = true;
		return result;
	}

	/// <summary>
	/// Mode 1 scales to fit, mode 2 stretches to the full screen, and every other value centres the
	/// bitmap at its own size.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BitmapClass_RenderByMode(BitmapClass* __this, ID3D10Device* device)
	{
		bool result;
		switch (__this->m_textureMode)
		{
			case 1:
				result = BitmapClass_RenderFit(__this, device);
				break;
			case 2:
				result = BitmapClass_RenderFullscreen(__this, device);
				break;
			default:
				result = BitmapClass_RenderCentered(__this, device);
				break;
		}
		return result;
	}

	/// <summary>
	/// Centres at native size, with offsets truncated to int. Example: a 640x480 bitmap on an
	/// 800x600 screen is placed at (80, 60). A bitmap larger than the screen gets negative offsets.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BitmapClass_RenderCentered(BitmapClass* __this, ID3D10Device* device)
	{
		int num2 = (int)(((float)__this->m_screenWidth - (float)__this->m_bitmapWidth) / 2.0);
		int num = (int)((float)((float)__this->m_screenHeight - (float)__this->m_bitmapHeight) / 2.0);
		bool result;
		if (!BitmapClass_UpdateBuffers(__this, num2, num, __this->m_bitmapWidth, __this->m_bitmapHeight))
		{
			result = false;
			return result;
		}
		BitmapClass_RenderBuffers(__this, device);
		result = true;
		return result;
	}

	/// <summary>
	/// Scales by the smaller of the two screen-to-bitmap ratios, so the whole image fits with its
	/// aspect ratio kept, then centres it. Example: a 640x480 bitmap on 1920x1080 gives ratios 3.0
	/// and 2.25, so the scale is 2.25. The image is drawn at 1440x1080 at position (240, 0).
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BitmapClass_RenderFit(BitmapClass* __this, ID3D10Device* device)
	{
		float num = (float)__this->m_screenWidth / (float)__this->m_bitmapWidth;
		float num2 = (float)__this->m_screenHeight / (float)__this->m_bitmapHeight;
		float num3;
		if (num < num2)
		{
			num3 = num;
		}
		else
		{
			num3 = num2;
		}
		float scaledWidth = (float)__this->m_bitmapWidth * num3;
		float scaledHeight = (float)__this->m_bitmapHeight * num3;
		// Because the smaller ratio was chosen, the scaled size never exceeds the screen. fabs
		// keeps the offsets non-negative when float rounding takes a difference just below zero.
		int num4 = (int)fabs((float)(((float)__this->m_screenWidth - scaledWidth) / 2.0));
		int num5 = (int)fabs((float)((float)((float)__this->m_screenHeight - scaledHeight) / 2.0));
		bool result;
		if (!BitmapClass_UpdateBuffers(__this, num4, num5, (int)scaledWidth, (int)scaledHeight))
		{
			result = false;
			return result;
		}
		BitmapClass_RenderBuffers(__this, device);
		result = true;
		return result;
	}

	/// <summary>
	/// Stretches to cover the screen from (0, 0), ignoring the aspect ratio.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BitmapClass_RenderFullscreen(BitmapClass* __this, ID3D10Device* device)
	{
		bool result;
		if (!BitmapClass_UpdateBuffers(__this, 0, 0, __this->m_screenWidth, __this->m_screenHeight))
		{
			result = false;
			return result;
		}
		BitmapClass_RenderBuffers(__this, device);
		result = true;
		return result;
	}

	internal static unsafe int BitmapClass_GetIndexCount(BitmapClass* __this)
	{
		int result = __this->m_indexCount;
		return result;
	}

	internal static unsafe ID3D10ShaderResourceView* BitmapClass_GetTexture(BitmapClass* __this)
	{
		ID3D10ShaderResourceView* result = TextureClass_GetTexture(__this->m_video_bufferptr);
		return result;
	}

	internal static unsafe ID3D10Buffer* BitmapClass_GetConstantBuffer(BitmapClass* __this)
	{
		ID3D10Buffer* result = TextureClass_GetConstantBuffer(__this->m_video_bufferptr);
		return result;
	}

	/// <summary>
	/// Vertex layout: a 12-byte position followed by a 2D texture coordinate at offset 12.
	/// </summary>
	internal static unsafe BitmapClass.VertexType* VertexType_Construct(BitmapClass.VertexType* __this)
	{
		D3DXVECTOR3_Construct((D3DXVECTOR3*)__this);
		D3DXVECTOR2_Construct((D3DXVECTOR2*)((byte*)__this + 12));
		return __this;
	}

	/// <summary>
	/// Fails when there is no texture object to load into, and fails when the texture object cannot
	/// load the file.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BitmapClass_LoadTexture(BitmapClass* __this, ID3D10Device* device, char* textureFilename)
	{
		bool result;
		if (__this->m_video_bufferptr == null)
		{
			result = false;
			return result;
		}
		if (!TextureClass_Initialize(__this->m_video_bufferptr, device, textureFilename))
		{
			result = false;
			return result;
		}
		result = true;
		return result;
	}

	/// <summary>
	/// Memory version of the texture load, with the same two failure cases.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BitmapClass_LoadTexture(BitmapClass* __this, ID3D10Device* device, void* textureData, int imageWidth, int imageHeight, int stride)
	{
		bool result;
		if (__this->m_video_bufferptr == null)
		{
			result = false;
			return result;
		}
		if (!TextureClass_Initialize(__this->m_video_bufferptr, device, textureData, imageWidth, imageHeight, stride))
		{
			result = false;
			return result;
		}
		result = true;
		return result;
	}

	/// <summary>
	/// Shuts down the texture object's resources but keeps the object, so ResetTexture can reload
	/// into it.
	/// </summary>
	internal static unsafe void BitmapClass_ReleaseTexture(BitmapClass* __this)
	{
		if (__this->m_video_bufferptr != null)
		{
			TextureClass_Shutdown(__this->m_video_bufferptr);
		}
	}

	internal static unsafe int BitmapClass_GetTextureCount(BitmapClass* __this)
	{
		int result = TextureClass_GetTextureCount(__this->m_video_bufferptr);
		return result;
	}

	/// <summary>
	/// Returns the pointer stored in the texture object's table at index nCount.
	/// </summary>
	internal static unsafe void* BitmapClass_GetTextureData(BitmapClass* __this, int nCount)
	{
		void* result = TextureClass_GetTextureData(__this->m_video_bufferptr, nCount);
		return result;
	}

	internal static unsafe D3DXMATRIX* D3DXMATRIX_Construct(D3DXMATRIX* __this)
	{
		return __this;
	}

	/// <summary>
	/// Writes the sum of __this and operand2 into operand1 and returns operand1. Example: (1, 2, 3)
	/// plus (4, 5, 6) stores (5, 7, 9) in operand1.
	/// </summary>
	internal static unsafe D3DXVECTOR3* D3DXVECTOR3_Add(D3DXVECTOR3* __this, D3DXVECTOR3* operand1, D3DXVECTOR3* operand2)
	{
		D3DXVECTOR3_Construct(operand1, *(float*)__this + *(float*)operand2, *(float*)((byte*)__this + 4) + *(float*)((byte*)operand2 + 4), *(float*)((byte*)__this + 8) + *(float*)((byte*)operand2 + 8));
		D3DXVECTOR3* result = operand1;
		return result;
	}

	/// <summary>
	/// Camera layout: position floats at offsets 0, 4 and 8, rotation at 12, 16 and 20, and a view
	/// matrix at 24 that is left unset here.
	/// </summary>
	internal static unsafe CameraClass* CameraClass_Construct(CameraClass* __this)
	{
		D3DXMATRIX_Construct((D3DXMATRIX*)((byte*)__this + 24));
		*(float*)__this = 0f;
		*(float*)((byte*)__this + 4) = 0f;
		*(float*)((byte*)__this + 8) = 0f;
		*(float*)((byte*)__this + 12) = 0f;
		*(float*)((byte*)__this + 16) = 0f;
		*(float*)((byte*)__this + 20) = 0f;
		return __this;
	}

	[SpecialName]
	internal static unsafe CameraClass* CameraClass_Assign(CameraClass* __this, CameraClass* _Right)
	{
		D3DXMATRIX_Construct((D3DXMATRIX*)((byte*)__this + 24));
		return __this;
	}

	internal static unsafe void CameraClass_Destruct(CameraClass* __this)
	{
	}

	/// <summary>
	/// Overwrites only the position. Rotation and the matrix are left unchanged.
	/// </summary>
	internal static unsafe void CameraClass_SetPosition(CameraClass* __this, float x, float y, float z)
	{
		*(float*)__this = x;
		*(float*)((byte*)__this + 4) = y;
		*(float*)((byte*)__this + 8) = z;
	}

	/// <summary>
	/// Overwrites only the rotation floats at offsets 12 to 20.
	/// </summary>
	internal static unsafe void CameraClass_SetRotation(CameraClass* __this, float x, float y, float z)
	{
		*(float*)((byte*)__this + 12) = x;
		*(float*)((byte*)__this + 16) = y;
		*(float*)((byte*)__this + 20) = z;
	}

	/// <summary>
	/// Copies the position into pOut and returns pOut, so the call can be used inside an
	/// expression.
	/// </summary>
	internal static unsafe D3DXVECTOR3* CameraClass_GetPosition(CameraClass* __this, D3DXVECTOR3* pOut)
	{
		D3DXVECTOR3_Construct(pOut, *(float*)__this, *(float*)((byte*)__this + 4), *(float*)((byte*)__this + 8));
		D3DXVECTOR3* result = pOut;
		return result;
	}

	internal static unsafe D3DXVECTOR3* CameraClass_GetRotation(CameraClass* __this, D3DXVECTOR3* pOut)
	{
		D3DXVECTOR3_Construct(pOut, *(float*)((byte*)__this + 12), *(float*)((byte*)__this + 16), *(float*)((byte*)__this + 20));
		D3DXVECTOR3* result = pOut;
		return result;
	}

	/// <summary>
	/// Sets a row-major 4x4 float matrix to identity. The diagonal entries at byte offsets 0, 20,
	/// 40 and 60 (elements 0, 5, 10 and 15) become 1, and the other twelve become 0.
	/// </summary>
	internal static unsafe D3DXMATRIX* D3DXMatrixIdentity(D3DXMATRIX* pOut)
	{
		*(float*)((byte*)pOut + 56) = 0f;
		*(float*)((byte*)pOut + 52) = 0f;
		*(float*)((byte*)pOut + 48) = 0f;
		*(float*)((byte*)pOut + 44) = 0f;
		*(float*)((byte*)pOut + 36) = 0f;
		*(float*)((byte*)pOut + 32) = 0f;
		*(float*)((byte*)pOut + 28) = 0f;
		*(float*)((byte*)pOut + 24) = 0f;
		*(float*)((byte*)pOut + 16) = 0f;
		*(float*)((byte*)pOut + 12) = 0f;
		*(float*)((byte*)pOut + 8) = 0f;
		*(float*)((byte*)pOut + 4) = 0f;
		*(float*)((byte*)pOut + 60) = 1f;
		*(float*)((byte*)pOut + 40) = 1f;
		*(float*)((byte*)pOut + 20) = 1f;
		*(float*)pOut = 1f;
		D3DXMATRIX* result = pOut;
		return result;
	}

	/// <summary>
	/// Three 64-byte matrices sit at offsets 164, 228 and 292. Every interface pointer starts null
	/// so shutdown code can tell which ones were created, and the int at offset 356 starts at 0.
	/// </summary>
	internal static unsafe D3DClass* D3DClass_Construct(D3DClass* __this)
	{
		D3DXMATRIX_Construct((D3DXMATRIX*)((byte*)__this + 164));
		D3DXMATRIX_Construct((D3DXMATRIX*)((byte*)__this + 228));
		D3DXMATRIX_Construct((D3DXMATRIX*)((byte*)__this + 292));
		__this->m_device = null;
		__this->m_swapChain = null;
		__this->m_backBufferRenderTargetView = null;
		__this->m_depthStencilBuffer = null;
		__this->m_depthStencilState = null;
		__this->m_depthStencilView = null;
		__this->m_rasterState = null;
		*(int*)((byte*)__this + 356) = 0;
		return __this;
	}

	[SpecialName]
	internal static unsafe D3DClass* D3DClass_Assign(D3DClass* __this, D3DClass* _Right)
	{
		D3DXMATRIX_Construct((D3DXMATRIX*)((byte*)__this + 164));
		D3DXMATRIX_Construct((D3DXMATRIX*)((byte*)__this + 228));
		D3DXMATRIX_Construct((D3DXMATRIX*)((byte*)__this + 292));
		return __this;
	}

	internal static unsafe void D3DClass_Destruct(D3DClass* __this)
	{
	}

	internal static unsafe ID3D10Device* D3DClass_GetDevice(D3DClass* __this)
	{
		ID3D10Device* result = __this->m_device;
		return result;
	}

	/// <summary>
	/// Copies the adapter name stored at offset 8 into the caller's buffer, which must hold 128
	/// bytes. The memory figure comes from offset 4.
	/// </summary>
	internal static unsafe void D3DClass_GetVideoCardInfo(D3DClass* __this, sbyte* adapterName, int* adapterMemory)
	{
		strcpy_s(adapterName, 128U, (sbyte*)((byte*)__this + 8));
		*adapterMemory = *(int*)((byte*)__this + 4);
	}

	internal static unsafe int MessageBox(HWND__* hWnd, char* lpText, char* lpCaption, uint uType)
	{
		int result = MessageBoxW(hWnd, lpText, lpCaption, uType);
		return result;
	}

	[SpecialName]
	internal static unsafe _Exception_ptr* ExceptionPtr_Assign(_Exception_ptr* __this, _Exception_ptr* _Rhs)
	{
		__ExceptionPtrCopy(__this, _Rhs);
		return __this;
	}

	/// <summary>
	/// Clears both registration fields before assigning, so the new iterator never appears linked
	/// into a container it was not added to.
	/// </summary>
	[SpecialName]
	internal static unsafe _Iterator_base12* IteratorBase12_Copy(_Iterator_base12* __this, _Iterator_base12* _Right)
	{
		*(int*)__this = 0;
		*(int*)((byte*)__this + 4) = 0;
		IteratorBase12_Assign(__this, _Right);
		return __this;
	}

	[SpecialName]
	internal static unsafe std.allocator_void* AllocatorVoid_Assign(std.allocator_void* __this, std.allocator_void* _Right)
	{
		return __this;
	}

	/// <summary>
	/// Destructor chain for the stream failure types: ios failure, then system error, then runtime
	/// error, then the base exception's destructor.
	/// </summary>
	internal static unsafe void RuntimeError_Destruct(std.runtime_error* __this)
	{
		Exception_Destruct((exception*)__this);
	}

	/// <summary>
	/// The copy shares the source's facet pointer and adds a reference to it. Locale_Destruct drops
	/// that reference again.
	/// </summary>
	[SpecialName]
	internal static unsafe std.locale* Locale_Copy(std.locale* __this, std.locale* _Right)
	{
		*(std.locale.facet**)__this = *(std.locale.facet**)_Right;
		Facet_Incref(*(std.locale.facet**)__this);
		return __this;
	}

	internal static unsafe void SystemError_Destruct(std.system_error* __this)
	{
		RuntimeError_Destruct((std.runtime_error*)__this);
	}

	internal static unsafe void IosFailure_Destruct(std.ios_base.failure* __this)
	{
		SystemError_Destruct((std.system_error*)__this);
	}

	[SpecialName]
	internal static unsafe std.allocator_char* AllocatorChar_Assign(std.allocator_char* __this, std.allocator_char* _Right)
	{
		return __this;
	}

	[SpecialName]
	internal static unsafe std.allocator_wchar* AllocatorWchar_Assign(std.allocator_wchar* __this, std.allocator_wchar* _Right)
	{
		return __this;
	}

	/// <summary>
	/// Only the embedded timer needs destruction. The owned objects are released by
	/// GraphicsClass_Shutdown.
	/// </summary>
	internal static unsafe void GraphicsClass_Destruct(GraphicsClass* __this)
	{
		Timer_Destruct(&__this->m_Timer);
	}

	internal static unsafe void GraphicsClass_SetTextureMode(GraphicsClass* __this, enTextureMode textureMode)
	{
		BitmapClass_SetTextureMode(__this->m_bitmap, textureMode);
	}

	/// <summary>
	/// Releases the bitmap, then the shader, then the camera, and the Direct3D object last, after
	/// the objects whose resources were made through its device. Each pointer is set to null, so a
	/// second call does nothing.
	/// </summary>
	internal static unsafe void GraphicsClass_Shutdown(GraphicsClass* __this)
	{
		if (__this->m_bitmap != null)
		{
			BitmapClass_Shutdown(__this->m_bitmap);
			BitmapClass* bitmap = __this->m_bitmap;
			if (bitmap != null)
			{
				BitmapClass_DeletingDestruct(bitmap, 1U);
			}
			__this->m_bitmap = null;
		}
		if (__this->m_2DShader != null)
		{
			TextureShaderClass_Shutdown(__this->m_2DShader);
			TextureShaderClass* shader = __this->m_2DShader;
			if (shader != null)
			{
				TextureShaderClass_DeletingDestruct(shader, 1U);
			}
			__this->m_2DShader = null;
		}
		if (__this->m_Camera != null)
		{
			CameraClass* camera = __this->m_Camera;
			if (camera != null)
			{
				CameraClass_DeletingDestruct(camera, 1U);
			}
			__this->m_Camera = null;
		}
		if (__this->m_Direct3D != null)
		{
			D3DClass_Shutdown(__this->m_Direct3D);
			D3DClass* direct3D = __this->m_Direct3D;
			if (direct3D != null)
			{
				D3DClass_DeletingDestruct(direct3D, 1U);
			}
			__this->m_Direct3D = null;
		}
	}

	internal static unsafe void* BitmapClass_DeletingDestruct(BitmapClass* __this, uint flags)
	{
		BitmapClass_Destruct(__this);
		if ((flags & 1U) != 0U)
		{
			delete(__this);
		}
		void* result = __this;
		return result;
	}

	internal static unsafe void* TextureShaderClass_DeletingDestruct(TextureShaderClass* __this, uint flags)
	{
		TextureShaderClass_Destruct(__this);
		if ((flags & 1U) != 0U)
		{
			delete(__this);
		}
		void* result = __this;
		return result;
	}

	internal static unsafe void* CameraClass_DeletingDestruct(CameraClass* __this, uint flags)
	{
		CameraClass_Destruct(__this);
		if ((flags & 1U) != 0U)
		{
			delete(__this);
		}
		void* result = __this;
		return result;
	}

	internal static unsafe void* D3DClass_DeletingDestruct(D3DClass* __this, uint flags)
	{
		D3DClass_Destruct(__this);
		if ((flags & 1U) != 0U)
		{
			delete(__this);
		}
		void* result = __this;
		return result;
	}

	/// <summary>
	/// Per-frame entry that renders with a rotation of 0 and no texture change.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GraphicsClass_Frame(GraphicsClass* __this)
	{
		bool result;
		if (!GraphicsClass_Render(__this, 0f))
		{
			result = false;
			return result;
		}
		result = true;
		return result;
	}

	/// <summary>
	/// Per-frame entry that can first apply new texture data or a texture switch before drawing.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GraphicsClass_Frame(GraphicsClass* __this, [MarshalAs(UnmanagedType.U1)] bool updateTexture, void* new2DTextureData, int new2DTextureIndex)
	{
		bool result;
		if (!GraphicsClass_Render(__this, 0f, updateTexture, new2DTextureData, new2DTextureIndex))
		{
			result = false;
			return result;
		}
		result = true;
		return result;
	}

	/// <summary>
	/// With data, the pixels are uploaded into the current texture. With null data, the index
	/// chooses a texture that already exists.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GraphicsClass_UpdateTexture(GraphicsClass* __this, void* new2DTextureData, int new2DTextureIndex)
	{
		bool result;
		if (new2DTextureData != null)
		{
			result = BitmapClass_UpdateTexture(__this->m_bitmap, D3DClass_GetDevice(__this->m_Direct3D), new2DTextureData);
		}
		else
		{
			result = BitmapClass_SelectTexture(__this->m_bitmap, D3DClass_GetDevice(__this->m_Direct3D), new2DTextureIndex);
		}
		bool result2 = result;
		return result2;
	}

	/// <summary>
	/// Draws one frame. A failed texture update returns false before anything is drawn. Frame
	/// statistics are counted whichever drawing path is taken.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GraphicsClass_Render(GraphicsClass* __this, float rotation, [MarshalAs(UnmanagedType.U1)] bool updateTexture, void* new2DTextureData, int new2DTextureIndex)
	{
		bool result;
		if (updateTexture)
		{
			bool updated = GraphicsClass_UpdateTexture(__this, new2DTextureData, new2DTextureIndex);
			if (!updated)
			{
				result = updated;
				return result;
			}
		}
		// s_lastRenderedShader is static, so it is shared by every GraphicsClass. Once this shader
		// has been through the full render path, later frames take a short path that clears to
		// opaque black, turns the depth test off, draws the bitmap's indices and presents.
		if (s_lastRenderedShader == __this->m_2DShader)
		{
			D3DClass_BeginScene(__this->m_Direct3D, 0f, 0f, 0f, 1f);
			D3DClass_TurnZBufferOff(__this->m_Direct3D);
			// A null view makes the shader skip SetShaderParameters, so the texture and parameters
			// bound by the earlier full render stay in use.
			TextureShaderClass_Render(__this->m_2DShader, D3DClass_GetDevice(__this->m_Direct3D), BitmapClass_GetIndexCount(__this->m_bitmap), (ID3D10ShaderResourceView*)null);
			D3DClass_TurnZBufferOn(__this->m_Direct3D);
			D3DClass_EndScene(__this->m_Direct3D);
		}
		else
		{
			GraphicsClass_Render(__this, rotation);
			// Recorded after the full render, so the next frame takes the short path.
			s_lastRenderedShader = __this->m_2DShader;
		}
		GraphicsClass_UpdateFrameStatistics(__this);
		result = true;
		return result;
	}

	internal static unsafe void GraphicsClass_CreateTextures(GraphicsClass* __this, int nCount)
	{
		BitmapClass_CreateTextures(__this->m_bitmap, D3DClass_GetDevice(__this->m_Direct3D), nCount);
	}

	internal static unsafe int GraphicsClass_GetTextureCount(GraphicsClass* __this)
	{
		int result = BitmapClass_GetTextureCount(__this->m_bitmap);
		return result;
	}

	internal static unsafe void* GraphicsClass_GetTextureData(GraphicsClass* __this, int nCount)
	{
		void* result = BitmapClass_GetTextureData(__this->m_bitmap, nCount);
		return result;
	}

	internal static unsafe void GraphicsClass_CreateBuffer(GraphicsClass* __this, int imageWidth, int imageHeight, int imageStride)
	{
		BitmapClass_CreateBuffer(__this->m_bitmap, D3DClass_GetDevice(__this->m_Direct3D), imageWidth, imageHeight, imageStride);
	}

	internal static unsafe void* GraphicsClass_GetBuffer(GraphicsClass* __this, int nCount)
	{
		void* result = BitmapClass_GetBuffer(__this->m_bitmap, nCount);
		return result;
	}

	/// <summary>
	/// Statistics start with 100 warm-up frames. The minimum starts at 10000 and the maximum at
	/// -10000, so the first real sample replaces both.
	/// </summary>
	internal static unsafe void GraphicsClass_ResetFrameStatistics(GraphicsClass* __this)
	{
		__this->m_frameCount = 0L;
		__this->m_lastCheckFrameCount = 0L;
		__this->m_averageCheckCount = 100L;
		__this->m_fps = 0.0;
		__this->m_minimumFPS = 10000.0;
		__this->m_maximumFPS = -10000.0;
		__this->m_averageFPS = 0.0;
		__this->m_lastTimeChecked = 0.0;
	}

	/// <summary>
	/// Counts every frame. While the warm-up counter is positive it only counts down. The first
	/// frame after warm-up starts the timer. Later frames compute the average as (checked frames -
	/// 1) / elapsed, and the current rate as 1 / (time since the previous check). Example: at 2.0 s
	/// with 121 checks the average is 120 / 2.0 = 60. If the previous check was at 1.98 s, the
	/// current rate is 1 / 0.02 = 50.
	/// </summary>
	internal static unsafe void GraphicsClass_UpdateFrameStatistics(GraphicsClass* __this)
	{
		__this->m_frameCount = __this->m_frameCount + 1L;
		if (__this->m_averageCheckCount > 0L)
		{
			__this->m_averageCheckCount = __this->m_averageCheckCount - 1L;
		}
		else
		{
			__this->m_lastCheckFrameCount = __this->m_lastCheckFrameCount + 1L;
			if (__this->m_lastCheckFrameCount == 1L)
			{
				Timer_Start(&__this->m_Timer);
				__this->m_lastTimeChecked = Timer_GetElapsedSeconds(&__this->m_Timer);
			}
			else
			{
				double num = Timer_GetElapsedSeconds(&__this->m_Timer);
				__this->m_averageFPS = (__this->m_lastCheckFrameCount - 1L) / num;
				__this->m_fps = 1.0 / (num - __this->m_lastTimeChecked);
				if (__this->m_minimumFPS > __this->m_fps)
				{
					__this->m_minimumFPS = __this->m_fps;
				}
				if (__this->m_maximumFPS < __this->m_fps)
				{
					__this->m_maximumFPS = __this->m_fps;
				}
				__this->m_lastTimeChecked = num;
			}
		}
	}

	/// <summary>
	/// Copies the five statistics to the caller's out pointers. All five must be valid.
	/// </summary>
	internal static unsafe void GraphicsClass_GetFrameStatistics(GraphicsClass* __this, long* aRenderCount, double* aCurrentFPS, double* aMinimumFPS, double* aMaximumFPS, double* aAverageFPS)
	{
		*aRenderCount = __this->m_frameCount;
		*aCurrentFPS = __this->m_fps;
		*aMinimumFPS = __this->m_minimumFPS;
		*aMaximumFPS = __this->m_maximumFPS;
		*aAverageFPS = __this->m_averageFPS;
	}

	internal static unsafe InputClass* InputClass_Construct(InputClass* __this)
	{
		return __this;
	}

	[SpecialName]
	internal static unsafe InputClass* InputClass_Assign(InputClass* __this, InputClass* _Right)
	{
		return __this;
	}

	internal static unsafe void InputClass_Destruct(InputClass* __this)
	{
	}

	/// <summary>
	/// The object starts with a 256-byte table, one byte per key code, and this sets every entry to
	/// "up".
	/// </summary>
	internal static unsafe void InputClass_Initialize(InputClass* __this)
	{
		for (int i = 0; i < 256; i++)
		{
			*((byte*)__this + i) = 0;
		}
	}

	/// <summary>
	/// The key code is used directly as the table index.
	/// </summary>
	internal static unsafe void InputClass_KeyDown(InputClass* __this, uint key)
	{
		*((byte*)__this + (int)key) = 1;
	}

	internal static unsafe void InputClass_KeyUp(InputClass* __this, uint key)
	{
		*((byte*)__this + (int)key) = 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool InputClass_IsKeyDown(InputClass* __this, uint key)
	{
		bool result;
		// Any nonzero byte counts as down.
		if (*((byte*)__this + (int)key) != 0)
		{
			result = true;
		}
		else
		{
			result = false;
		}
		return result;
	}

	internal static unsafe void* SystemClass_DeletingDestruct(SystemClass* __this, uint flags)
	{
		SystemClass_Destruct(__this);
		if ((flags & 1U) != 0U)
		{
			delete(__this);
		}
		void* result = __this;
		return result;
	}

	internal static unsafe int DispatchMessage(tagMSG* lpMsg)
	{
		int result = DispatchMessageW(lpMsg);
		return result;
	}

	/// <summary>
	/// Both pointers start null so SystemClass_Shutdown can tell what was created.
	/// </summary>
	internal static unsafe SystemClass* SystemClass_Construct(SystemClass* __this)
	{
		__this->m_Input = null;
		__this->m_Graphics = null;
		return __this;
	}

	[SpecialName]
	internal static unsafe SystemClass* SystemClass_Assign(SystemClass* __this, SystemClass* _Right)
	{
		return __this;
	}

	internal static unsafe void SystemClass_Destruct(SystemClass* __this)
	{
	}

	/// <summary>
	/// Releases graphics before input, then tears down the window. Each pointer is set to null
	/// after release.
	/// </summary>
	internal static unsafe void SystemClass_Shutdown(SystemClass* __this)
	{
		if (__this->m_Graphics != null)
		{
			GraphicsClass_Shutdown(__this->m_Graphics);
			GraphicsClass* graphics = __this->m_Graphics;
			if (graphics != null)
			{
				GraphicsClass_DeletingDestruct(graphics, 1U);
			}
			__this->m_Graphics = null;
		}
		if (__this->m_Input != null)
		{
			InputClass* input = __this->m_Input;
			if (input != null)
			{
				InputClass_DeletingDestruct(input, 1U);
			}
			__this->m_Input = null;
		}
		SystemClass_ShutdownWindows(__this);
	}

	internal static unsafe void* GraphicsClass_DeletingDestruct(GraphicsClass* __this, uint flags)
	{
		GraphicsClass_Destruct(__this);
		if ((flags & 1U) != 0U)
		{
			delete(__this);
		}
		void* result = __this;
		return result;
	}

	internal static unsafe void* InputClass_DeletingDestruct(InputClass* __this, uint flags)
	{
		InputClass_Destruct(__this);
		if ((flags & 1U) != 0U)
		{
			delete(__this);
		}
		void* result = __this;
		return result;
	}

	/// <summary>
	/// Returns false, which ends the frame loop, when key code 27 is down or when rendering fails.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool SystemClass_Frame(SystemClass* __this)
	{
		bool result;
		if (InputClass_IsKeyDown(__this->m_Input, 27U))
		{
			result = false;
			return result;
		}
		if (!GraphicsClass_Frame(__this->m_Graphics))
		{
			result = false;
			return result;
		}
		result = true;
		return result;
	}

	/// <summary>
	/// Messages 256 and 257 update the key table with the key code from wparam and return 0. Every
	/// other message goes to the default handler.
	/// </summary>
	internal static unsafe int SystemClass_MessageHandler(SystemClass* __this, HWND__* hwnd, uint umessage, uint wparam, int lparam)
	{
		int result;
		switch (umessage)
		{
			case 256U:
				InputClass_KeyDown(__this->m_Input, wparam);
				result = 0;
				break;
			case 257U:
				InputClass_KeyUp(__this->m_Input, wparam);
				result = 0;
				break;
			default:
				result = DefWindowProcW(hwnd, umessage, wparam, lparam);
				break;
		}
		return result;
	}

	/// <summary>
	/// Shows the cursor again, destroys the window and unregisters its class with the stored name
	/// and instance. It then clears the handles, including the static application handle that
	/// WndProc uses.
	/// </summary>
	internal static unsafe void SystemClass_ShutdownWindows(SystemClass* __this)
	{
		ShowCursor(1);
		DestroyWindow(__this->m_hwnd);
		__this->m_hwnd = null;
		UnregisterClassW(__this->m_applicationName, __this->m_hinstance);
		__this->m_hinstance = null;
		s_applicationHandle = null;
	}

	/// <summary>
	/// Static window procedure. Messages 2 and 16 both post a quit message with exit code 0. All
	/// other messages go to the SystemClass instance stored in s_applicationHandle.
	/// </summary>
	internal static unsafe int WndProc(HWND__* hwnd, uint umessage, uint wparam, int lparam)
	{
		int result;
		switch (umessage)
		{
			case 2U:
				PostQuitMessage(0);
				result = 0;
				break;
			case 16U:
				PostQuitMessage(0);
				result = 0;
				break;
			default:
				result = SystemClass_MessageHandler(s_applicationHandle, hwnd, umessage, wparam, lparam);
				break;
		}
		return result;
	}

	/// <summary>
	/// Clears the 128 bytes at offset 12, the pointer table that TextureClass_GetTextureData reads.
	/// With 4-byte slots this is 32 entries.
	/// </summary>
	internal static unsafe TextureClass* TextureClass_Construct(TextureClass* __this)
	{
		__this->m_texture = null;
		*(int*)((byte*)__this + 4) = 0;
		__this->m_bitmapData = null;
		__this->m_pixelConstantBuffer = null;
		__this->m_bitmapWidth = 0;
		memset((byte*)__this + 12, 0, 128U);
		return __this;
	}

	[SpecialName]
	internal static unsafe TextureClass* TextureClass_Assign(TextureClass* __this, TextureClass* _Right)
	{
		return __this;
	}

	internal static unsafe void TextureClass_Destruct(TextureClass* __this)
	{
	}

	/// <summary>
	/// Always returns the same data buffer, whatever the index.
	/// </summary>
	internal static unsafe void* TextureClass_GetBuffer(TextureClass* __this, int nCount)
	{
		void* result = __this->m_bitmapData;
		return result;
	}

	internal static unsafe ID3D10ShaderResourceView* TextureClass_GetTexture(TextureClass* __this)
	{
		ID3D10ShaderResourceView* result = __this->m_texture;
		return result;
	}

	internal static unsafe ID3D10Buffer* TextureClass_GetConstantBuffer(TextureClass* __this)
	{
		ID3D10Buffer* result = __this->m_pixelConstantBuffer;
		return result;
	}

	internal static unsafe int TextureClass_GetTextureCount(TextureClass* __this)
	{
		int result = __this->m_bitmapWidth;
		return result;
	}

	/// <summary>
	/// Reads slot nCount from the table at offset 12. Slots 0 to 31 lie inside the area cleared by
	/// the constructor.
	/// </summary>
	internal static unsafe void* TextureClass_GetTextureData(TextureClass* __this, int nCount)
	{
		void* result = ((void**)((byte*)__this + 12))[nCount];
		return result;
	}

	internal static unsafe void BoolStruct_Destruct(_Bool_struct* __this)
	{
	}

	/// <summary>
	/// Placement form: no memory is allocated, and _Where is returned unchanged.
	/// </summary>
	internal static unsafe void* @new(uint operand_1, void* _Where)
	{
		void* result = _Where;
		return result;
	}

	/// <summary>
	/// Placement delete has nothing to release.
	/// </summary>
	internal static unsafe void delete(void* operand_1, void* _Where)
	{
	}

	internal static unsafe sbyte* CharTraitsChar_Copy(sbyte* _First1, sbyte* _First2, uint _Count)
	{
		sbyte* result = (sbyte*)memcpy(_First1, _First2, _Count);
		return result;
	}

	internal static unsafe sbyte* CharTraitsChar_Move(sbyte* _First1, sbyte* _First2, uint _Count)
	{
		sbyte* result = (sbyte*)memmove(_First1, _First2, _Count);
		return result;
	}

	/// <summary>
	/// Fills _Count bytes with _Ch.
	/// </summary>
	internal static unsafe sbyte* CharTraitsChar_Assign(sbyte* _First, uint _Count, sbyte _Ch)
	{
		sbyte* result = (sbyte*)memset(_First, _Ch, _Count);
		return result;
	}

	internal static unsafe void CharTraitsChar_Assign(sbyte* _Left, sbyte* _Right)
	{
		*_Left = *_Right;
	}

	/// <summary>
	/// Narrows the int to a char, keeping the low 8 bits.
	/// </summary>
	internal static unsafe sbyte CharTraitsChar_ToChar(int* _Meta)
	{
		sbyte result = (sbyte)(*_Meta);
		return result;
	}

	/// <summary>
	/// Goes through byte so a char such as 0xFF becomes 255, not -1, and can never be mistaken for
	/// end-of-file.
	/// </summary>
	internal static unsafe int CharTraitsChar_ToIntType(sbyte* _Ch)
	{
		int result = (byte)(*_Ch);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool CharTraitsChar_EqIntType(int* _Left, int* _Right)
	{
		bool result;
		if (*_Left != *_Right)
		{
			result = false;
		}
		else
		{
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Returns _Meta unchanged unless it equals end-of-file. Since Eof is -1, that case returns 0,
	/// which is not end-of-file.
	/// </summary>
	internal static unsafe int CharTraitsChar_NotEof(int* _Meta)
	{
		int result = (*_Meta != CharTraitsChar_Eof()) ? *_Meta : ((CharTraitsChar_Eof() == 0) ? 1 : 0);
		return result;
	}

	internal static int CharTraitsChar_Eof()
	{
		int result = -1;
		return result;
	}

	/// <summary>
	/// Zeroes the two link fields so the new proxy owns no container and lists no iterators.
	/// </summary>
	internal static unsafe _Container_proxy* ContainerProxy_Construct(_Container_proxy* __this)
	{
		*(int*)__this = 0;
		*(int*)((byte*)__this + 4) = 0;
		return __this;
	}

	internal static unsafe _Iterator_base12* IteratorBase12_Construct(_Iterator_base12* __this)
	{
		*(int*)__this = 0;
		*(int*)((byte*)__this + 4) = 0;
		return __this;
	}

	internal static unsafe void Facet_Register(std.locale.facet* __this)
	{
		Facet_RegisterNode(__this);
	}

	/// <summary>
	/// A locale holding a facet drops its reference and passes the result of Facet_Decref to
	/// Facet_Delete. An empty locale does nothing.
	/// </summary>
	internal static unsafe void Locale_Destruct(std.locale* __this)
	{
		if (*(std.locale.facet**)__this != null)
		{
			Facet_Delete(Facet_Decref(*(std.locale.facet**)__this));
		}
	}

	/// <summary>
	/// fgetc returns -1 at end of file or on error. The result is then false and *_Byte is not
	/// written.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool FileGetChar(sbyte* _Byte, _iobuf* _File)
	{
		int num = fgetc(_File);
		bool result;
		if (num == -1)
		{
			result = false;
			return result;
		}
		*_Byte = (sbyte)num;
		result = true;
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool FilePutChar(sbyte _Byte, _iobuf* _File)
	{
		// fputc echoes the byte it wrote, or returns -1 on failure.
		bool result = fputc(_Byte, _File) != -1;
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool FileUngetChar(sbyte* _Byte, _iobuf* _File)
	{
		// Widens through byte so a char of 0xFF is pushed back as 255 and not confused with the -1
		// failure value.
		bool result = ungetc((byte)(*_Byte), _File) != -1;
		return result;
	}

	/// <summary>
	/// Every shader interface pointer starts null so TextureShaderClass_ShutdownShader can tell
	/// which ones exist.
	/// </summary>
	internal static unsafe TextureShaderClass* TextureShaderClass_Construct(TextureShaderClass* __this)
	{
		__this->m_vertexShader = null;
		__this->m_pixelShader = null;
		__this->m_layout = null;
		__this->m_matrixBuffer = null;
		__this->m_sampleState = null;
		__this->m_alphaBlendingState = null;
		__this->m_disableDepthTestingState = null;
		__this->m_constBuffer = null;
		return __this;
	}

	[SpecialName]
	internal static unsafe TextureShaderClass* TextureShaderClass_Assign(TextureShaderClass* __this, TextureShaderClass* _Right)
	{
		return __this;
	}

	internal static unsafe void TextureShaderClass_Destruct(TextureShaderClass* __this)
	{
	}

	internal static unsafe void TextureShaderClass_Shutdown(TextureShaderClass* __this)
	{
		TextureShaderClass_ShutdownShader(__this);
	}

	/// <summary>
	/// The full overloads set the world, view and projection matrices together with the texture or
	/// constant buffer, then draw.
	/// </summary>
	internal static unsafe void TextureShaderClass_Render(TextureShaderClass* __this, ID3D10Device* device, int indexCount, D3DXMATRIX worldMatrix, D3DXMATRIX viewMatrix, D3DXMATRIX projectionMatrix, ID3D10ShaderResourceView* shaderResourceView)
	{
		TextureShaderClass_SetShaderParameters(__this, worldMatrix, viewMatrix, projectionMatrix, shaderResourceView);
		TextureShaderClass_RenderShader(__this, device, indexCount);
	}

	internal static unsafe void TextureShaderClass_Render(TextureShaderClass* __this, ID3D10Device* device, int indexCount, D3DXMATRIX worldMatrix, D3DXMATRIX viewMatrix, D3DXMATRIX projectionMatrix, ID3D10Buffer* shaderConstantBuffer)
	{
		TextureShaderClass_SetShaderParameters(__this, worldMatrix, viewMatrix, projectionMatrix, shaderConstantBuffer);
		TextureShaderClass_RenderShader(__this, device, indexCount);
	}

	/// <summary>
	/// Short overloads update parameters only when a non-null view or buffer is given. Otherwise
	/// they draw with whatever is already bound.
	/// </summary>
	internal static unsafe void TextureShaderClass_Render(TextureShaderClass* __this, ID3D10Device* device, int indexCount, ID3D10ShaderResourceView* shaderResourceView)
	{
		if (shaderResourceView != null)
		{
			TextureShaderClass_SetShaderParameters(__this, shaderResourceView);
		}
		TextureShaderClass_RenderShader(__this, device, indexCount);
	}

	internal static unsafe void TextureShaderClass_Render(TextureShaderClass* __this, ID3D10Device* device, int indexCount, ID3D10Buffer* shaderConstantBuffer)
	{
		if (shaderConstantBuffer != null)
		{
			TextureShaderClass_SetShaderParameters(__this, shaderConstantBuffer);
		}
		TextureShaderClass_RenderShader(__this, device, indexCount);
	}

	/// <summary>
	/// The ios subobject sits at offset 96 of the file stream, and both its destructors run on that
	/// address.
	/// </summary>
	internal static unsafe void Ifstream_DestructVirtualBase(std.basic_ifstream_char* __this)
	{
		Ifstream_DestructIos((std.basic_ifstream_char*)((byte*)__this + 96));
		BasicIos_Destruct((std.basic_ios_char*)((byte*)__this + 96));
	}

	/// <summary>
	/// The FILE pointer is kept at offset 84. A closed buffer holds null there, and locking is then
	/// skipped.
	/// </summary>
	internal static unsafe void Filebuf_Lock(std.basic_filebuf_char* __this)
	{
		if (*(_iobuf**)((byte*)__this + 84) != null)
		{
			_lock_file(*(_iobuf**)((byte*)__this + 84));
		}
	}

	internal static unsafe void Filebuf_Unlock(std.basic_filebuf_char* __this)
	{
		if (*(_iobuf**)((byte*)__this + 84) != null)
		{
			_unlock_file(*(_iobuf**)((byte*)__this + 84));
		}
	}

	/// <summary>
	/// Returns null when no file is open or setvbuf rejects the buffer. On success it runs
	/// Filebuf_Init again in the opened state, so the stream pointers point at the file's new
	/// buffer.
	/// </summary>
	internal static unsafe std.basic_streambuf_char* Filebuf_SetBuffer(std.basic_filebuf_char* __this, sbyte* _Buffer, long _Count)
	{
		std.basic_streambuf_char* result;
		if (*(_iobuf**)((byte*)__this + 84) == null || setvbuf(*(_iobuf**)((byte*)__this + 84), _Buffer, (_Buffer == null && _Count == 0L) ? 4 : 0, (uint)_Count) != 0)
		{
			result = null;
			return result;
		}
		Filebuf_Init(__this, *(_iobuf**)((byte*)__this + 84), std.basic_filebuf_char._Initfl._Openfl);
		result = (std.basic_streambuf_char*)__this;
		return result;
	}

	/// <summary>
	/// Installs the new locale's converter through Filebuf_InitCvt.
	/// </summary>
	internal static unsafe void Filebuf_Imbue(std.basic_filebuf_char* __this, std.locale* _Loc)
	{
		Filebuf_InitCvt(__this, Locale_UseCodecvt(_Loc));
	}

	internal static unsafe void StringIterator_Destruct(std.string_iterator_char* __this)
	{
		StringConstIterator_Destruct((std.string_const_iterator_char*)__this);
	}

	internal static unsafe void StringConstIterator_Destruct(std.string_const_iterator_char* __this)
	{
		IteratorChar_Destruct((std.iterator_char*)__this);
	}

	internal static unsafe void IteratorChar_Destruct(std.iterator_char* __this)
	{
		IteratorBase12_Destruct((_Iterator_base12*)__this);
	}

	/// <summary>
	/// Appends _Count copies of _Ch. It raises the length error if size + _Count would reach npos.
	/// Example: size 3 with _Count 2 grows to 5 and fills indexes 3 and 4.
	/// </summary>
	internal static unsafe std.basic_string_char* StringChar_Append(std.basic_string_char* __this, uint _Count, sbyte _Ch)
	{
		if (s_stringCharNpos - *(uint*)((byte*)__this + 20) <= _Count)
		{
			StringChar_Xlen(__this);
		}
		if (0U < _Count)
		{
			uint num = *(uint*)((byte*)__this + 20) + _Count;
			if (StringChar_Grow(__this, num, false))
			{
				StringChar_Chassign(__this, *(uint*)((byte*)__this + 20), _Count, _Ch);
				StringChar_Eos(__this, num);
			}
		}
		std.basic_string_char* result = __this;
		return result;
	}

	/// <summary>
	/// Narrow-character form of StringWchar_Erase with the same clamping. Example: size 10, _Off 3,
	/// _Count 4 leaves size 6.
	/// </summary>
	internal static unsafe std.basic_string_char* StringChar_Erase(std.basic_string_char* __this, uint _Off, uint _Count)
	{
		if (*(uint*)((byte*)__this + 20) < _Off)
		{
			StringChar_Xran(__this);
		}
		if (*(uint*)((byte*)__this + 20) - _Off < _Count)
		{
			_Count = *(uint*)((byte*)__this + 20) - _Off;
		}
		if (0U < _Count)
		{
			CharTraitsChar_Move(StringChar_Myptr(__this) + _Off, StringChar_Myptr(__this) + _Off + _Count, *(uint*)((byte*)__this + 20) - _Off - _Count);
			StringChar_Eos(__this, *(uint*)((byte*)__this + 20) - _Count);
		}
		std.basic_string_char* result = __this;
		return result;
	}

	internal static unsafe uint StringChar_Size(std.basic_string_char* __this)
	{
		uint result = *(uint*)((byte*)__this + 20);
		return result;
	}

	/// <summary>
	/// Narrow strings keep 15 characters plus a terminator inline. A capacity of 16 or more means a
	/// heap block, which is copied back inline and freed before the capacity is set back to 15.
	/// </summary>
	internal static unsafe void StringChar_Tidy(std.basic_string_char* __this, [MarshalAs(UnmanagedType.U1)] bool _Built, uint _Newsize)
	{
		if (_Built && 16U <= *(uint*)((byte*)__this + 24))
		{
			sbyte* ptr = *(sbyte**)((byte*)__this + 4);
			if (0U < _Newsize)
			{
				CharTraitsChar_Copy((sbyte*)((byte*)__this + 4), ptr, _Newsize);
			}
			AllocatorChar_Deallocate((std.allocator_char*)((byte*)__this + 28), ptr, *(uint*)((byte*)__this + 24) + 1);
		}
		*(int*)((byte*)__this + 24) = 15;
		StringChar_Eos(__this, _Newsize);
	}

	internal static unsafe std.allocator_char* AllocatorChar_Construct(std.allocator_char* __this)
	{
		return __this;
	}

	/// <summary>
	/// Returns null when no file is open, when flushing pending output fails or when fclose fails.
	/// In every case the buffer ends in the closed state through Filebuf_Init.
	/// </summary>
	internal static unsafe std.basic_filebuf_char* Filebuf_Close(std.basic_filebuf_char* __this)
	{
		std.basic_filebuf_char* result = __this;
		if (*(_iobuf**)((byte*)__this + 84) == null)
		{
			result = null;
		}
		else
		{
			if (!Filebuf_EndWrite(__this))
			{
				result = null;
			}
			if (fclose(*(_iobuf**)((byte*)__this + 84)) != 0)
			{
				result = null;
			}
		}
		Filebuf_Init(__this, null, std.basic_filebuf_char._Initfl._Closefl);
		return result;
	}

	/// <summary>
	/// Offset 80 records whether the buffer is open, and offset 73 is cleared. With a FILE, the
	/// stream's get and put areas are bound to the FILE's fields at offsets 8, 0 and 4. The FILE
	/// pointer goes to 84, the conversion state to 76, and the converter slot at 68 is cleared.
	/// </summary>
	internal static unsafe void Filebuf_Init(std.basic_filebuf_char* __this, _iobuf* _File, std.basic_filebuf_char._Initfl _Which)
	{
		*(sbyte*)((byte*)__this + 80) = (sbyte)((_Which == std.basic_filebuf_char._Initfl._Openfl) ? 1 : 0);
		*(sbyte*)((byte*)__this + 73) = 0;
		Streambuf_Init((std.basic_streambuf_char*)__this);
		if (_File != null)
		{
			sbyte** ptr = (sbyte**)((byte*)_File + 8);
			sbyte** ptr2 = (sbyte**)_File;
			int* ptr3 = (int*)((byte*)_File + 4);
			Streambuf_Init((std.basic_streambuf_char*)__this, ptr, ptr2, ptr3, ptr, ptr2, ptr3);
		}
		*(_iobuf**)((byte*)__this + 84) = _File;
		*(int*)((byte*)__this + 76) = s_filebufStateInit;
		*(int*)((byte*)__this + 68) = 0;
	}

	/// <summary>
	/// A converter that never changes bytes is not stored, leaving 0 at offset 68. Otherwise it is
	/// stored and the stream pointers are reset.
	/// </summary>
	internal static unsafe void Filebuf_InitCvt(std.basic_filebuf_char* __this, std.codecvt_char* _Newpcvt)
	{
		if (Codecvt_AlwaysNoconv((std.codecvt_base*)_Newpcvt))
		{
			*(int*)((byte*)__this + 68) = 0;
		}
		else
		{
			*(std.codecvt_char**)((byte*)__this + 68) = _Newpcvt;
			Streambuf_Init((std.basic_streambuf_char*)__this);
		}
	}

	/// <summary>
	/// If the get area is the one-byte putback cell at offset 72, the get range saved at offsets 60
	/// and 64 is restored.
	/// </summary>
	internal static unsafe void Filebuf_ResetBack(std.basic_filebuf_char* __this)
	{
		if (Streambuf_Eback((std.basic_streambuf_char*)__this) == (sbyte*)((byte*)__this + 72))
		{
			Streambuf_Setg((std.basic_streambuf_char*)__this, *(sbyte**)((byte*)__this + 60), *(sbyte**)((byte*)__this + 64), *(sbyte**)((byte*)__this + 64));
		}
	}

	/// <summary>
	/// Saves the current get range, unless the putback cell is already in use, then points the get
	/// area at the single byte from offset 72 to 73.
	/// </summary>
	internal static unsafe void Filebuf_SetBack(std.basic_filebuf_char* __this)
	{
		if (Streambuf_Eback((std.basic_streambuf_char*)__this) != (sbyte*)((byte*)__this + 72))
		{
			*(sbyte**)((byte*)__this + 60) = Streambuf_Eback((std.basic_streambuf_char*)__this);
			*(sbyte**)((byte*)__this + 64) = Streambuf_Egptr((std.basic_streambuf_char*)__this);
		}
		Streambuf_Setg((std.basic_streambuf_char*)__this, (sbyte*)((byte*)__this + 72), (sbyte*)((byte*)__this + 72), (sbyte*)((byte*)__this + 73));
	}

	/// <summary>
	/// Position layout: stream offset at 0, file position at 8, conversion state at 16.
	/// </summary>
	internal static unsafe std.fpos_mbstate* Fpos_Construct(std.fpos_mbstate* __this, long _Off)
	{
		*(long*)__this = _Off;
		*(long*)((byte*)__this + 8) = 0L;
		*(int*)((byte*)__this + 16) = s_fposStateInit;
		return __this;
	}

	internal static unsafe std.fpos_mbstate* Fpos_Construct(std.fpos_mbstate* __this, int _State, long _Fileposition)
	{
		*(long*)__this = 0L;
		*(long*)((byte*)__this + 8) = _Fileposition;
		*(int*)((byte*)__this + 16) = _State;
		return __this;
	}

	internal static unsafe int Fpos_State(std.fpos_mbstate* __this)
	{
		int result = *(int*)((byte*)__this + 16);
		return result;
	}

	internal static unsafe long Fpos_SeekPos(std.fpos_mbstate* __this)
	{
		long result = *(long*)((byte*)__this + 8);
		return result;
	}

	/// <summary>
	/// The stream offset is the stored offset plus the file position.
	/// </summary>
	internal static unsafe long Fpos_ToStreamoff(std.fpos_mbstate* __this)
	{
		long result = *(long*)__this + (int)(*(long*)((byte*)__this + 8));
		return result;
	}

	internal static unsafe sbyte* StringIterator_Dereference(std.string_iterator_char* __this)
	{
		sbyte* result = StringConstIterator_Dereference((std.string_const_iterator_char*)__this);
		return result;
	}

	/// <summary>
	/// Fills the whole string with _Count copies of _Ch. A count equal to npos raises the length
	/// error first.
	/// </summary>
	internal static unsafe std.basic_string_char* StringChar_Assign(std.basic_string_char* __this, uint _Count, sbyte _Ch)
	{
		if (_Count == s_stringCharNpos)
		{
			StringChar_Xlen(__this);
		}
		if (StringChar_Grow(__this, _Count, false))
		{
			StringChar_Chassign(__this, 0U, _Count, _Ch);
			StringChar_Eos(__this, _Count);
		}
		std.basic_string_char* result = __this;
		return result;
	}

	/// <summary>
	/// Narrow-string form of StringWchar_Grow, with an inline limit of 16 instead of 8.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringChar_Grow(std.basic_string_char* __this, uint _Newsize, [MarshalAs(UnmanagedType.U1)] bool _Trim)
	{
		if (StringChar_MaxSize(__this) < _Newsize)
		{
			StringChar_Xlen(__this);
		}
		if (*(uint*)((byte*)__this + 24) < _Newsize)
		{
			StringChar_Copy(__this, _Newsize, *(uint*)((byte*)__this + 20));
		}
		else if (_Trim && _Newsize < 16U)
		{
			uint num;
			if (_Newsize < *(uint*)((byte*)__this + 20))
			{
				num = _Newsize;
			}
			else
			{
				num = *(uint*)((byte*)__this + 20);
			}
			StringChar_Tidy(__this, true, num);
		}
		else if (_Newsize == 0U)
		{
			StringChar_Eos(__this, 0U);
		}
		bool result = 0U < _Newsize;
		return result;
	}

	/// <summary>
	/// A capacity of 16 or more returns the heap pointer at offset 4. Otherwise it returns the
	/// address of the inline buffer there.
	/// </summary>
	internal static unsafe sbyte* StringChar_Myptr(std.basic_string_char* __this)
	{
		sbyte* result = (16U <= *(uint*)((byte*)__this + 24)) ? *(sbyte**)((byte*)__this + 4) : (sbyte*)((byte*)__this + 4);
		return result;
	}

	internal static unsafe void AllocatorChar_Deallocate(std.allocator_char* __this, sbyte* _Ptr, uint operand_2)
	{
		delete(_Ptr);
	}

	internal static unsafe std.string_iterator_char* StringIterator_Construct(std.string_iterator_char* __this, sbyte* _Parg, std._Container_base12* _Pstring)
	{
		StringConstIterator_Construct((std.string_const_iterator_char*)__this, _Parg, _Pstring);
		return __this;
	}

	internal static unsafe void AllocatorProxy_Deallocate(std.allocator_container_proxy* __this, _Container_proxy* _Ptr, uint operand_2)
	{
		delete(_Ptr);
	}

	internal static unsafe _Container_proxy* AllocatorProxy_Allocate(std.allocator_container_proxy* __this, uint _Count)
	{
		_Container_proxy* result = AllocateContainerProxy(_Count, null);
		return result;
	}

	/// <summary>
	/// The allocator's limit of uint.MaxValue minus one for the terminator, so 4294967294.
	/// </summary>
	internal static unsafe uint StringChar_MaxSize(std.basic_string_char* __this)
	{
		uint num = AllocatorChar_MaxSize((std.allocator_char*)((byte*)__this + 28));
		uint num2 = (num <= 1U) ? 1U : (num - 1U);
		uint result = num2;
		return result;
	}

	internal static unsafe std.iterator_char* IteratorChar_Construct(std.iterator_char* __this)
	{
		IteratorBase12_Construct((_Iterator_base12*)__this);
		return __this;
	}

	internal static unsafe sbyte* AllocatorChar_Allocate(std.allocator_char* __this, uint _Count)
	{
		sbyte* result = AllocateChars(_Count, null);
		return result;
	}

	internal static unsafe uint AllocatorChar_MaxSize(std.allocator_char* __this)
	{
		uint num = uint.MaxValue;
		uint num2 = (0U < num) ? num : 1U;
		uint result = num2;
		return result;
	}

	internal static unsafe std.allocator_container_proxy* AllocatorProxy_ConstructFromChar(std.allocator_container_proxy* __this, std.allocator_char* _Al)
	{
		return __this;
	}

	/// <summary>
	/// Builds a proxy at _Pdest from _Src through the allocator. ForwardContainerProxy passes the
	/// pointer through unchanged.
	/// </summary>
	internal static unsafe void ConstructContainerProxy(std.allocator_container_proxy* _Alval, _Container_proxy* _Pdest, _Container_proxy* _Src)
	{
		AllocatorProxy_ConstructAt(_Alval, _Pdest, ForwardContainerProxy(_Src));
	}

	internal static unsafe void DestroyContainerProxy(std.allocator_container_proxy* _Alval, _Container_proxy* _Ptr)
	{
		AllocatorProxy_Destroy(_Alval, _Ptr);
	}

	internal static unsafe void AllocatorProxy_Destroy(std.allocator_container_proxy* __this, _Container_proxy* _Ptr)
	{
		DestroyContainerProxyAt(_Ptr);
	}

	internal static unsafe _Container_proxy* ForwardContainerProxy(_Container_proxy* _Arg)
	{
		_Container_proxy* result = _Arg;
		return result;
	}

	internal static unsafe void DestroyContainerProxyAt(_Container_proxy* _Ptr)
	{
	}

	/// <summary>
	/// Timer layout: start and stop in microseconds at 0 and 8, a stopped flag at 16, the counter
	/// frequency at 24, and the start and stop counter samples at 32 and 40.
	/// </summary>
	internal static unsafe Timer* Timer_Construct(Timer* __this)
	{
		QueryPerformanceFrequency((_LARGE_INTEGER*)((byte*)__this + 24));
		*(long*)((byte*)__this + 32) = 0L;
		*(long*)((byte*)__this + 40) = 0L;
		*(int*)((byte*)__this + 16) = 0;
		*(double*)__this = 0.0;
		*(double*)((byte*)__this + 8) = 0.0;
		return __this;
	}

	internal static unsafe void Timer_Destruct(Timer* __this)
	{
	}

	/// <summary>
	/// Clears the stopped flag so later elapsed-time reads sample the counter live.
	/// </summary>
	internal static unsafe void Timer_Start(Timer* __this)
	{
		*(int*)((byte*)__this + 16) = 0;
		QueryPerformanceCounter((_LARGE_INTEGER*)((byte*)__this + 32));
	}

	/// <summary>
	/// Freezes the end sample, so elapsed-time reads keep returning the same value.
	/// </summary>
	internal static unsafe void Timer_Stop(Timer* __this)
	{
		*(int*)((byte*)__this + 16) = 1;
		QueryPerformanceCounter((_LARGE_INTEGER*)((byte*)__this + 40));
	}

	/// <summary>
	/// While running, the current counter is sampled into the stop slot first. Each sample is
	/// converted to microseconds as count * 1e6 / frequency, and the difference is returned.
	/// Example: frequency 10,000,000, start 20,000,000 and now 20,500,000 give 2,000,000 and
	/// 2,050,000, so 50,000 microseconds.
	/// </summary>
	internal static unsafe double Timer_GetElapsedMicroseconds(Timer* __this)
	{
		if (*(int*)((byte*)__this + 16) == 0)
		{
			QueryPerformanceCounter((_LARGE_INTEGER*)((byte*)__this + 40));
		}
		*(double*)__this = *(long*)((byte*)__this + 32) * (1000000.0 / *(long*)((byte*)__this + 24));
		*(double*)((byte*)__this + 8) = *(long*)((byte*)__this + 40) * (1000000.0 / *(long*)((byte*)__this + 24));
		double result = *(double*)((byte*)__this + 8) - *(double*)__this;
		return result;
	}

	/// <summary>
	/// Microseconds scaled by 0.001. Example: 50,000 becomes 50 ms.
	/// </summary>
	internal static unsafe double Timer_GetElapsedMilliseconds(Timer* __this)
	{
		double result = Timer_GetElapsedMicroseconds(__this) * 0.001;
		return result;
	}

	/// <summary>
	/// Microseconds scaled by 1e-6. GraphicsClass_UpdateFrameStatistics uses this value.
	/// </summary>
	internal static unsafe double Timer_GetElapsedSeconds(Timer* __this)
	{
		double result = Timer_GetElapsedMicroseconds(__this) * 1E-06;
		return result;
	}

	internal static unsafe double Timer_GetElapsedTime(Timer* __this)
	{
		double result = Timer_GetElapsedSeconds(__this);
		return result;
	}

	/// <summary>
	/// uint.MaxValue means no DllMain call is in progress.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInDllMain()
	{
		return __native_dllmain_reason != uint.MaxValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInProcessAttach()
	{
		return __native_dllmain_reason == 1U;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInProcessDetach()
	{
		return __native_dllmain_reason == 0U;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInVcclrit()
	{
		return __native_vcclrit_reason != uint.MaxValue;
	}

	/// <summary>
	/// True outside DllMain and during the vcclrit path. Inside DllMain, it is true only when the
	/// reason is neither 1 nor 0.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsSafeForManagedCode()
	{
		bool result;
		if (IsInDllMain() == false)
		{
			result = true;
			return result;
		}
		if (IsInVcclrit())
		{
			result = true;
			return result;
		}
		bool result2;
		if (IsInProcessAttach() == false && IsInProcessDetach() == false)
		{
			result2 = true;
		}
		else
		{
			result2 = false;
		}
		result = result2;
		return result;
	}

	[DebuggerStepThrough]
	internal static System.ModuleHandle ThisModule_Handle()
	{
		System.ModuleHandle result = typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
		return result;
	}

	/// <summary>
	/// The token arrives as a function-pointer value, is cast to an int metadata token and is
	/// resolved against this module. The method's native entry point is returned.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe delegate*<void*> ThisModule_ResolveMethod(delegate*<void*> methodToken)
	{
		System.ModuleHandle moduleHandle = ThisModule_Handle();
		System.RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
		System.IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		delegate*<void*> result = (delegate*<void*>)functionPointer.ToPointer();
		return result;
	}
}
