using System;

namespace Veltaro.PhonePad;

public sealed partial class AccountPhones
{
  /// <summary>The inverse of <see cref="SerializeConfirmed"/>: version 1, the owner (or null),
  /// the confirmed and denied pins and the notice flag. Null for anything malformed, so one bad
  /// pin never loads a partial store.</summary>
  private static ConfirmedState? DecodeConfirmed(byte[] json)
  {
    try
    {
      if (PadJson.Parse(json) is not JObj obj) return null;
      if (obj.Get("version") is not JNum version || PadJson.Number(version) != 1) return null;
      var state = new ConfirmedState();
      switch (obj.Get("owner"))
      {
        case JStr ownerValue: state.Owner = ownerValue.Value; break;
        case JNull or null: break;
        default: return null;
      }
      if (obj.Get("noticePending") is not JBool notice) return null;
      state.NoticePending = notice.Value;
      if (obj.Get("confirmed") is not JArr confirmedList || obj.Get("denied") is not JArr deniedList) return null;
      foreach (var value in confirmedList.Items)
      {
        if (value is not JObj row || row.Get("id") is not JStr id || row.Get("publicKey") is not JStr key
          || PadJson.Number(row.Get("confirmedAtMs") ?? JNull.Value) is not { } at || row.Get("source") is not JStr source) return null;
        state.Confirmed.Add(new ConfirmedPin { Id = id.Value, PublicKey = Convert.FromBase64String(key.Value), ConfirmedAtMs = (long)at, Source = source.Value });
      }
      foreach (var value in deniedList.Items)
      {
        if (value is not JObj row || row.Get("id") is not JStr id || row.Get("publicKey") is not JStr key
          || PadJson.Number(row.Get("deniedAtMs") ?? JNull.Value) is not { } at) return null;
        state.Denied.Add(new DeniedPin { Id = id.Value, PublicKey = Convert.FromBase64String(key.Value), DeniedAtMs = (long)at });
      }
      return state;
    }
    // A bad base64 key is a FormatException, like a JSON error.
    catch (Exception exc) when (exc is JsonFormatException or FormatException) { return null; }
  }
}
