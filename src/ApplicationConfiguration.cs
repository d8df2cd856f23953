/*
 * Sets the process-wide visual style, text rendering and DPI mode for Windows Forms.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class ApplicationConfiguration
{
	public static void Initialize()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		SetProcessDPIAware();
	}
	// Makes the process system DPI aware, so window geometry comes in physical pixels.
	[DllImport("user32.dll")] static extern bool SetProcessDPIAware();
}
