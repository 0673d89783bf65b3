using System.Runtime.InteropServices;
using Avalonia.Platform;

namespace AprsControl.Desktop;

/// <summary>Window handles for the Windows taskbar calls.</summary>
public static class WindowsHwnd
{
    private const uint GaRootOwner = 3;

    /// <summary>The top-level HWND that owns the taskbar button of a window; 0 off Windows or without a handle.</summary>
    public static nint TaskbarOwner(IPlatformHandle? handle)
    {
        if (!OperatingSystem.IsWindows() || handle is null || handle.Handle == 0)
            return 0;
        if (!string.Equals(handle.HandleDescriptor, "HWND", StringComparison.OrdinalIgnoreCase))
            return 0;
        var root = GetAncestor(handle.Handle, GaRootOwner);
        return root != 0 ? root : handle.Handle;
    }

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);
}

/// <summary>Flashes a window's taskbar button until the window comes to the foreground (Windows only).</summary>
public static class WindowsWindowAttention
{
    private const uint FlashwAll = 3;
    private const uint FlashwTimerNoFg = 12;

    public static void Request(nint hwnd)
    {
        if (!OperatingSystem.IsWindows() || hwnd == 0)
            return;
        var info = new FlashWInfo
        {
            cbSize = (uint)Marshal.SizeOf<FlashWInfo>(),
            hwnd = hwnd,
            dwFlags = FlashwAll | FlashwTimerNoFg,
            uCount = 5,
            dwTimeout = 0,
        };
        FlashWindowEx(ref info);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashWInfo
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FlashWInfo info);
}
