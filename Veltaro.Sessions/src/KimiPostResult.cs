using System.Net.Http.Json;
using System.Text.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.IO.Pipes;
using SkiaSharp;

namespace Veltaro.Sessions;

/// <summary>Result of posting a keypad answer to a Kimi server.</summary>
public sealed record KimiPostResult(KimiServerEnvelopeCode Code, int HTTPStatus, string Outcome = "");
