namespace Solvitro.Core.Security;

/// <summary>
/// Encrypts secrets so they are not stored in plaintext in the app's data folder. The concrete
/// mechanism is hidden behind this interface.
/// </summary>
public interface IKeyProtector
{
    /// <summary>
    /// The result is what gets stored; only Unprotect reads it back.
    /// </summary>
    string Protect(string plaintext);

    /// <summary>Undoes <see cref="Protect"/>.</summary>
    string? Unprotect(string stored);
}
