using System;

namespace Veltaro.Device;

/// <summary>
/// HID++ 2.0 short requests: report id 0x11, fixed 0xFF device index, the feature index,
/// then byte 3 with the function id in the HIGH nibble and the software id in the low nibble,
/// followed by up to 16 parameter bytes.
/// </summary>
public static class HIDPPFrame
{
    public static byte[] Request(byte featureIndex, byte function, params byte[]? parameters)
    {
        var b = new byte[Wire.HidppLength];
        b[0] = Wire.ReportHIDPP;
        b[1] = Wire.DeviceIndex;
        b[2] = featureIndex;
        b[3] = FunctionByte(function);
        if (parameters is not null)
        {
            Array.Copy(parameters, 0, b, 4, Math.Min(16, parameters.Length));
        }

        return b;
    }

    public static byte FunctionByte(byte function) => (byte)((function & 0x0F) << 4 | Wire.SoftwareID);

    /// <summary>Names an HID++ 2.0 error code; unknown codes are shown in hex.</summary>
    public static string ErrorName(byte code) => code switch
    {
        0x01 => "UNKNOWN",
        0x02 => "INVALID_ARGUMENT",
        0x03 => "OUT_OF_RANGE",
        0x04 => "HW_ERROR",
        0x05 => "LOGITECH_INTERNAL",
        0x06 => "INVALID_FEATURE_INDEX",
        0x07 => "INVALID_FUNCTION_ID",
        0x08 => "BUSY",
        0x09 => "UNSUPPORTED",
        _ => $"code 0x{code:X2}",
    };
}
