/*
 * Checks AccountPhones, the list of phones bound to an account owner, against in-memory storage
 * and a fetch delegate the test controls. One test confirms a phone, then builds a second instance
 * on the same two stores whose fetch returns Unavailable, so the phone and its confirmation can
 * only come from what the first instance stored. The other makes the first fetch throw and checks
 * that a later Refresh fetches again and returns the phones.
 */
using Veltaro.PhonePad;
using Xunit;

namespace Veltaro.Tests.PhonePad;

public class AccountPhonesTests
{
    [Fact]
    public async Task ApprovedPhoneSurvivesSaveAndReload()
    {
        // Two separate stores: one for the fetched phone list, one for the confirmed phones.
        var list = new MemoryPadPhonesStorage();
        var pins = new MemoryPadPhonesStorage();
        var key = RandomKey();
        // Label and app version are left null, as the account server may send them.
        var phone = new AccountPhone(Guid.NewGuid().ToString("D"), null, "ios", key, null);
        var first = new AccountPhones(() => Task.FromResult<AccountPhonesFetch>(
                new AccountPhonesFetch.Phones(new[] { phone }, DateTimeOffset.UtcNow, null)),
            list, confirmedStorage: pins);
        // The owner is bound before any refresh.
        first.Bind("owner-1");
        await first.Refresh();
        // Confirming with the same key the server listed must succeed.
        Assert.True(first.Confirm(phone.Id, key));

        var reloaded = new AccountPhones(() => Task.FromResult<AccountPhonesFetch>(new AccountPhonesFetch.Unavailable()),
            list, confirmedStorage: pins);
        reloaded.Bind("owner-1");

        // The confirmed store written by the first instance must read back without error.
        Assert.False(reloaded.IsConfirmedStoreUnreadable);
        Assert.Equal(phone.Id, reloaded.Phone(phone.Id)?.Id);
        Assert.Contains(phone.Id, reloaded.ConfirmedIds);
    }

    [Fact]
    public async Task RefreshFetchesAgainAfterAFetchThrew()
    {
        var phone = new AccountPhone(Guid.NewGuid().ToString("D"), null, "ios", RandomKey(), null);
        var calls = 0;
        // The first call throws inside the delegate itself, before any task exists; later calls
        // return the phone list.
        var phones = new AccountPhones(() => ++calls == 1
            ? throw new HttpRequestException("offline")
            : Task.FromResult<AccountPhonesFetch>(new AccountPhonesFetch.Phones(new[] { phone }, DateTimeOffset.UtcNow, null)));
        phones.Bind("owner-1");

        // The exception from the first fetch reaches the caller of Refresh.
        await Assert.ThrowsAsync<HttpRequestException>(phones.Refresh);

        // The failed attempt must not block the next one: this Refresh calls the fetch again and
        // returns its result.
        Assert.IsType<AccountPhonesFetch.Phones>(await phones.Refresh());
    }

    private static byte[] RandomKey()
    {
        var key = new byte[32];
        Random.Shared.NextBytes(key);
        return key;
    }
}
