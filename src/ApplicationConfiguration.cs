/*
 * Sets the process-wide visual style, text rendering and DPI mode for Windows Forms.
 */
using System.Windows.Forms;

static class ApplicationConfiguration
{
	public static void Initialize()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.SetHighDpiMode(HighDpiMode.SystemAware);
	}
}
