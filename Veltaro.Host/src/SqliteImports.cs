using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>
/// winsqlite3 is Windows' own SQLite. The host's own imports of it go through Sessions' resolver,
/// which hands the name on to the served SQLite on other systems.
/// </summary>
internal static class SqliteImports
{
    [ModuleInitializer]
    internal static void Install() => NativeLibrary.SetDllImportResolver(typeof(SqliteImports).Assembly, SqliteLibrary.Resolve);
}
