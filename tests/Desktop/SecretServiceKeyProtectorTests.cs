/*
 * Checks SecretServiceKeyProtector against a running Secret Service. A protected key must not
 * appear in its stored form, and it must open again in the same protector and in a new one. A blob
 * sealed under an unrelated master key must open to null.
 */
using System.Runtime.Versioning;
using Solvitro.Avalonia.Desktop.Platform;

namespace Solvitro.Tests.Desktop;

/// <summary>Against the Secret Service (gnome-keyring) that .ci/hosts.sh starts on the session bus.</summary>
[Platform("Linux"), SupportedOSPlatform("linux")]
public class SecretServiceKeyProtectorTests
{
	[Test]
	public void ProtectedKey_OpensAgain_AlsoInAFreshProtector()
	{
		var protector = new SecretServiceKeyProtector();
		var stored = protector.Protect("sk-test-123");

		Assert.That(stored, Does.Not.Contain("sk-test"));
		Assert.That(protector.Unprotect(stored), Is.EqualTo("sk-test-123"));
		Assert.That(new SecretServiceKeyProtector().Unprotect(stored), Is.EqualTo("sk-test-123"));
	}

	[Test]
	public void BlobSealedUnderAnotherKey_IsNull()
	{
		var protector = new SecretServiceKeyProtector();
		protector.Protect("make sure the master key exists");
		var foreign = MasterKeyEnvelope.Seal(MasterKeyEnvelope.NewMasterKey(), "sk-other");

		Assert.That(protector.Unprotect(foreign), Is.Null);
	}
}
