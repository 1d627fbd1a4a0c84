using System;
using System.IO;
using System.Runtime.InteropServices;
using Garrovio.Spice.Interop;
using Garrovio.Spice.Models;

namespace Garrovio.Spice;

/// <summary>
/// Owns one native usbredir handle. Not thread-safe: SpiceUsbService calls it from its worker
/// thread only.
/// </summary>
internal sealed class SpiceUsbredirClient : IDisposable
{
	private delegate int NativeStringCall(IntPtr usbredir, IntPtr argument, out IntPtr error);

	private IntPtr _handle;

	/// <summary>
	/// Raised from PollOnce, on the calling thread, whenever the event loop dispatched something.
	/// </summary>
	public event Action<SpiceUsbredirStatus>? StatusUpdated;

	/// <summary>
	/// The GError text of the last connect or device call, or null when it reported none.
	/// </summary>
	public string? LastErrorMessage { get; private set; }

	public bool IsConnected => NativeMethods.spice_usbredir_is_connected(_handle) != 0;

	public SpiceUsbredirClient(bool isolated)
	{
		_handle = isolated ? NativeMethods.spice_usbredir_new_isolated() : NativeMethods.spice_usbredir_new();
	}

	/// <summary>
	/// Takes either the path of a virt-viewer file or the file's content.
	/// </summary>
	public bool Init(string vv)
	{
		return File.Exists(vv)
			? CallWithString(NativeMethods.spice_usbredir_connect_file, vv)
			: CallWithString(NativeMethods.spice_usbredir_connect_vv_content, vv);
	}

	public bool ConnectUri(string uri) => CallWithString(NativeMethods.spice_usbredir_connect_uri, uri);

	public bool ConnectDevice(string deviceId) => CallWithString(NativeMethods.spice_usbredir_connect_device, deviceId);

	public bool DisconnectDevice(string deviceId) => CallWithString(NativeMethods.spice_usbredir_disconnect_device, deviceId);

	/// <summary>
	/// Runs one iteration of the native event loop. Returns whether anything was dispatched.
	/// </summary>
	public bool PollOnce(bool mayBlock)
	{
		if (NativeMethods.spice_usbredir_iterate(_handle, mayBlock ? 1 : 0) == 0)
		{
			return false;
		}

		StatusUpdated?.Invoke(GetStatus());
		return true;
	}

	public SpiceUsbredirStatus GetStatus()
	{
		var statusPointer = NativeMethods.spice_usbredir_get_status(_handle);
		try
		{
			var status = Marshal.PtrToStructure<SpiceUsbredirStatusNative>(statusPointer);
			return new SpiceUsbredirStatus(
				status.SpiceConnected != 0,
				MarshalHelper.ReadUtf8String(status.SpiceUrl) ?? string.Empty,
				status.UsbTotalDevices,
				status.UsbConnectedDevices,
				status.UsbMaxChannels,
				status.UsbAvailableChannels,
				MarshalHelper.ParseDeviceList(status.Devices));
		}
		finally
		{
			NativeMethods.spice_usbredir_status_free(statusPointer);
		}
	}

	public void Dispose()
	{
		if (_handle == IntPtr.Zero)
		{
			return;
		}

		NativeMethods.spice_usbredir_disconnect(_handle);
		NativeMethods.spice_usbredir_free(_handle);
		_handle = IntPtr.Zero;
	}

	private bool CallWithString(NativeStringCall call, string argument)
	{
		var nativeArgument = MarshalHelper.StringToNativeUtf8(argument);
		try
		{
			var succeeded = call(_handle, nativeArgument, out var error) != 0;
			LastErrorMessage = MarshalHelper.ConsumeErrorMessage(ref error);
			return succeeded;
		}
		finally
		{
			MarshalHelper.FreeNativeUtf8(ref nativeArgument);
		}
	}
}
