/*
 * Keeps this Mac's ID and its approved phones as one JSON document in an IPadTrustStorage, and
 * answers authorization lookups from it. The constructor either loads and validates the stored
 * document against the given fingerprint or creates a fresh Mac ID and saves it at once. Approve
 * and Unpair each build a new Document, persist it, and only then swap it in, so a Save that
 * throws leaves the in-memory state unchanged. Phone reads from whichever document is current.
 */
namespace Veltaro.PhonePad;

public sealed class LocalTrustStore : IPadAuthorizer
{
    private readonly IPadTrustStorage storage;
    private readonly string fingerprint;
    /// <summary>
    /// Replaced as a whole on each change instead of edited, so a list obtained earlier through
    /// Records keeps its old contents.
    /// </summary>
    private Document document;

    public string MacID => document.MacID;
    public IReadOnlyList<TrustRecord> Records => document.Records;

    // Trusted paired phones must reconnect whenever the bridge runs; disabling the server is the global
    // revocation boundary, so trust itself has no local supersession window.
    public DateTimeOffset? ValidUntil => null;
    public bool HasPersistentApproval => true;

    public LocalTrustStore(IPadTrustStorage storage, string fingerprint)
    {
        this.storage = storage;
        this.fingerprint = fingerprint;
        var bytes = storage.Load();
        if (bytes != null)
        {
            document = Decode(bytes);
            // One bad record rejects the whole file. Because each record must carry the current
            // fingerprint, a different fingerprint makes an existing file fail to load. Duplicates
            // are found by count: three records with only two distinct phone IDs fail.
            if (!LocalPairing.IsCanonicalID(document.MacID) ||
                document.Records.Select(record => record.PhoneID).Distinct().Count() != document.Records.Count ||
                document.Records.Any(record =>
                    record.MacID != document.MacID ||
                    record.Fingerprint != fingerprint ||
                    record.Version != 1 ||
                    !LocalPairing.IsCanonicalID(record.PhoneID) ||
                    record.PublicKey.Length != 32))
            {
                throw new PadException(PadFailureKind.Persistence);
            }
        }
        else
        {
            // The "d" format gives the lowercase, hyphenated 36-character form; saving it now
            // keeps the same Mac ID across restarts.
            document = new Document { MacID = Guid.NewGuid().ToString("d") };
            Persist(document);
        }
    }

    public AuthorizedPhone? Phone(string id)
    {
        // Phone IDs are unique, enforced by the constructor check and by Approve replacing any
        // earlier record, so the first match is the only one.
        var record = document.Records.FirstOrDefault(r => r.PhoneID == id);
        return record == null ? null : new AuthorizedPhone(record.PhoneID, record.Label, record.PublicKey);
    }

    public void RequestRefresh(string reason)
    {
        // Fail closed and retain a still-matching record; persistent approval is removed only by revocation.
    }

    public void Approve(string phoneID, string label, byte[] publicKey)
    {
        // The label limit counts UTF-8 bytes, not characters: an empty label is 0 bytes and fails,
        // and 22 three-byte characters make 66 bytes and fail too.
        if (!LocalPairing.IsCanonicalID(phoneID) ||
            System.Text.Encoding.UTF8.GetByteCount(label) is < 1 or > 64 ||
            publicKey.Length != 32)
        {
            throw new PadException(PadFailureKind.ProtocolViolation);
        }
        var existing = document.Records.FirstOrDefault(record => record.PhoneID == phoneID);
        // Re-approving a known phone is allowed only with the same key; the label may change, and
        // the record moves to the end of the list.
        if (existing != null && !existing.PublicKey.AsSpan().SequenceEqual(publicKey))
        {
            throw new PadException(PadFailureKind.ProtocolViolation);
        }
        var next = new Document
        {
            MacID = document.MacID,
            Records = document.Records.Where(record => record.PhoneID != phoneID).ToList()
        };
        // Every new record is stamped with the current Mac ID, this store's fingerprint and
        // version 1, matching the constructor's checks.
        next.Records.Add(new TrustRecord(document.MacID, fingerprint, phoneID, label, publicKey, 1));
        Persist(next);
        document = next;
    }

    /// <summary>
    /// An unknown phone ID still rewrites storage with the unchanged records.
    /// </summary>
    public void Unpair(string phoneID)
    {
        var next = new Document
        {
            MacID = document.MacID,
            Records = document.Records.Where(record => record.PhoneID != phoneID).ToList()
        };
        Persist(next);
        document = next;
    }

    private void Persist(Document next)
    {
        var records = new JArr();
        foreach (var record in next.Records)
        {
            records.Add(J.O(
                ("macID", J.S(record.MacID)),
                ("fingerprint", J.S(record.Fingerprint)),
                ("phoneID", J.S(record.PhoneID)),
                ("label", J.S(record.Label)),
                ("publicKey", J.S(Convert.ToBase64String(record.PublicKey))),
                ("version", J.N((ulong)record.Version))
            ));
        }
        var data = PadJson.WriteInFieldOrder(J.O(
            ("macID", J.S(next.MacID)),
            ("records", records)
        ));
        storage.Save(data);
    }

    private static Document Decode(byte[] json)
    {
        // Only shape and types are checked here; ID, fingerprint and key-length rules are left to
        // the constructor. Malformed JSON, bad base64 and null arguments are turned into a
        // Persistence failure; other exceptions pass through.
        try
        {
            if (PadJson.Parse(json) is not JObj root || root.Get("macID") is not JStr mac ||
                root.Get("records") is not JArr records)
            {
                throw new PadException(PadFailureKind.Persistence);
            }
            var document = new Document { MacID = mac.Value };
            foreach (var item in records.Items)
            {
                if (item is not JObj record ||
                    record.Get("macID") is not JStr recordMac ||
                    record.Get("fingerprint") is not JStr fingerprint ||
                    record.Get("phoneID") is not JStr phoneID ||
                    record.Get("label") is not JStr label ||
                    record.Get("publicKey") is not JStr encoded ||
                    PadJson.Number(record.Get("version")) is not ulong version)
                {
                    throw new PadException(PadFailureKind.Persistence);
                }
                // Invalid base64 raises FormatException, which the catch below converts.
                var bytes = Convert.FromBase64String(encoded.Value);
                document.Records.Add(new TrustRecord(
                    recordMac.Value, fingerprint.Value, phoneID.Value, label.Value, bytes, (int)version));
            }
            return document;
        }
        catch (Exception error) when (error is JsonFormatException or FormatException or ArgumentNullException)
        {
            throw new PadException(PadFailureKind.Persistence);
        }
    }

    /// <summary>
    /// One approved phone, with the pairing context it was stored under; loaded records must have
    /// Version 1.
    /// </summary>
    public sealed record TrustRecord(
        string MacID, string Fingerprint, string PhoneID, string Label, byte[] PublicKey, int Version);

    private sealed class Document
    {
        public string MacID = "";
        public List<TrustRecord> Records = new();
    }
}
