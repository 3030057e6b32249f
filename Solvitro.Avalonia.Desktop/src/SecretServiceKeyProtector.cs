using System.Diagnostics;
using System.Runtime.Versioning;
using Solvitro.Core.Security;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Linux key protection: a random master key kept in the login keyring through the Secret
/// Service (GNOME Keyring, KWallet, KeePassXC) with libsecret's <c>secret-tool</c>, and values
/// sealed by <see cref="MasterKeyEnvelope"/>. The master key is read once and then kept in memory.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class SecretServiceKeyProtector : IKeyProtector
{
	// Changing either name orphans the master key already in the keyring.
	const string Service = "solvitro";
	const string Account = "master-v1";

	/// <summary>Stays null until found or created, so a locked keyring is asked again next time.</summary>
	byte[]? _master;

	public string Protect(string plaintext)
		=> MasterKeyEnvelope.Seal(LoadMaster() ?? CreateMaster(), plaintext);

	public string? Unprotect(string stored)
	{
		// An unparseable value is null before the keyring is consulted.
		var body = MasterKeyEnvelope.Parse(stored);
		if (body is null)
			return null;
		var master = LoadMaster();
		return master is null ? null : MasterKeyEnvelope.Open(master, body);
	}

	byte[]? LoadMaster()
		=> _master ??= MasterKeyEnvelope.DecodeMasterKey(SecretTool.Lookup(Service, Account));

	byte[] CreateMaster()
	{
		var master = MasterKeyEnvelope.NewMasterKey();
		if (!SecretTool.Store(Service, Account, MasterKeyEnvelope.EncodeMasterKey(master)))
		{
			throw new PlatformNotSupportedException("Couldn't store the key in the system keyring, so it wasn't saved — the keyring may be locked, or no Secret Service (GNOME Keyring, KWallet, KeePassXC) is running. Until that's sorted, set the ANTHROPIC_API_KEY or OPENAI_API_KEY environment variable instead and start Solvitro from a terminal that has it; Solvitro reads those directly.");
		}
		// Cached only after a confirmed write, so a failed store leaves nothing in memory.
		return _master = master;
	}
}

/// <summary>
/// Runs libsecret's <c>secret-tool</c>. A secret never goes on its command line: it is written
/// to the tool's stdin.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class SecretTool
{
	static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

	/// <summary>The stored secret, or null: no entry, a locked keyring, no service or no tool.</summary>
	public static string? Lookup(string service, string account)
	{
		try
		{
			using var tool = Start("lookup", "service", service, "account", account);
			if (tool is null)
				return null;
			tool.StandardInput.Close();
			// Stdout is read while waiting, so a tool stalled on a prompt still meets the timeout.
			var stdout = tool.StandardOutput.ReadToEndAsync();
			if (!Wait(tool) || tool.ExitCode is not 0)
				return null;
			var line = stdout.Result.TrimEnd('\r', '\n');
			return line.Length > 0 ? line : null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>Stores (or replaces) the item; succeeds when reading it back returns what was stored.</summary>
	public static bool Store(string service, string account, string secret)
	{
		try
		{
			using var tool = Start("store", "--label=Solvitro", "service", service, "account", account);
			if (tool is null)
				return false;
			tool.StandardInput.Write(secret);
			tool.StandardInput.Close();
			_ = tool.StandardOutput.ReadToEndAsync(); // drained while waiting
			if (!Wait(tool))
				return false;
		}
		catch
		{
			return false;
		}
		return Lookup(service, account) == secret;
	}

	static Process? Start(params string[] arguments) => KeyTool.Start("secret-tool", arguments);

	static bool Wait(Process process) => KeyTool.Wait(process, Timeout);
}
