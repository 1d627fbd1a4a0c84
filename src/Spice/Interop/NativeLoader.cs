/*
 * Finds and loads the native SPICE USB redirection library once per process, and only on 64-bit
 * Windows. Initialize tries candidate folders in a fixed order and takes the first one that holds
 * the DLL. It makes that folder the DLL search directory, puts its share subfolder first in
 * XDG_DATA_DIRS, then loads the library by full path. A lock and a flag make later calls return at
 * once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Garrovio.Spice.Interop;

public static class NativeLoader
{
	private const string NativeLibraryFileName = "libspice-usbredir.dll";
	private static readonly object SyncRoot = new object();
	private static bool _initialized;
	private static string? _resolvedDirectory;

	public static string? ResolvedDirectory => _resolvedDirectory;

	public static void Initialize(string? basePath = null)
	{
		lock (SyncRoot)
		{
			if (_initialized)
			{
				return;
			}

			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				throw new PlatformNotSupportedException("SPICE USB redirection is only supported on Windows in this client.");
			}

			if (!Environment.Is64BitProcess)
			{
				throw new PlatformNotSupportedException("Only x64 processes are supported by the bundled SPICE USB redirection runtime.");
			}

			var effectiveBasePath = string.IsNullOrWhiteSpace(basePath)
				? AppDomain.CurrentDomain.BaseDirectory
				: Path.GetFullPath(basePath);

			// If no candidate holds the library, the loader is still marked initialized and
			// ResolvedDirectory stays null, so later calls do not search again.
			var nativeDirectory = BuildSearchDirectories(effectiveBasePath).FirstOrDefault(ContainsNativeLibrary);
			if (string.IsNullOrWhiteSpace(nativeDirectory))
			{
				_initialized = true;
				return;
			}

			// The search directory is set before loading so that DLLs imported by plain file name,
			// such as the GLib one in NativeMethods, resolve from that folder; a false return
			// throws with the Win32 error code.
			if (!SetDllDirectory(nativeDirectory))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to configure the SPICE USB redirection DLL search path.");
			}

			ConfigureUsbIdsSearchPath(nativeDirectory);

			var libPath = Path.Combine(nativeDirectory, NativeLibraryFileName);
			var handle = LoadLibrary(libPath);
			if (handle == IntPtr.Zero)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to load libspice-usbredir.dll from the configured native directory.");
			}

			// The folder is recorded only after a successful load; a throw above leaves
			// _initialized false, so a later call tries again.
			_resolvedDirectory = nativeDirectory;
			_initialized = true;
		}
	}

	private static IEnumerable<string> BuildSearchDirectories(string basePath)
	{
		// Order decides the winner: the base folder comes before the native subfolders, and the
		// last two entries climb two and three levels above it. Distinct drops repeats, ignoring
		// case.
		return new[]
			{
				basePath,
				Path.Combine(basePath, "native"),
				Path.Combine(basePath, "native", "x64"),
				Path.Combine(basePath, "native", "windows", "x64"),
				Path.GetFullPath(Path.Combine(basePath, @"..\..\native\windows\x64")),
				Path.GetFullPath(Path.Combine(basePath, @"..\..\..\native\windows\x64"))
			}
			.Where(path => !string.IsNullOrWhiteSpace(path))
			.Distinct(StringComparer.OrdinalIgnoreCase);
	}

	private static bool ContainsNativeLibrary(string directory)
	{
		return Directory.Exists(directory) && File.Exists(Path.Combine(directory, NativeLibraryFileName));
	}

	private static void ConfigureUsbIdsSearchPath(string directory)
	{
		var shareDirectory = Path.Combine(directory, "share");
		if (!Directory.Exists(shareDirectory))
		{
			return;
		}

		// A missing or blank value is replaced by the share folder alone; otherwise it is
		// prepended unless a trimmed entry already matches it ignoring case, so "A" with share
		// "B\share" becomes "B\share;A".
		var currentValue = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
		if (string.IsNullOrWhiteSpace(currentValue))
		{
			Environment.SetEnvironmentVariable("XDG_DATA_DIRS", shareDirectory);
			return;
		}

		var entries = currentValue
			.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)
			.Select(path => path.Trim())
			.ToList();

		if (entries.Any(path => string.Equals(path, shareDirectory, StringComparison.OrdinalIgnoreCase)))
		{
			return;
		}

		Environment.SetEnvironmentVariable("XDG_DATA_DIRS", string.Concat(shareDirectory, Path.PathSeparator, currentValue));
	}

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool SetDllDirectory(string lpPathName);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern IntPtr LoadLibrary(string lpFileName);
}
