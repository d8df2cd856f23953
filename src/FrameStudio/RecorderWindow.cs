/*
 * Shows the recorder's status, the last clip and the output folder, hands out pairing codes and
 * stops a running clip from its stop button or the Esc key. Reveal brings it forward when a second
 * launch signals the running one.
 */
namespace FrameStudio;

sealed class RecorderWindow : Form
{
	readonly Label status = new() { AutoSize = true }, clip = new() { AutoSize = true }, code = new() { AutoSize = true, Font = new Font(FontFamily.GenericMonospace, 20) };
	readonly Button pair = new() { Text = "Get pairing code", AutoSize = true }, stop = new() { Text = "Stop and save (Esc)", AutoSize = true };
	readonly System.Windows.Forms.Timer refresh = new() { Interval = 250 };

	public RecorderWindow(Recorder recorder, Settings settings)
	{
		Text = "Frame Studio recorder";
		ClientSize = new Size(480, 260);
		KeyPreview = true;
		var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12) };
		layout.Controls.AddRange(new Control[] { status, clip, new Label { AutoSize = true, Text = "Output folder: " + settings.OutputDirectory }, pair, code, stop });
		Controls.Add(layout);
		pair.Click += (_, _) => code.Text = recorder.Pairing.Generate();
		stop.Click += async (_, _) => await recorder.StopFromApp();
		KeyDown += async (_, e) => { if (e.KeyCode == Keys.Escape) await recorder.StopFromApp(); };
		// The status is polled, since the recorder changes it from HTTP and watchdog threads. A
		// code disappears once it is redeemed, expired or locked.
		refresh.Tick += (_, _) =>
		{
			status.Text = recorder.DisplayStatus;
			clip.Text = recorder.LastFile.Length > 0 ? "Last clip: " + recorder.LastFile : "No clip yet.";
			code.Visible = recorder.Pairing.Available;
			stop.Enabled = recorder.IsRecording;
		};
		refresh.Start();
		Disposed += (_, _) => refresh.Dispose();
	}

	public void Reveal()
	{
		Show();
		if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
		Activate();
	}
}
