/*
 * Lock and mask constants are single bits meant to be combined, so Num | Caps = 2 | 4 = 6, while
 * each SpiceMouseButton value, 1 through 5, names one button.
 */
namespace Garrovio.Spice.Models;

public static class SpiceKeyLock
{
	public const int Scroll = 1 << 0;
	public const int Num = 1 << 1;
	public const int Caps = 1 << 2;
}

public static class SpiceMouseButton
{
	public const int Left = 1;
	public const int Middle = 2;
	public const int Right = 3;
	public const int Up = 4;
	public const int Down = 5;
}

public static class SpiceMouseButtonMask
{
	public const int Left = 1 << 0;
	public const int Middle = 1 << 1;
	public const int Right = 1 << 2;
	public const int Up = 1 << 3;
	public const int Down = 1 << 4;
}
