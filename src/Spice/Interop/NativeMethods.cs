/*
 * Declares the native record layouts and the C entry points of the SPICE USB redirection library
 * and GLib. The structs use sequential layout so that Marshal.PtrToStructure can map fields onto
 * native memory by position. String arguments are IntPtr buffers of UTF-8 made by MarshalHelper,
 * and the calls that can fail return a GError pointer through an out parameter. Both libraries are
 * named by file name alone, so they resolve through the directory NativeLoader sets.
 */
using System;
using System.Runtime.InteropServices;
using Garrovio.Spice.Models;

namespace Garrovio.Spice.Interop;

/// <summary>
/// One device record, read from a GList node's data pointer by ParseDeviceList; Id and Description
/// point to UTF-8 strings, and a nonzero IsConnected becomes true.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct SpiceUsbredirDeviceInfoNative
{
	public IntPtr Id;
	public ushort VendorId;
	public ushort ProductId;
	public IntPtr Description;
	public int IsConnected;
}

/// <summary>
/// Field order and widths must match the native status record exactly, since sequential layout
/// places each field by position: the counts are 32-bit ints and the pointers are 64-bit in the
/// required x64 process.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SpiceUsbredirStatusNative
{
	public int SpiceConnected;
	public IntPtr SpiceUrl;
	public int UsbTotalDevices;
	public int UsbConnectedDevices;
	public int UsbMaxChannels;
	public int UsbAvailableChannels;
	public IntPtr Devices;
}

/// <summary>
/// Mirrors GLib's GError, a 32-bit domain quark, an int code and a message pointer; only Message is
/// read, in ConsumeErrorMessage.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct GErrorNative
{
	public uint Domain;
	public int Code;
	public IntPtr Message;
}

/// <summary>
/// Mirrors GLib's doubly linked GList node; ParseDeviceList follows only Next and reads Data.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct GListNative
{
	public IntPtr Data;
	public IntPtr Next;
	public IntPtr Prev;
}

internal static class NativeMethods
{
	private const string SpiceUsbredirLibrary = "libspice-usbredir.dll";
	private const string GlibLibrary = "libglib-2.0-0.dll";

	/// <summary>
	/// Each import states Cdecl to match the C exports; the pointer these constructors return is
	/// what the other calls take as their usbredir argument.
	/// </summary>
	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern IntPtr spice_usbredir_new();

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern IntPtr spice_usbredir_new_isolated();

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_free(IntPtr usbredir);

	/// <summary>
	/// The out error pointer is meant for MarshalHelper.ConsumeErrorMessage, which reads its
	/// message and releases it with g_error_free.
	/// </summary>
	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int spice_usbredir_connect_uri(IntPtr usbredir, IntPtr uri, out IntPtr error);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int spice_usbredir_connect_file(IntPtr usbredir, IntPtr vvFilePath, out IntPtr error);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int spice_usbredir_connect_vv_content(IntPtr usbredir, IntPtr vvContent, out IntPtr error);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_disconnect(IntPtr usbredir);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int spice_usbredir_is_connected(IntPtr usbredir);

	/// <summary>
	/// The returned pointer refers to native memory laid out as SpiceUsbredirStatusNative, and
	/// spice_usbredir_status_free takes a pointer of the same kind.
	/// </summary>
	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern IntPtr spice_usbredir_get_status(IntPtr usbredir);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_status_free(IntPtr status);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int spice_usbredir_connect_device(IntPtr usbredir, IntPtr deviceId, out IntPtr error);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int spice_usbredir_disconnect_device(IntPtr usbredir, IntPtr deviceId, out IntPtr error);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_run(IntPtr usbredir);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_quit(IntPtr usbredir);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int spice_usbredir_iterate(IntPtr usbredir, int mayBlock);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_acquire_context(IntPtr usbredir);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_release_context(IntPtr usbredir);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_process_system_events(IntPtr usbredir);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int spice_usbredir_inputs_available(IntPtr usbredir);

	/// <summary>
	/// Scancodes travel as unsigned 32-bit values, and button arguments as plain ints.
	/// </summary>
	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_key_press(IntPtr usbredir, uint scancode);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_key_release(IntPtr usbredir, uint scancode);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_key_click(IntPtr usbredir, uint scancode);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_mouse_motion(IntPtr usbredir, int deltaX, int deltaY, int buttonState);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_mouse_position(IntPtr usbredir, int x, int y, int display, int buttonState);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_button_press(IntPtr usbredir, int button, int buttonState);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_button_release(IntPtr usbredir, int button, int buttonState);

	[DllImport(SpiceUsbredirLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void spice_usbredir_set_key_locks(IntPtr usbredir, uint locks);

	/// <summary>
	/// These come from GLib instead of the redirection library; g_error_free is the release step
	/// ConsumeErrorMessage relies on.
	/// </summary>
	[DllImport(GlibLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void g_error_free(IntPtr error);

	[DllImport(GlibLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern uint g_list_length(IntPtr list);

	[DllImport(GlibLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern IntPtr g_list_nth_data(IntPtr list, uint n);

	[DllImport(GlibLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void g_free(IntPtr pointer);
}
