using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using Solvitro.Core.Security;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// macOS key protection: a random master key kept in the login Keychain through the
/// <c>security(1)</c> tool that ships with the OS, with values sealed by
/// <see cref="MasterKeyEnvelope"/>. The master key is read once and then kept in memory.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class KeychainKeyProtector : IKeyProtector
{
	// Changing either name orphans the master key already in the Keychain.
	const string Service = "solvitro";
	const string Account = "master-v1";

	/// <summary>
	/// Stays null until found or created, so a Keychain that was locked is queried again next time.
	/// </summary>
	byte[]? _master; // found or minted once, then every read and write works from it

	public string Protect(string plaintext)
		=> MasterKeyEnvelope.Seal(LoadMaster() ?? CreateMaster(), plaintext);

	public string? Unprotect(string stored)
	{
		// An unparseable value is null before the Keychain is consulted.
		var body = MasterKeyEnvelope.Parse(stored);
		if (body is null)
			return null;
		var master = LoadMaster();
		// With no master key, stored values can't be opened and read as null.
		return master is null ? null : MasterKeyEnvelope.Open(master, body);
	}

	byte[]? LoadMaster()
		=> _master ??= MasterKeyEnvelope.DecodeMasterKey(SecurityTool.FindPassword(Service, Account));

	byte[] CreateMaster()
	{
		var master = MasterKeyEnvelope.NewMasterKey();
		var stored = MasterKeyEnvelope.EncodeMasterKey(master);
		// StorePassword reports success only when reading it back matches, so the in-memory key
		// equals the stored one.
		if (!SecurityTool.StorePassword(Service, Account, stored))
		{
			// No silent unprotected save: the write failed, so say so.
			throw new PlatformNotSupportedException("Couldn't store the key in the macOS Keychain, so it wasn't saved — the Keychain may be locked. Until that's sorted, set the ANTHROPIC_API_KEY or OPENAI_API_KEY environment variable instead and start Solvitro from a terminal that has it; Solvitro reads those directly.");
		}
		// Cached only after a confirmed write, so a failed store leaves nothing in memory.
		return _master = master;
	}
}

/// <summary>
/// Runs macOS's <c>security(1)</c> tool for the Keychain. A secret never goes on its
/// command line: it is written, hex-encoded, to the tool's interactive mode on stdin.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class SecurityTool
{
	static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

	/// <summary>
	/// The stored password, or null when there is none: no entry, a keychain that needs
	/// an unlock, or no <c>security</c> to run.
	/// </summary>
	public static string? FindPassword(string service, string account)
	{
		try
		{
			using var security = Start("find-generic-password", "-s", service, "-a", account, "-w");
			if (security is null)
				return null;
			// Stdin is closed so the tool can't wait on input.
			security.StandardInput.Close();
			// Stdout is read while waiting, so a full pipe can't stall the tool and the timeout applies.
			var stdout = security.StandardOutput.ReadToEndAsync();
			if (!Wait(security) || security.ExitCode is not 0)
				return null;
			var line = stdout.Result.TrimEnd('\r', '\n'); // `security` appends a newline
			return line.Length > 0 ? line : null;
		}
		catch
		{
			return null; // asking for a missing secret is expected, not an error
		}
	}

	/// <summary>
	/// Adds the item, never replacing one already there, through <c>security</c>'s interactive
	/// mode (<c>-i</c>), with the password given as hex (<c>-X</c>) so nothing in it can break
	/// the batch line. Succeeds when reading it back returns what was stored.
	/// </summary>
	public static bool StorePassword(string service, string account, string secret)
	{
		try
		{
			using var batch = Start("-i");
			if (batch is null)
				return false;
			batch.StandardInput.Write(StoreCommand(service, account, secret));
			batch.StandardInput.Close();
			_ = batch.StandardOutput.ReadToEndAsync(); // drain and discard the echo while waiting
			if (!Wait(batch))
				return false;
		}
		catch
		{
			return false;
		}
		// Read-back check: a batch that exits cleanly but didn't store still fails.
		return FindPassword(service, account) == secret;
	}

	/// <summary>
	/// One batch line adding the item (no <c>-U</c>, so an existing one is kept and a fresh
	/// master key can't overwrite it); the secret goes in as hex digits.
	/// </summary>
	internal static string StoreCommand(string service, string account, string secret)
		=> $"add-generic-password -s {service} -a {account} -X {Convert.ToHexStringLower(Encoding.UTF8.GetBytes(secret))}\n";

	static Process? Start(params string[] arguments) => KeyTool.Start("security", arguments);

	static bool Wait(Process process) => KeyTool.Wait(process, Timeout);
}

/// <summary>Starts a keyring tool with its three streams redirected, and waits for it with a time limit.</summary>
internal static class KeyTool
{
	public static Process? Start(string tool, string[] arguments)
	{
		var start = new ProcessStartInfo(tool)
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true,
		};
		foreach (var argument in arguments)
			start.ArgumentList.Add(argument);
		return Process.Start(start);
	}

	public static bool Wait(Process process, TimeSpan timeout)
	{
		if (process.WaitForExit(timeout))
			return true;
		try
		{
			// The whole tree is killed so a stuck child doesn't outlive the timeout.
			process.Kill(entireProcessTree: true);
		}
		catch
		{
			// best-effort: it is about to be abandoned either way
		}
		return false;
	}
}
