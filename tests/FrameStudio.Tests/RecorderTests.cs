/*
 * Drives the recorder as its callers do: the executable as users start it, the loopback endpoint as
 * the plugin calls it, the window's buttons as a user clicks them, and the editor stand-in as the
 * window that is recorded. The tests share the recorder's fixed port, so none run in parallel.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FrameStudio.Tests;

/// <summary>
/// Each test gets a fresh output folder and a GUID-based editor title, so FindTarget only matches
/// the editor that test started. Processes launched through Mono or StartEditor collect in
/// processes, and Dispose kills any still running. HTTP calls go through Post, which adds the token
/// header and parses the JSON reply. Windows run on one shared STA thread fed by a queue. Recording
/// tests post /start, then Settled waits until IsRecording drops before DisplayStatus is read.
/// </summary>
public sealed class RecorderTests : IDisposable
{
	const string Token = "0123456789abcdef0123456789abcdef";
	static readonly HttpClient Client = new();
	/// <summary>
	/// FindStubs climbs one parent directory at a time from the test binaries until it finds a
	/// folder named stubs.
	/// </summary>
	static readonly string Stubs = FindStubs(AppContext.BaseDirectory);
	/// <summary>
	/// A static initializer runs once for the type, so every test queues its windows onto the same
	/// thread.
	/// </summary>
	static readonly BlockingCollection<Action> WindowThread = StartWindowThread();
	readonly string output = Path.Combine(Path.GetTempPath(), "FrameStudio.Tests", Guid.NewGuid().ToString("N"));
	readonly string title = $"Place {Guid.NewGuid():N} - Studio";
	readonly Settings settings;
	readonly List<Process> processes = new();

	public RecorderTests() => settings = new Settings(Token, Path.Combine(Stubs, "ffmpeg"), output);

	public void Dispose()
	{
		// Waiting for exit after Kill means no editor or recorder from this test is still running
		// when the next test starts.
		foreach (var p in processes) { if (!p.HasExited) { p.Kill(); p.WaitForExit(); } p.Dispose(); }
	}

	[Fact]
	public async Task SelfTestPassesWhileTheStartedRecorderAnswers()
	{
		var data = Path.Combine(output, "data");
		Directory.CreateDirectory(Path.Combine(data, "LANVOVAN", "FrameStudio"));
		// The keys are camelCase (token, ffmpeg, outputDirectory), and the file sits under the
		// folder that Mono later receives as XDG_DATA_HOME.
		File.WriteAllText(Path.Combine(data, "LANVOVAN", "FrameStudio", "config.json"), JsonSerializer.Serialize(new { token = Token, ffmpeg = settings.Ffmpeg, outputDirectory = output }));
		Mono(data);
		JsonElement? ready = null;
		// Only a refused connection is retried, up to 100 times with 200 ms between tries, so the
		// started recorder has about 20 seconds to begin answering.
		for (int i = 0; i < 100 && ready == null; i++)
		{
			try { ready = (await Post("/status", new { owner = "plugin" })).Body; }
			catch (HttpRequestException) { await Task.Delay(200); }
		}
		Assert.Equal("Local recorder ready.", ready?.GetProperty("message").GetString());
		var report = Path.Combine(AppContext.BaseDirectory, "self-test.txt");
		// The old report is deleted first, so a report left over from an earlier run cannot pass
		// the count below.
		File.Delete(report);
		var selfTest = Mono(data, "--self-test");
		selfTest.WaitForExit();
		Assert.Equal(0, selfTest.ExitCode);
		Assert.Equal(2, File.ReadAllLines(report).Count(line => line.StartsWith("PASS:")));
	}

	[Fact]
	public async Task PairingCodeFromTheWindowReturnsTheTokenOnce()
	{
		var (form, closed) = Show(new Recorder(settings));
		// Invoke runs the click and the lookup on the window thread; the code label is the only
		// label holding exactly eight digits.
		var code = (string)form.Invoke(new Func<string>(() =>
		{
			All(form).OfType<Button>().Single(b => b.Text == "Get pairing code").PerformClick();
			return All(form).OfType<Label>().Single(l => l.Text.Length == 8 && l.Text.All(char.IsDigit)).Text;
		}));
		// With token null no X-Frame-Token header is sent, so pairing has to work without the
		// token it hands out.
		Assert.Equal(Token, (await Post("/pair", new { owner = "plugin", code }, token: null)).Body.GetProperty("token").GetString());
		var again = await Post("/pair", new { owner = "plugin", code }, token: null);
		Assert.Equal(HttpStatusCode.Forbidden, again.Status);
		Assert.StartsWith("Code expired or incorrect.", Error(again));
		Close(form, closed);
	}

	[Fact]
	public async Task RequestGuardRefusesForeignMalformedAndUnpairedCalls()
	{
		using var recorder = new Recorder(settings);
		var status = new { owner = "plugin" };
		// Each call changes one thing in an otherwise valid request: a foreign Origin, a PUT
		// method, a text/plain body, an oversized owner, a wrong token, a missing owner, then a
		// 97-character owner.
		Assert.Equal(HttpStatusCode.Forbidden, (await Post("/status", status, change: r => r.Headers.Add("Origin", "http://example.test"))).Status);
		Assert.Equal(HttpStatusCode.BadRequest, (await Post("/status", status, change: r => r.Method = HttpMethod.Put)).Status);
		Assert.Equal(HttpStatusCode.BadRequest, (await Post("/status", status, change: r => r.Content!.Headers.ContentType = new("text/plain"))).Status);
		Assert.Equal(HttpStatusCode.BadRequest, (await Post("/status", new { owner = new string('o', 8200) })).Status);
		var unpaired = await Post("/status", status, token: "wrong");
		Assert.Equal(HttpStatusCode.Forbidden, unpaired.Status);
		Assert.StartsWith("Pair this plugin from Setup", Error(unpaired));
		Assert.Equal("A Studio session is required.", Error(await Post("/status", new { })));
		Assert.Equal("A Studio session is required.", Error(await Post("/status", new { owner = new string('o', 97) })));
		Assert.Equal("Unknown recorder command.", Error(await Post("/record", status)));
	}

	[Fact]
	public async Task RecordsTheEditorViewportToAnMp4OfTheCropSize()
	{
		using var recorder = new Recorder(settings);
		StartEditor(700, 360);
		// A 700 x 360 viewport with aspect 16:9 gives unit = min(700 / 32, 360 / 18) = min(21, 20)
		// = 20 in MakeCrop, so the crop is 640 x 360 centered 30 pixels in from the left.
		var started = await Post("/start", Start(700, 360));
		Assert.Equal("recording", started.Body.GetProperty("state").GetString());
		Assert.Equal("Recording 640 x 360 at 30 fps. Esc stops and saves.", started.Body.GetProperty("message").GetString());
		Assert.Equal("A recording is already running.", Error(await Post("/start", Start(700, 360))));
		await Task.Delay(1000);
		// After a second the owner's status should report more than one frame, while another owner
		// sees busy and cannot stop the clip.
		Assert.True((await Post("/status", new { owner = "owner" })).Body.GetProperty("frames").GetInt32() > 1);
		Assert.True((await Post("/status", new { owner = "other" })).Body.GetProperty("busy").GetBoolean());
		Assert.Equal("Another Studio session is recording.", Error(await Post("/stop", new { owner = "other" })));
		var stopped = (await Post("/stop", new { owner = "owner" })).Body;
		Assert.Equal("saved", stopped.GetProperty("state").GetString());
		Assert.Equal("Clip saved.", stopped.GetProperty("message").GetString());
		// ffprobe prints width x height of the saved file's streams, which must match the crop
		// rather than the 700-pixel viewport.
		var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=width,height -of csv=s=x:p=0 \"{stopped.GetProperty("file").GetString()}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
		Assert.Equal("640x360", probe.StandardOutput.ReadToEnd().Trim());
	}

	[Fact]
	public async Task StartRefusesBadValuesAMissingEditorAndAMissingOrFramelessEncoder()
	{
		StartEditor(640, 360);
		using (var recorder = new Recorder(settings))
		{
			// Width 100, 24 fps and aspect 4:3 are each refused with the same message.
			foreach (var bad in new[] { Start(100, 360), Start(640, 360, fps: 24), Start(640, 360, aspect: "4:3") })
				Assert.Equal("Choose a valid viewport size, aspect and frame rate.", Error(await Post("/start", bad)));
			Assert.StartsWith("Studio was not found.", Error(await Post("/start", Start(640, 360, studio: "No such editor"))));
		}
		// Each recorder sits in its own using block because all of them bind the same fixed port;
		// the with expression copies settings with only Ffmpeg changed.
		using (var recorder = new Recorder(settings with { Ffmpeg = "/no/such/ffmpeg" }))
			Assert.Equal("Recorder error. Restart the local recorder and try again.", Error(await Post("/start", Start(640, 360))));
		// /bin/false exits at once, so capture never starts, and exactly one log file is expected
		// in the output folder.
		using (var recorder = new Recorder(settings with { Ffmpeg = "/bin/false" }))
		{
			Assert.StartsWith("Capture did not start.", Error(await Post("/start", Start(640, 360))));
			Assert.Single(Directory.GetFiles(output, "*.log"));
		}
	}

	[Fact]
	public async Task WatchdogSavesWhenTheViewportIsResized()
	{
		using var recorder = new Recorder(settings);
		var editor = StartEditor(640, 360);
		await Post("/start", Start(640, 360));
		// SIGUSR1 is sent to the editor process; the expected status shows the watchdog reports
		// this as a resized viewport.
		Process.Start("kill", $"-USR1 {editor.Id}")!.WaitForExit();
		Assert.Equal("Clip saved: the viewport was resized or Studio was minimized.", await Settled(recorder));
	}

	[Fact]
	public async Task WatchdogSavesWhenOnlyAnotherSessionSendsHeartbeats()
	{
		using var recorder = new Recorder(settings);
		StartEditor(640, 360);
		await Post("/start", Start(640, 360));
		// Only the other owner sends heartbeats, one a second for at most 17 seconds, and the loop
		// ends early once recording stops.
		for (int i = 0; i < 17 && recorder.IsRecording; i++) { await Post("/status", new { owner = "other" }); await Task.Delay(1000); }
		Assert.Equal("Clip saved: Studio stopped responding.", await Settled(recorder));
	}

	[Fact]
	public async Task StopButtonSavesTheClipFromTheDesktopApp()
	{
		// There is no using here: the window thread disposes the recorder after Application.Run
		// returns.
		var recorder = new Recorder(settings);
		StartEditor(640, 360);
		var (form, closed) = Show(recorder);
		await Post("/start", Start(640, 360));
		await Task.Delay(1000);
		form.Invoke(new Action(() => All(form).OfType<Button>().Single(b => b.Text.StartsWith("Stop")).PerformClick()));
		Assert.Equal("Clip saved from desktop app.", await Settled(recorder));
		Assert.True(File.Exists(recorder.LastFile));
		Close(form, closed);
	}

	[Fact]
	public async Task ClosingTheWindowWhileRecordingSavesTheClip()
	{
		var recorder = new Recorder(settings);
		StartEditor(640, 360);
		var (form, closed) = Show(recorder);
		await Post("/start", Start(640, 360));
		// Close returns only after closed is set, which follows recorder.Dispose, so the status
		// and file read next are final.
		Close(form, closed);
		Assert.Equal("Clip saved: local recorder closed.", recorder.DisplayStatus);
		Assert.True(new FileInfo(recorder.LastFile).Length > 0);
	}

	static string FindStubs(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/'))!);
	/// <summary>
	/// Each control is yielded before its own descendants, depth first, so nested buttons and
	/// labels are found too.
	/// </summary>
	static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
	static string? Error((HttpStatusCode, JsonElement Body) reply) => reply.Body.GetProperty("error").GetString();
	object Start(int width, int height, int fps = 30, string aspect = "16:9", string? studio = null) =>
		new { owner = "owner", width, height, fps, aspect, studioName = studio ?? title };

	/// <summary>
	/// change runs after the token header is added, so a test can replace the method, headers or
	/// content type before sending.
	/// </summary>
	static async Task<(HttpStatusCode Status, JsonElement Body)> Post(string path, object body, string? token = Token, Action<HttpRequestMessage>? change = null)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:42831" + path) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
		if (token != null) request.Headers.Add("X-Frame-Token", token);
		change?.Invoke(request);
		using var response = await Client.SendAsync(request);
		// Clone copies the root element so the reply outlives its parsed document.
		return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone());
	}

	static async Task<string> Settled(Recorder recorder)
	{
		// Waits at most 300 × 100 ms, about 30 seconds, then returns whatever status is current.
		for (int i = 0; i < 300 && recorder.IsRecording; i++) await Task.Delay(100);
		return recorder.DisplayStatus;
	}

	Process Mono(string data, string arguments = "")
	{
		var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "FrameStudio.exe")}\" {arguments}") { UseShellExecute = false };
		// XDG_DATA_HOME points the launched recorder at the folder where the test wrote
		// config.json.
		info.EnvironmentVariables["XDG_DATA_HOME"] = data;
		processes.Add(Process.Start(info)!);
		return processes[^1];
	}

	Process StartEditor(int width, int height)
	{
		processes.Add(Process.Start(Path.Combine(Stubs, "studio"), $"\"{title}\" {width} {height}")!);
		for (int i = 0; i < 50; i++)
		{
			// Passing "Viewport" as the aspect skips the 16:9 fitting in MakeCrop; after 50 tries,
			// about 5 seconds, the loop gives up without throwing.
			try { Windows.FindTarget(width, height, title, "Viewport"); break; }
			catch (InvalidOperationException) { Thread.Sleep(100); }
		}
		return processes[^1];
	}

	/// <summary>
	/// Runs each window as Program.Main does, Application.Run and then the form and the recorder
	/// disposed, on one UI thread for all tests, since Mono posts every awaited continuation of
	/// Windows Forms to the first thread that ran a message loop.
	/// </summary>
	static (RecorderWindow, ManualResetEventSlim) Show(Recorder recorder)
	{
		RecorderWindow? form = null;
		using var shown = new ManualResetEventSlim();
		var closed = new ManualResetEventSlim();
		WindowThread.Add(() =>
		{
			// This Settings only supplies the output folder label, so empty ffmpeg and folder
			// values are enough here.
			using (form = new RecorderWindow(recorder, new Settings(Token, "", "")))
			{
				form.Shown += (_, _) => shown.Set();
				Application.Run(form);
			}
			recorder.Dispose();
			closed.Set();
		});
		// form is assigned inside the queued action and is read here only after Shown fires, or
		// after 30 seconds at most.
		shown.Wait(TimeSpan.FromSeconds(30));
		return (form!, closed);
	}

	static BlockingCollection<Action> StartWindowThread()
	{
		var work = new BlockingCollection<Action>();
		var thread = new Thread(() => { foreach (var run in work.GetConsumingEnumerable()) run(); }) { IsBackground = true };
		// Windows Forms needs a single-threaded apartment, and IsBackground keeps this thread from
		// holding the test process open.
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		return work;
	}

	static void Close(RecorderWindow form, ManualResetEventSlim closed)
	{
		// The form belongs to the window thread, so Close is invoked there; closed must be set
		// within 30 seconds.
		form.Invoke(new Action(form.Close));
		Assert.True(closed.Wait(TimeSpan.FromSeconds(30)));
	}
}
