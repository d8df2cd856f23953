/*
 * Runs a single-instance recorder that loads settings from the local application data folder,
 * opens a loopback JSON endpoint for the editor plugin and shows the recorder window. Each request
 * goes through Handle, which checks origin and token, then runs start, stop, status and folder
 * commands behind one semaphore that the watchdog timer and Dispose also take. Start launches the
 * encoder with a window-capture filter and waits for its first progress frame. Stop asks the
 * encoder to quit through standard input and records whether the clip saved. The watchdog ends the
 * clip when heartbeats lapse, the capture target changes or two hours pass.
 */
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
namespace FrameStudio;

static class Program {
	[STAThread]
	static void Main(string[] args) {
		// The self-test runs the geometry and pairing checks and returns before the mutex is
		// taken, so it works even while a recorder is open.
		if (args.Contains("--self-test")) {
			SelfTest.Run();
			Pairing.SelfTest();
			return;
		}
		// The named mutex decides single-instance ownership: a second launch sees created as
		// false, signals the auto-reset show event so the running instance reveals its window, and
		// exits.
		using var owner = new Mutex(true, @"Local\LANVOVAN.FrameStudioRecorder.1", out var created);
		using var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\LANVOVAN.FrameStudioRecorder.Show");
		if (!created) {
			show.Set();
			return;
		}
		ApplicationConfiguration.Initialize();
		try {
			var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVOVAN", "FrameStudio");
			// JSON null in the file becomes the install message; a missing file throws its own
			// exception, whose message the catch below shows instead.
			var config = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(root, "config.json")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("Install Frame Studio before opening the recorder.");
			if (config.Token.Length < 32 || !File.Exists(config.Ffmpeg)) throw new InvalidOperationException("Frame Studio is missing a recording component. Run Frame Studio Setup to repair the installation.");
			using var recorder = new Recorder(config);
			using var form = new RecorderWindow(recorder, config);
			// Reading Handle creates the window handle now, so BeginInvoke from the show-event
			// callback has a handle to post to before Application.Run displays the form.
			_ = form.Handle;
			// executeOnlyOnce is false, so the wait re-arms after every signal. The callback
			// marshals Reveal onto the UI thread and ignores the InvalidOperationException thrown
			// once the handle is gone.
			var registration = ThreadPool.RegisterWaitForSingleObject(show, (_, _) => { if (!form.IsDisposed) { try { form.BeginInvoke(form.Reveal); } catch (InvalidOperationException) { } } }, null, Timeout.Infinite, false);
			Application.Run(form);
			registration.Unregister(null);
		} catch (Exception ex) {
			MessageBox.Show(ex.Message, "Frame Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
	}
}

sealed class Recorder : IDisposable {
	public Pairing Pairing { get; } = new();
	private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
	private readonly Settings config;
	/// <summary>
	/// Serializes every state change: HTTP commands wait for it, the watchdog skips a tick when it
	/// is held, and Dispose blocks on it before the final Stop.
	/// </summary>
	private readonly SemaphoreSlim gate = new(1, 1);
	private readonly HttpListener http = new();
	private readonly System.Threading.Timer watchdog;
	private readonly StringBuilder errors = new();
	private Process? ffmpeg;
	private CaptureTarget? target;
	/// <summary>
	/// lastBeat is refreshed only by /status calls from the recording owner, and the watchdog stops
	/// after 15 seconds without one.
	/// </summary>
	private DateTime started, lastBeat;
	/// <summary>
	/// owner holds the session id that started the current clip, and only that session may stop it
	/// over HTTP.
	/// </summary>
	private string state = "ready", message = "Local recorder ready.", file = "", owner = "";
	private int fps, frames;
	private bool closing;
	/// <summary>
	/// A non-null ffmpeg is the single marker of an active recording; Stop always clears it.
	/// </summary>
	public bool IsRecording => ffmpeg != null;
	public string DisplayStatus => message;
	public string LastFile => file;
	public Task StopFromApp() => StopControlled();
	/// <summary>
	/// Stops from the desktop app take the same gate as HTTP and watchdog stops, so two stops never
	/// overlap.
	/// </summary>
	private async Task StopControlled() { await gate.WaitAsync(); try { await Stop("Clip saved from desktop app."); } finally { gate.Release(); } }
	public Recorder(Settings settings) {
		config = settings;
		Directory.CreateDirectory(config.OutputDirectory);
		http.Prefixes.Add("http://127.0.0.1:42831/");
		http.Start();
		// Ticks every 250 ms with the task discarded, so overlapping ticks are filtered by the
		// non-blocking gate wait in Watch.
		watchdog = new System.Threading.Timer(_ => _ = Watch(), null, 250, 250);
		_ = Listen();
	}

	private async Task Listen() {
		while (!closing) {
			// Each request is handled without awaiting, so a slow client does not block the next
			// accept. A listener exception ends the loop only once closing is set.
			try { _ = Handle(await http.GetContextAsync()); }
			catch (HttpListenerException) when (closing) { break; }
			catch (ObjectDisposedException) { break; }
		}
	}

	/// <summary>
	/// Compares the UTF-8 bytes in fixed time; FixedTimeEquals returns false at once when the
	/// lengths differ.
	/// </summary>
	private static bool Equal(string a, string b) => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
	private async Task Handle(HttpListenerContext c) {
		try {
			if (c.Request.RemoteEndPoint == null || !IPAddress.IsLoopback(c.Request.RemoteEndPoint.Address) || c.Request.Headers["Origin"] != null || c.Request.Url?.Host != "127.0.0.1") { c.Response.StatusCode = 403; await Reply(c, new { ok = false, error = "Use the paired Studio plugin." }); return; }
			// Only POST with a JSON content type and a declared length from 0 to 8192 bytes
			// passes. A body without a declared length reports -1 and is rejected.
			if (c.Request.HttpMethod != "POST" || c.Request.ContentLength64 > 8192 || c.Request.ContentLength64 < 0 || !(c.Request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) { c.Response.StatusCode = 400; await Reply(c, new { ok = false, error = "Invalid recorder request." }); return; }
			// /pair is the only path accepted without the token, since pairing is how the plugin
			// obtains it.
			if (c.Request.Url?.AbsolutePath != "/pair" && !Equal(c.Request.Headers["X-Frame-Token"] ?? "", config.Token)) { c.Response.StatusCode = 403; await Reply(c, new { ok = false, error = "Pair this plugin from Setup using a new code from the desktop app." }); return; }
			using var reader = new StreamReader(c.Request.InputStream);
			using var readTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
			// The 5-second limit bounds how long a client can hold this handler while sending its
			// body.
			var body = await reader.ReadToEndAsync(readTimeout.Token);
			// A JSON null body becomes an empty request, which then fails the owner check below.
			var request = JsonSerializer.Deserialize<Request>(body, Json) ?? new Request(0, 0, "", "16:9", 30, "", "");
			if (request.Owner is not { Length: >= 1 and <= 96 }) throw new InvalidOperationException("A Studio session is required.");
			if (c.Request.Url?.AbsolutePath == "/pair") {
				// A redeemed pairing code returns the configured token in the reply.
				if (!Pairing.Redeem(request.Code ?? "")) { c.Response.StatusCode = 403; await Reply(c, new { ok = false, error = "Code expired or incorrect. Click Get pairing code in the desktop app and try again." }); return; }
				await Reply(c, new { ok = true, token = config.Token, message = "Recorder paired." });
				return;
			}
			await gate.WaitAsync();
			try {
				switch (c.Request.Url?.AbsolutePath) {
					case "/start": await Start(request); break;
					case "/stop":
						// When nothing is recording, any session may call /stop; the call does
						// nothing because Stop returns early.
						if (ffmpeg != null && owner != request.Owner) throw new InvalidOperationException("Another Studio session is recording.");
						await Stop("Clip saved."); break;
					case "/status":
						// Status calls from other sessions still get a reply but do not keep the
						// recording alive.
						if (owner == request.Owner) lastBeat = DateTime.UtcNow;
						break;
					case "/folder": Process.Start(new ProcessStartInfo(config.OutputDirectory) { UseShellExecute = true }); break;
					default: throw new InvalidOperationException("Unknown recorder command.");
				}
				await Reply(c, Status(request.Owner));
			} finally { gate.Release(); }
		} catch (Exception ex) {
			// Only InvalidOperationException messages reach the client, and other errors get
			// generic text. The status code is left as it was, so command errors arrive with 200
			// and ok false. A failing reply is swallowed so Close still runs.
			try { await Reply(c, new { ok = false, error = ex is InvalidOperationException ? ex.Message : "Recorder error. Restart the local recorder and try again." }); } catch { }
		} finally { c.Response.Close(); }
	}
	/// <summary>
	/// busy tells a caller that another session owns the running clip. seconds counts from encoder
	/// launch, including the startup wait.
	/// </summary>
	private object Status(string caller) => new {
		ok = true, version = "1.0", state, message,
		busy = ffmpeg != null && owner != caller,
		seconds = ffmpeg == null ? 0 : (DateTime.UtcNow - started).TotalSeconds,
		file,
		outputDirectory = config.OutputDirectory,
		width = target?.Crop.Width ?? 0,
		height = target?.Crop.Height ?? 0,
		fps, frames
	};
	private static async Task Reply(HttpListenerContext c, object payload) {
		c.Response.ContentType = "application/json";
		var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
		// Setting the length before writing sends a fixed-length response rather than a chunked
		// one.
		c.Response.ContentLength64 = bytes.Length;
		await c.Response.OutputStream.WriteAsync(bytes);
	}

	private async Task Start(Request r) {
		if (ffmpeg != null) throw new InvalidOperationException("A recording is already running.");
		// Width must be 320 to 16384, height 180 to 16384, fps 30 or 60, and aspect 16:9 or
		// Viewport. && binds tighter than ||, so each pair of alternatives forms one clause.
		if (r.Width < 320 || r.Width > 16384 || r.Height < 180 || r.Height > 16384 || r.Fps != 30 && r.Fps != 60 || r.Aspect != "16:9" && r.Aspect != "Viewport") throw new InvalidOperationException("Choose a valid viewport size, aspect and frame rate.");
		target = Windows.FindTarget(r.Width, r.Height, r.StudioName, r.Aspect);
		var crop = target.Crop;
		// The local timestamp plus four hex characters of a GUID keeps names distinct for clips
		// started in the same second.
		file = Path.Combine(config.OutputDirectory, $"FrameStudio-{DateTime.Now:yyyy-MM-dd-HHmmss}-{Guid.NewGuid().ToString("N")[..4]}.mp4");
		var info = new ProcessStartInfo(config.Ffmpeg) {
			CreateNoWindow = true, UseShellExecute = false, RedirectStandardInput = true,
			RedirectStandardError = true, RedirectStandardOutput = true
		};
		// gfxcapture grabs the target window at up to r.Fps without cursor or borders. Frames are
		// downloaded to BGRA, cropped to the viewport and converted to yuv420p. The fragmented MP4
		// flags keep the file playable if the encoder is killed, -progress writes frame= lines to
		// stdout every 0.25 s, and the keyframe interval is two seconds, for example 60 frames at
		// 30 fps.
		foreach (var arg in new[] { "-hide_banner", "-loglevel", "warning", "-y", "-use_wallclock_as_timestamps", "1",
			"-f", "lavfi", "-i", $"gfxcapture=hwnd={target.Window}:capture_cursor=0:capture_border=0:display_border=0:max_framerate={r.Fps}",
			"-vf", $"hwdownload,format=bgra,crop={crop.Width}:{crop.Height}:{crop.X}:{crop.Y},format=yuv420p",
			"-an", "-c:v", "libx264", "-preset", "veryfast", "-tune", "zerolatency",
			"-crf", "18", "-g", (r.Fps * 2).ToString(), "-r", r.Fps.ToString(), "-fps_mode", "cfr",
			"-movflags", "+frag_keyframe+empty_moov+default_base_moof", "-progress", "pipe:1", "-stats_period", "0.25", file })
			info.ArgumentList.Add(arg);
		// Per-clip state is reset before launch so status never shows counts from the previous
		// clip.
		errors.Clear(); frames = 0;
		owner = r.Owner;
		fps = r.Fps;
		// Seeding lastBeat here gives the plugin 15 seconds to send its first heartbeat.
		started = lastBeat = DateTime.UtcNow;
		ffmpeg = new Process {
			StartInfo = info,
			EnableRaisingEvents = true
		};
		ffmpeg.ErrorDataReceived += (_, e) => {
			// Appending stops once the buffer has reached 8000 characters; Stop writes this text
			// to the failure log.
			if (e.Data != null) lock (errors) { if (errors.Length < 8000) errors.AppendLine(e.Data); }
		};
		ffmpeg.OutputDataReceived += (_, e) => {
			// Progress lines look like frame=123, and the text after the six-character prefix must
			// parse as an integer.
			if (e.Data?.StartsWith("frame=") == true && int.TryParse(e.Data[6..], out var count)) frames = count;
		};
		try {
			if (!ffmpeg.Start()) throw new InvalidOperationException("Could not start the video encoder.");
			ffmpeg.BeginErrorReadLine(); ffmpeg.BeginOutputReadLine();
			state = "starting";
			var startupClock = Stopwatch.StartNew();
			while (!ffmpeg.HasExited && frames < 1 && startupClock.Elapsed.TotalSeconds < 8) await Task.Delay(100);
			if (ffmpeg.HasExited || frames < 1) {
				// Stop clears ffmpeg, so the catch below sees null and does not stop a second
				// time.
				await Stop("The video encoder could not capture Studio.");
				throw new InvalidOperationException("Capture did not start. Keep Studio visible and check that FFmpeg supports gfxcapture.");
			}
			state = "recording";
			message = $"Recording {crop.Width} x {crop.Height} at {fps} fps. Esc stops and saves.";
		} catch {
			// Never strand /stop behind a process that failed while being
			// created or initialized. One that failed to launch never reached "starting" and has
			// nothing to stop, so it is only released. The exception must propagate unchanged.
			if (ffmpeg != null && state != "starting") { ffmpeg.Dispose(); ffmpeg = null; }
			if (ffmpeg != null) await Stop("Recording could not start.");
			throw;
		}
	}

	/// <summary>
	/// Returns at once when nothing runs. Otherwise it writes q to the encoder's stdin so the file
	/// is finalized, kills the process tree after 12 seconds, and counts the clip as saved only for
	/// exit code 0 with at least one frame.
	/// </summary>
	private async Task Stop(string reason) {
		if (ffmpeg == null) return;
		var p = ffmpeg;
		state = "saving";
		try {
			if (!p.HasExited) {
				await p.StandardInput.WriteLineAsync("q");
				await p.StandardInput.FlushAsync();
				using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
				try { await p.WaitForExitAsync(timeout.Token); }
				catch (OperationCanceledException) { p.Kill(true); await p.WaitForExitAsync(CancellationToken.None); }
			}
			state = p.ExitCode == 0 && frames > 0 ? "saved" : "error";
			message = state == "saved" ? reason : "Recording interrupted. Check the latest clip in your output folder.";
			// A failed clip keeps its mp4 and gets a log beside it holding the captured stderr,
			// for example clip.mp4 and clip.log.
			if (state == "error") File.WriteAllText(Path.ChangeExtension(file, ".log"), errors.ToString());
		} finally { p.Dispose(); ffmpeg = null; }
	}

	private async Task Watch() {
		// WaitAsync(0) returns false immediately while a command holds the gate, so that tick does
		// nothing.
		if (closing || !await gate.WaitAsync(0)) return;
		try {
			if (ffmpeg == null) return;
			// Checks run in this order, and only the first one that matches stops the clip.
			if (ffmpeg.HasExited) await Stop("Recording ended.");
			else if ((DateTime.UtcNow - lastBeat).TotalSeconds > 15) await Stop("Clip saved: Studio stopped responding.");
			else if (target == null || !Windows.IsUnchanged(target)) await Stop("Clip saved: the viewport was resized or Studio was minimized.");
			else if ((DateTime.UtcNow - started).TotalHours >= 2) await Stop("Clip saved: the two-hour session limit was reached.");
		} catch { if (ffmpeg != null) await Stop("Recording interrupted."); } finally { gate.Release(); }
	}

	/// <summary>
	/// closing is set first so Listen treats the listener's shutdown exception as an exit. The
	/// watchdog is disposed and the gate awaited so no command or tick is mid-stop when the final
	/// Stop runs synchronously.
	/// </summary>
	public void Dispose() {
		closing = true;
		http.Close(); watchdog.Dispose();
		gate.Wait();
		try { Stop("Clip saved: local recorder closed.").GetAwaiter().GetResult(); }
		finally { gate.Release(); }
	}
}
