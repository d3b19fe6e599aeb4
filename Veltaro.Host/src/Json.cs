using System.Text.Json;

namespace Veltaro.Host;

/// <summary>The two serializer settings the host writes JSON with.</summary>
public static class Json
{
    /// <summary>Compact output, for signed, hashed and sent bodies.</summary>
    public static readonly JsonSerializerOptions NoSpaces = new() { WriteIndented = false };

    /// <summary>Indented output, for files a person may open.</summary>
    public static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}
