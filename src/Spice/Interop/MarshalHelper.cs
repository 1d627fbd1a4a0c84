/*
 * Converts between managed strings and NUL-terminated UTF-8 in native memory, turns GLib error
 * objects into message text, and copies a native linked list of USB device records into managed
 * objects. Buffers from StringToNativeUtf8 must be released with FreeNativeUtf8, while
 * ConsumeErrorMessage frees the error it reads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Garrovio.Spice.Models;

namespace Garrovio.Spice.Interop;

internal static class MarshalHelper
{
	internal static string? ReadUtf8String(IntPtr pointer)
	{
		if (pointer == IntPtr.Zero)
		{
			return null;
		}

		var length = 0;
		// Scans byte by byte for the NUL terminator; for a buffer holding "ab\0", length stops at
		// 2.
		while (Marshal.ReadByte(pointer, length) != 0)
		{
			length++;
		}

		if (length == 0)
		{
			return string.Empty;
		}

		var bytes = new byte[length];
		Marshal.Copy(pointer, bytes, 0, length);
		return Encoding.UTF8.GetString(bytes);
	}

	internal static IntPtr StringToNativeUtf8(string? value)
	{
		if (value == null)
		{
			return IntPtr.Zero;
		}

		var bytes = Encoding.UTF8.GetBytes(value);
		var pointer = Marshal.AllocHGlobal(bytes.Length + 1);
		Marshal.Copy(bytes, 0, pointer, bytes.Length);
		Marshal.WriteByte(pointer, bytes.Length, 0);
		return pointer;
	}

	internal static void FreeNativeUtf8(ref IntPtr pointer)
	{
		if (pointer == IntPtr.Zero)
		{
			return;
		}

		Marshal.FreeHGlobal(pointer);
		pointer = IntPtr.Zero;
	}

	internal static string? ConsumeErrorMessage(ref IntPtr errorPointer)
	{
		if (errorPointer == IntPtr.Zero)
		{
			return null;
		}

		// The GError is freed and the caller's pointer zeroed even if reading the message throws,
		// so a repeat call returns null.
		try
		{
			var errorStruct = Marshal.PtrToStructure<GErrorNative>(errorPointer);
			return ReadUtf8String(errorStruct.Message);
		}
		finally
		{
			NativeMethods.g_error_free(errorPointer);
			errorPointer = IntPtr.Zero;
		}
	}

	internal static List<UsbDeviceInfo> ParseDeviceList(IntPtr glistPointer)
	{
		var devices = new List<UsbDeviceInfo>();
		// Node addresses already seen end the walk, so next links that loop back cannot spin
		// forever.
		var visited = new HashSet<long>();
		var current = glistPointer;

		while (current != IntPtr.Zero && visited.Add(current.ToInt64()))
		{
			var node = Marshal.PtrToStructure<GListNative>(current);
			if (node.Data != IntPtr.Zero)
			{
				var deviceInfo = Marshal.PtrToStructure<SpiceUsbredirDeviceInfoNative>(node.Data);
				devices.Add(new UsbDeviceInfo(
					ReadUtf8String(deviceInfo.Id) ?? string.Empty,
					deviceInfo.VendorId,
					deviceInfo.ProductId,
					ReadUtf8String(deviceInfo.Description) ?? "Unknown Device",
					deviceInfo.IsConnected != 0));
			}

			current = node.Next;
		}

		return devices;
	}
}
