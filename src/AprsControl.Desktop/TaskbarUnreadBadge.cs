/*
 * Shows an unread marker on the program's taskbar button through the Windows taskbar COM object,
 * with an implementation that does nothing for other systems. The Windows class creates the COM
 * object once in its constructor and calls HrInit before anything else. SetUnreadCount then sets
 * or clears the overlay icon on each call. Dispose clears the overlay and releases the object,
 * after which further calls do nothing.
 */
using System.Runtime.InteropServices;

namespace AprsControl.Desktop;

/// <summary>Unread count on the program's taskbar button.</summary>
public interface ITaskbarUnreadBadge : IDisposable
{
    void SetUnreadCount(int count);
}

/// <summary>Used where the OS offers no taskbar badge.</summary>
public sealed class NoOpTaskbarUnreadBadge : ITaskbarUnreadBadge
{
    public void SetUnreadCount(int count)
    {
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// Windows taskbar overlay (ITaskbarList3.SetOverlayIcon): a stock information icon while
/// something is unread, with the count as its accessible description; cleared at zero.
/// </summary>
public sealed class WindowsTaskbarUnreadBadge : ITaskbarUnreadBadge
{
    private const int IdiInformation = 32516;
    private readonly nint _hwnd;
    private ITaskbarList3? _taskbar;

    public WindowsTaskbarUnreadBadge(nint hwnd)
    {
        // Construction fails outside Windows before any COM object is created.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The taskbar overlay exists only on Windows.");
        _hwnd = hwnd;
        var type = Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), true)!;
        _taskbar = (ITaskbarList3)Activator.CreateInstance(type)!;
        // HrInit has to be called before the other taskbar methods. A failing HRESULT here
        // surfaces as an exception out of the constructor.
        _taskbar.HrInit();
    }

    public void SetUnreadCount(int count)
    {
        if (_taskbar is null)
            return;
        var text = UnreadBadgeText(count);
        // When Format returns null, icon 0 and an empty description remove the overlay. Otherwise
        // LoadIcon with instance 0 loads a system stock icon by its numeric id, passed in the
        // pointer argument.
        var icon = text is null ? 0 : LoadIcon(0, IdiInformation);
        _taskbar.SetOverlayIcon(_hwnd, icon, text ?? "");
    }

    private static string? UnreadBadgeText(int count) => AprsControl.Services.UnreadBadgeCount.Format(count);

    public void Dispose()
    {
        if (_taskbar is null)
            return;
        try
        {
            // The overlay is cleared first so no stale badge stays behind. A COM error there is
            // ignored so that the object is still released.
            _taskbar.SetOverlayIcon(_hwnd, 0, "");
        }
        catch (COMException)
        {
        }
        if (OperatingSystem.IsWindows())
            Marshal.ReleaseComObject(_taskbar);
        // After this, SetUnreadCount and Dispose both return at once.
        _taskbar = null;
    }

    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern nint LoadIcon(nint instance, nint name);

    // Methods of ITaskbarList, ITaskbarList2 and ITaskbarList3 in vtable order; only HrInit and
    // SetOverlayIcon are called.
    [ComImport, Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(nint hwnd);
        void DeleteTab(nint hwnd);
        void ActivateTab(nint hwnd);
        void SetActiveAlt(nint hwnd);
        void MarkFullscreenWindow(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(nint hwnd, ulong completed, ulong total);
        void SetProgressState(nint hwnd, int flags);
        void RegisterTab(nint tab, nint mdi);
        void UnregisterTab(nint tab);
        void SetTabOrder(nint tab, nint insertBefore);
        void SetTabActive(nint tab, nint mdi, uint reserved);
        void ThumbBarAddButtons(nint hwnd, uint count, nint buttons);
        void ThumbBarUpdateButtons(nint hwnd, uint count, nint buttons);
        void ThumbBarSetImageList(nint hwnd, nint imageList);
        /// <summary>
        /// COM interop calls methods by slot position, so every earlier method must stay declared
        /// in this order even though it is unused. SetOverlayIcon is the sixteenth slot after
        /// IUnknown's.
        /// </summary>
        void SetOverlayIcon(nint hwnd, nint icon, [MarshalAs(UnmanagedType.LPWStr)] string description);
    }
}
