/*
 * Declares the load and save contract for the account credential, and the licence notices an
 * account can show.
 */
using System.Security.Cryptography;
namespace Veltaro.Host;

/// <summary>Where the account credential sits.</summary>
public interface IAccountCredentialStore
{
    AccountCredential Load();
    void Save(AccountCredential credential);
}

public enum AccountLicenceNotice { Checking, Activated, NoLicence, Unavailable, RateLimited, Reconnect, AutomaticOff }
