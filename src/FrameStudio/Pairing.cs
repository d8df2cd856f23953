/*
 * Keeps one pairing code under a lock; Generate replaces any earlier code and restarts its
 * five-minute window and attempt count. An empty code means closed, so Redeem and Available fail
 * until Generate runs, and a successful Redeem empties it again.
 */
using System.Security.Cryptography;
using System.Text;

namespace FrameStudio;

sealed class Pairing
{
	readonly object sync = new();
	string code = "";
	DateTime expires;
	int attempts;

	public string Generate()
	{
		// The range always gives exactly eight digits with no leading zero, from 10000000 to
		// 99999999.
		lock (sync) { code = RandomNumberGenerator.GetInt32(10000000, 100000000).ToString(); expires = DateTime.UtcNow.AddMinutes(5); attempts = 0; return code; }
	}
	public bool Available { get { lock (sync) return code.Length > 0 && expires > DateTime.UtcNow && attempts < 5; } }
	public bool Redeem(string candidate)
	{
		lock (sync)
		{
			if (code.Length == 0 || expires <= DateTime.UtcNow || attempts >= 5) return false;
			// Counted before comparing, so any five calls, even malformed ones, lock the code.
			attempts++;
			bool ok = candidate.Length == 8 && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(candidate), Encoding.ASCII.GetBytes(code));
			if (ok) code = ""; // single-use, closed after success
			return ok;
		}
	}
	public static void SelfTest()
	{
		var p = new Pairing();
		if (p.Redeem("12345678")) throw new Exception("Unopened pairing accepted.");
		var first = p.Generate();
		if (!p.Redeem(first) || p.Redeem(first)) throw new Exception("Pairing must be single use.");
		var locked = p.Generate();
		for (int i = 0; i < 5; i++) p.Redeem("bad");
		if (p.Redeem(locked)) throw new Exception("Pairing retry limit missing.");
		// Backdates the expiry directly to test the time check without waiting.
		var expired = p.Generate(); p.expires = DateTime.UtcNow.AddSeconds(-1);
		if (p.Redeem(expired)) throw new Exception("Expired pairing accepted.");
		File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "self-test.txt"), "\nPASS: pairing closed by default, single use, retry limit, expiry.");
	}
}
