using System.Collections.Generic;
using System.Linq;

namespace Garrovio.Spice.Models;

/// <summary>
/// A snapshot of the session and its USB devices, in the field order of SpiceUsbredirStatusNative.
/// </summary>
public sealed class SpiceUsbredirStatus
{
	public SpiceUsbredirStatus(
		bool spiceConnected,
		string spiceUrl,
		int usbTotalDevices,
		int usbConnectedDevices,
		int usbMaxChannels,
		int usbAvailableChannels,
		IEnumerable<UsbDeviceInfo> devices)
	{
		SpiceConnected = spiceConnected;
		SpiceUrl = spiceUrl;
		UsbTotalDevices = usbTotalDevices;
		UsbConnectedDevices = usbConnectedDevices;
		UsbMaxChannels = usbMaxChannels;
		UsbAvailableChannels = usbAvailableChannels;
		// Copied, so a later change to the caller's list does not reach this snapshot.
		Devices = devices.ToList().AsReadOnly();
	}

	public bool SpiceConnected { get; }
	public string SpiceUrl { get; }
	public int UsbTotalDevices { get; }
	public int UsbConnectedDevices { get; }
	public int UsbMaxChannels { get; }
	public int UsbAvailableChannels { get; }
	public IReadOnlyList<UsbDeviceInfo> Devices { get; }
}
