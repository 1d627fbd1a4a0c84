using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Garrovio;

/// <summary>
/// States of an MSRDP session connection.
/// </summary>
public enum MsrdpConnectionState
{
	Initial,
	Connecting,
	Connected,
	Disconnecting,
	Disconnected,
	Error
}

/// <summary>
/// Reports mouse state near the toolbar. Stop it or dispose it to end tracking.
/// </summary>
public interface IMsrdpToolbarMouseTracker : IDisposable
{
	event EventHandler<MsrdpToolbarMouseStateChangedEventArgs> StateChanged;

	void Start();

	void Stop();

	/// <summary>
	/// Rectangles are in screen coordinates.
	/// </summary>
	void UpdateInteractiveBounds(IReadOnlyList<Rectangle> boundsOnScreen);
}

/// <summary>
/// Raised by IMsrdpToolbarMouseTracker when the mouse state near the toolbar changes.
/// </summary>
public sealed class MsrdpToolbarMouseStateChangedEventArgs : EventArgs
{
}
