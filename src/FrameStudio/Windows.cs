/*
 * Finds the Studio window and its viewport through the Win32 window API and works out the crop
 * that the capture applies to the window's visible frame. CaptureTarget keeps what was found at
 * start, so the watchdog can tell when the window or the viewport changes.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace FrameStudio;

sealed record CaptureTarget(IntPtr Window, IntPtr Viewport, Rectangle Frame, Rectangle Bounds, Rectangle Crop);

static class Windows
{
	delegate bool EnumWindowsProc(IntPtr window, IntPtr param);
	struct RECT { public int Left, Top, Right, Bottom; }
	const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
	[DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, IntPtr param);
	[DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr param);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr window, StringBuilder text, int max);
	[DllImport("user32.dll")] static extern bool IsWindow(IntPtr window);
	[DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
	[DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
	[DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out RECT rect);
	[DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr window, ref Point point);
	[DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out RECT rect, int size);

	/// <summary>
	/// The visible bounds of a top-level window, as the capture grabs them, in screen pixels.
	/// </summary>
	static Rectangle Frame(IntPtr window)
	{
		DwmGetWindowAttribute(window, DWMWA_EXTENDED_FRAME_BOUNDS, out var r, Marshal.SizeOf<RECT>());
		return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
	}
	/// <summary>
	/// The client area of a window in screen pixels.
	/// </summary>
	static Rectangle Bounds(IntPtr window)
	{
		GetClientRect(window, out var r);
		var origin = new Point();
		ClientToScreen(window, ref origin);
		return new Rectangle(origin.X, origin.Y, r.Right, r.Bottom);
	}
	static string Title(IntPtr window)
	{
		var text = new StringBuilder(256);
		GetWindowText(window, text, text.Capacity);
		return text.ToString();
	}

	/// <summary>
	/// Moves the viewport into frame coordinates with even sides. For 16:9 an even height needs
	/// multiples of 32 by 18, so the largest such rectangle is centered in the viewport crop.
	/// </summary>
	public static Rectangle MakeCrop(Rectangle frame, Rectangle viewport, string aspect)
	{
		if (!frame.Contains(viewport)) throw new InvalidOperationException("Keep the whole Studio viewport inside the Studio window.");
		var crop = new Rectangle(viewport.X - frame.X, viewport.Y - frame.Y, viewport.Width & ~1, viewport.Height & ~1);
		if (aspect != "16:9") return crop;
		int unit = Math.Min(crop.Width / 32, crop.Height / 18);
		return new Rectangle(crop.X + (crop.Width - unit * 32) / 2, crop.Y + (crop.Height - unit * 18) / 2, unit * 32, unit * 18);
	}

	/// <summary>
	/// Takes the first visible, not minimized top-level window whose title holds studioName and
	/// that has a child window with a client area of exactly width by height.
	/// </summary>
	public static CaptureTarget FindTarget(int width, int height, string studioName, string aspect)
	{
		var windows = new List<IntPtr>();
		EnumWindows((window, _) => { if (IsWindowVisible(window) && Title(window).Contains(studioName)) windows.Add(window); return true; }, IntPtr.Zero);
		if (windows.Count == 0) throw new InvalidOperationException("Studio was not found. Keep Studio open and visible, then start again.");
		foreach (var window in windows.Where(w => !IsIconic(w)))
		{
			var viewport = IntPtr.Zero;
			EnumChildWindows(window, (child, _) => { if (Bounds(child).Size == new Size(width, height)) viewport = child; return viewport == IntPtr.Zero; }, IntPtr.Zero);
			if (viewport == IntPtr.Zero) continue;
			var frame = Frame(window);
			var bounds = Bounds(viewport);
			return new CaptureTarget(window, viewport, frame, bounds, MakeCrop(frame, bounds, aspect));
		}
		throw new InvalidOperationException(windows.All(IsIconic) ? "Studio is minimized. Keep Studio visible while recording." : $"No Studio viewport is {width} x {height}. Keep Studio visible and its viewport unchanged, then start again.");
	}

	public static bool IsUnchanged(CaptureTarget target) =>
		IsWindow(target.Window) && !IsIconic(target.Window) && IsWindow(target.Viewport) &&
		Frame(target.Window) == target.Frame && Bounds(target.Viewport) == target.Bounds;
}
