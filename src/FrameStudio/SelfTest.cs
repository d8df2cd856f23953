/*
 * Runs Windows.MakeCrop on fixed window and viewport rectangles and throws on the first mismatch.
 * When every case holds, it writes a pass note beside the executable.
 */
namespace FrameStudio;

static class SelfTest {
	public static void Run() {
		static void Check(bool ok) { if (!ok) throw new Exception("Capture geometry regression."); }
		var frame = new Rectangle(0, 23, 1920, 1009);
		var viewport = new Rectangle(3, 167, 1725, 793);
		var viewportCrop = Windows.MakeCrop(frame, viewport, "Viewport");
		// The expected crop is the viewport moved into frame coordinates, y 167 - 23 = 144, with
		// the size trimmed to 1724 by 792.
		Check(viewportCrop == new Rectangle(3, 144, 1724, 792));
		var widescreen = Windows.MakeCrop(frame, viewport, "16:9");
		// The 16:9 crop must hold the ratio exactly, with even sides, inside the frame.
		Check(widescreen.Width * 9 == widescreen.Height * 16 &&
			widescreen.Width % 2 == 0 && widescreen.Height % 2 == 0 &&
			new Rectangle(0, 0, 1920, 1009).Contains(widescreen));
		// Negative virtual-desktop origins must remain correctly bounded.
		Check(Windows.MakeCrop(new Rectangle(-1920, -100, 1920, 1080),
			new Rectangle(-1900, 20, 1600, 900), "Viewport") == new Rectangle(20, 120, 1600, 900));
		// A viewport starting left of the frame must be rejected with InvalidOperationException;
		// any other exception escapes.
		try { Windows.MakeCrop(frame, new Rectangle(-50, 0, 500, 500), "Viewport"); throw new Exception("Bounds check missing."); }
		catch (InvalidOperationException) { }
		File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-test.txt"), "PASS: viewport crop, exact aspect, even dimensions, negative monitor origin, out-of-window rejection.");
	}
}
