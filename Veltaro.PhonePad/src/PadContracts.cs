/*
 * Shared contracts for the phone pad. Two persistence interfaces have the same byte-blob Load/Save
 * shape. Enums cover touches, host states, render modes, tile kinds and message types.
 */
namespace Veltaro.PhonePad {

public interface IPadIdentityStore {
    byte[]? Load();
    void Save(byte[] blob);
}

public interface IPadTrustStorage {
    byte[]? Load();
    void Save(byte[] json);
}

public enum PadFocusTouch {
    None,
    Tap,
    Hold,
}

public enum PadHostStateKind {
    Ready,
    Starting,
    LicenseRequired,
    BetaExpired,
}

public enum PadRenderMode {
    Phone,
    Mac,
}

public enum PadTileKind {
    Pad3x3,
    Rect2x4,
}

/// <summary>
/// PadType is byte-backed, and its explicit values fall in three numbered groups (1–16, 32–42 and
/// 48–50). No member is zero, so a default PadType or a zero byte matches none of them.
/// </summary>
public enum PadType : byte {
    Hello = 1,
    Challenge = 2,
    Authenticate = 3,
    Ready = 4,
    Layout = 5,
    Frame = 6,
    Touch = 7,
    Heartbeat = 8,
    Disconnect = 9,
    Cancel = 10,
    Displayed = 11,
    HostState = 12,
    LayoutRequest = 13,
    RenderMode = 14,
    State = 15,
    Resync = 16,
    PairHello = 32,
    PairChallenge = 33,
    PairProof = 34,
    PairResult = 35,
    CodeHello = 36,
    CodeChallenge = 37,
    CodeReveal = 38,
    CodeResult = 39,
    RelayOffer = 40,
    RelayReply = 41,
    RelayRoute = 42,
    Approval = 48,
    AwayAnswer = 49,
    AwayAnswerResult = 50,
}

}
