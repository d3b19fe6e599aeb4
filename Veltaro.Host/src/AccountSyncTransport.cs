/*
 * Routes each sync read, write or delete through the account: it first links this sync code's
 * cipher id and auth to the account, then builds a fresh inner transport from the account token
 * and forwards the call.
 */
namespace Veltaro.Host;


/// <summary>The account-backed sync transport.</summary>
public sealed class AccountSyncTransport : ISyncTransport {
    private readonly SyncCode code;
    private readonly SyncCipher cipher;
    private readonly AccountController account;
    private readonly Func<SyncCode, string, ISyncTransport> factory;

    public AccountSyncTransport(SyncCode code, AccountController account,
        Func<SyncCode, string, ISyncTransport> factory = null) {
        this.code = code;
        this.account = account;
        cipher = new SyncCipher(code);
        // Without a supplied factory, calls go to a ServerTransport for the account service using
        // the current token.
        this.factory = factory ?? ((SyncCode syncCode, string token) =>
            new ServerTransport(syncCode, "https://account.example", token));
    }

    private async Task<ISyncTransport> Authorized() {
        await account.LinkSync(cipher.Id, cipher.Auth).ConfigureAwait(false);
        // The token is read only after LinkSync completes; with no token, the operation fails as
        // unavailable before any inner transport exists.
        string token = account.Token ?? throw AccountException.Unavailable();
        return factory(code, token);
    }

    public async Task<SyncSnapshot> Read(string version) =>
        await (await Authorized().ConfigureAwait(false)).Read(version).ConfigureAwait(false);

    public async Task<SyncSnapshot> Write(SyncDocument document, string version) =>
        await (await Authorized().ConfigureAwait(false)).Write(document, version).ConfigureAwait(false);

    public async Task Delete(string version) =>
        await (await Authorized().ConfigureAwait(false)).Delete(version).ConfigureAwait(false);
}
