namespace Veltaro.App;

/// <summary>
/// --headless: the host service with no UI, run by the host's own executable's Main (off Windows with its
/// stand-ins handed in). Ctrl+C stops it; --seconds N stops it after N seconds. Lines go to the console.
/// </summary>
internal static class HeadlessHost
{
    public static Task Run(string[] args) => global::Program.Main(args);
}
