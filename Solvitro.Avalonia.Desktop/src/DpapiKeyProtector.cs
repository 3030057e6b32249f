using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Solvitro.Core.Security;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Windows key protection via DPAPI (CurrentUser scope — the blob only unprotects
/// for the same Windows account on the same machine), with a fixed app-specific
/// entropy value.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiKeyProtector : IKeyProtector
{
	/// <summary>
	/// Changing this value makes every stored key fail to unprotect.
	/// </summary>
	static readonly byte[] Entropy = "Solvitro.ApiKey.v1"u8.ToArray();

	public string Protect(string plaintext)
		=> Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser));

	public string? Unprotect(string stored)
	{
		// Empty or whitespace input means nothing stored, and returns null without calling DPAPI.
		if (string.IsNullOrWhiteSpace(stored))
			return null;
		try
		{
			// A bad Base64 string, another account or another machine all land in the catch as
			// null.
			var clear = ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser);
			return Encoding.UTF8.GetString(clear);
		}
		catch
		{
			// corrupted store, or the account/machine changed
			return null;
		}
	}
}
