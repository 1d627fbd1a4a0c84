namespace Garrovio.Spice.Models;

/// <summary>
/// One USB device as the native library reports it. VendorId and ProductId are the USB ids, shown
/// as four hex digits.
/// </summary>
public sealed class UsbDeviceInfo
{
	public UsbDeviceInfo(string id, ushort vendorId, ushort productId, string description, bool isConnected)
	{
		Id = id;
		VendorId = vendorId;
		ProductId = productId;
		Description = description;
		IsConnected = isConnected;
	}

	public string Id { get; }
	public ushort VendorId { get; }
	public ushort ProductId { get; }
	public string Description { get; }
	/// <summary>
	/// True while the device is redirected into the SPICE session.
	/// </summary>
	public bool IsConnected { get; }
}
