/*
 * Gives read-only access to external SQLite files through P/Invoke declarations bound to
 * winsqlite3. A module initializer installs a resolver that maps that name to a system SQLite
 * library when not on Windows. WithDatabase opens a file URI read-only, tries one or two open
 * modes, runs the caller's body on the open handle and closes it afterwards. Query and WithBlob
 * operate on that handle. The SqliteRow and SqliteBlob values they pass to callbacks wrap native
 * handles that are finalized or closed once the callback returns, so they are only usable inside
 * it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Veltaro.Sessions;

/// <summary>
/// The code binds Windows' own SQLite, winsqlite3.dll. Elsewhere that name is handed on to the
/// system's SQLite (Debian's libsqlite3.so.0), installed for this assembly before any call.
/// </summary>
public static class SqliteLibrary
{
    /// <summary>
    /// A module initializer runs before other code in the assembly, so the resolver is in place
    /// before any import here is first resolved.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Install() =>
        NativeLibrary.SetDllImportResolver(typeof(SqliteLibrary).Assembly, Resolve);

    /// <summary>
    /// A DllImport resolver other assemblies that bind winsqlite3 can install too; every other
    /// name falls through to the default probing.
    /// </summary>
    public static IntPtr Resolve(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        // On Windows, or for any other library name, zero is returned and the runtime's default
        // probing handles the name.
        if (OperatingSystem.IsWindows() || libraryName is not ("winsqlite3" or "winsqlite3.dll"))
            return IntPtr.Zero;
        // Candidates are tried in order and the first that loads wins. If none loads, zero falls
        // back to default probing for the original name.
        foreach (var name in new[] { "libsqlite3.so.0", "libsqlite3.so", "libsqlite3.dylib", "e_sqlite3" })
            if (NativeLibrary.TryLoad(name, assembly, searchPath, out var handle))
                return handle;
        return IntPtr.Zero;
    }
}

/// <summary>
/// Read-only open of an external SQLite file: never writes or creates it.
/// </summary>
public sealed class SqliteReadOnly
{
    private readonly IntPtr db;
    /// <summary>
    /// SQLite result codes SQLITE_OK, SQLITE_ROW and SQLITE_DONE.
    /// </summary>
    private const int Ok = 0, RowCode = 100, DoneCode = 101;
    /// <summary>
    /// SQLite open flags SQLITE_OPEN_READONLY and SQLITE_OPEN_URI.
    /// </summary>
    private const int OpenReadOnly = 1, OpenUri = 64;

    private SqliteReadOnly(IntPtr db) => this.db = db;

    internal IntPtr Handle => db;

    /// <summary>
    /// Returns null when the file is missing, the native library or entry point is missing, every
    /// open fails, or body returns null in every mode. The first non-null body result is returned.
    /// </summary>
    public static T WithDatabase<T>(string path, Func<SqliteReadOnly, T> body) where T : class
    {
        if (!System.IO.File.Exists(path)) return null;
        // Builds a file URI from the absolute path with forward slashes. For example, "C:\a b"
        // becomes "file:C:/a%20b".
        var uri = "file:" + Encode(System.IO.Path.GetFullPath(path).Replace('\\', '/'));
        var wal = System.IO.File.Exists(path + "-wal");
        // When a -wal file exists, readonly_shm mode is tried first and then plain ro. Otherwise
        // immutable=1 is used. A null result from body moves on to the next mode, so body can run
        // twice.
        foreach (var query in wal ? new[] { "mode=ro&readonly_shm=1", "mode=ro" } : new[] { "mode=ro&immutable=1" })
        {
            IntPtr handle;
            try
            {
                if (Native.sqlite3_open_v2(Utf8(uri + "?" + query), out handle, OpenReadOnly | OpenUri, IntPtr.Zero) !=
                    Ok || handle == IntPtr.Zero)
                {
                    // A failed open can still return a handle. Closing it releases it, and
                    // SQLite's close accepts a null handle.
                    Native.sqlite3_close(handle);
                    continue;
                }
            }
            catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
            {
                return null;
            }
            try
            {
                // Waits up to 250 ms on a locked database before a call returns busy.
                Native.sqlite3_busy_timeout(handle, 250);
                var result = body(new SqliteReadOnly(handle));
                if (result is not null) return result;
            }
            finally
            {
                // The handle is closed even if body throws, so the SqliteReadOnly passed to body
                // must not be kept after it returns.
                Native.sqlite3_close(handle);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns false if preparing fails or stepping stops with anything other than SQLITE_DONE.
    /// Rows delivered before an error have still been passed to the callback.
    /// </summary>
    public bool Query(string sql, System.Collections.Generic.IReadOnlyList<string> binds, Action<SqliteRow> row)
    {
        if (Native.sqlite3_prepare_v2(db, Utf8(sql), -1, out var stmt, IntPtr.Zero) != Ok || stmt == IntPtr.Zero)
            return false;
        try
        {
            for (var i = 0; i < binds.Count; i++)
            {
                // SQLite parameter indices start at 1, so binds[0] fills ?1. The byte count
                // excludes any terminator.
                var value = Encoding.UTF8.GetBytes(binds[i]);
                Native.sqlite3_bind_text(stmt, i + 1, value, value.Length, new IntPtr(-1)); // SQLITE_TRANSIENT
            }
            int step;
            while ((step = Native.sqlite3_step(stmt)) == RowCode)
                row(new SqliteRow(stmt));
            return step == DoneCode;
        }
        finally
        {
            // The statement is finalized even when the row callback throws.
            Native.sqlite3_finalize(stmt);
        }
    }

    public bool Query(string sql, Action<SqliteRow> row) => Query(sql, Array.Empty<string>(), row);

    /// <summary>Column names of a table, for optional-column detection.</summary>
    public System.Collections.Generic.HashSet<string> Columns(string table)
    {
        var output = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        // Column 1 of table_info is the column name. Embedded quotes are doubled so the name stays
        // one quoted identifier, and a null table becomes an empty name. An unknown table yields
        // an empty set.
        Query("PRAGMA table_info(\"" + (table ?? "").Replace("\"", "\"\"") + "\")", r => { if (r.Text(1) is { } name) output.Add(name); });
        return output;
    }

    private static string Encode(string path)
    {
        var output = new StringBuilder();
        // Each UTF-8 byte is checked on its own. Bytes outside the allowed ASCII set, including
        // '?', '#', '%' and space, become %XX, so "é" turns into "%C3%A9".
        foreach (var b in Encoding.UTF8.GetBytes(path))
        {
            char c = (char)b;
            if (c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
                or '-' or '_' or '.' or '~' or '/' or ':' or '!' or '$' or '&' or '\'' or '(' or ')'
                or '*' or '+' or ',' or ';' or '=' or '@')
                output.Append(c);
            else
                output.Append('%').Append(b.ToString("X2"));
        }
        return output.ToString();
    }

    /// <summary>
    /// The native API reads zero-terminated strings, so a NUL is appended.
    /// </summary>
    private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s + "\0");

    internal static class Native
    {
        /// <summary>
        /// Every import names winsqlite3.dll. On other systems the installed resolver supplies the
        /// actual library.
        /// </summary>
        private const string Lib = "winsqlite3.dll";

        [DllImport(Lib)] public static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
        [DllImport(Lib)] public static extern int sqlite3_close(IntPtr db);
        [DllImport(Lib)] public static extern int sqlite3_busy_timeout(IntPtr db, int ms);
        [DllImport(Lib)] public static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int bytes, out IntPtr stmt, IntPtr tail);
        [DllImport(Lib)] public static extern int sqlite3_bind_text(IntPtr stmt, int index, byte[] value, int bytes, IntPtr destructor);
        [DllImport(Lib)] public static extern int sqlite3_step(IntPtr stmt);
        [DllImport(Lib)] public static extern int sqlite3_finalize(IntPtr stmt);
        [DllImport(Lib)] public static extern int sqlite3_column_type(IntPtr stmt, int index);
        [DllImport(Lib)] public static extern IntPtr sqlite3_column_text(IntPtr stmt, int index);
        [DllImport(Lib)] public static extern int sqlite3_column_bytes(IntPtr stmt, int index);
        [DllImport(Lib)] public static extern double sqlite3_column_double(IntPtr stmt, int index);
        [DllImport(Lib)] public static extern long sqlite3_column_int64(IntPtr stmt, int index);
        [DllImport(Lib)] public static extern IntPtr sqlite3_column_blob(IntPtr stmt, int index);
    }
}

public readonly struct SqliteRow
{
    private readonly IntPtr stmt;
    /// <summary>
    /// SQLITE_NULL column type code.
    /// </summary>
    private const int NullType = 5;

    internal SqliteRow(IntPtr stmt) => this.stmt = stmt;

    public bool IsNull(int i) => SqliteReadOnly.Native.sqlite3_column_type(stmt, i) == NullType;

    public string Text(int i)
    {
        if (IsNull(i)) return null;
        var ptr = SqliteReadOnly.Native.sqlite3_column_text(stmt, i);
        if (ptr == IntPtr.Zero) return null;
        // The byte count is read after the text pointer, so it matches the UTF-8 text that was
        // returned.
        var length = SqliteReadOnly.Native.sqlite3_column_bytes(stmt, i);
        return Marshal.PtrToStringUTF8(ptr, length);
    }

    public double? Double(int i) => IsNull(i) ? null : SqliteReadOnly.Native.sqlite3_column_double(stmt, i);
    public long? Long(int i) => IsNull(i) ? null : SqliteReadOnly.Native.sqlite3_column_int64(stmt, i);

    public byte[] Blob(int i)
    {
        if (IsNull(i)) return null;
        var ptr = SqliteReadOnly.Native.sqlite3_column_blob(stmt, i);
        var length = SqliteReadOnly.Native.sqlite3_column_bytes(stmt, i);
        // A zero-length blob gives an empty array, while SQL NULL gives null.
        if (ptr == IntPtr.Zero || length <= 0) return Array.Empty<byte>();
        var bytes = new byte[length];
        Marshal.Copy(ptr, bytes, 0, length);
        return bytes;
    }

    /// <summary>Unix milliseconds into a date.</summary>
    public DateTimeOffset? MillisDate(int i)
    {
        var millis = Double(i);
        // Null, zero and negative values give null. Fractions are kept, so 1500.5 becomes 1.5005 s
        // after the Unix epoch.
        if (millis is null or <= 0) return null;
        return DateTimeOffset.FromUnixTimeMilliseconds(0).AddMilliseconds(millis.Value);
    }
}

/// <summary>
/// A random-access, read-only view over one inline SQLite blob.
/// </summary>
public sealed class SqliteBlob
{
    private readonly IntPtr blob;
    /// <summary>
    /// One-byte buffer reused by every ReadByte call.
    /// </summary>
    private readonly byte[] one = new byte[1];

    internal SqliteBlob(IntPtr blob, int length)
    {
        this.blob = blob;
        Length = length;
    }

    public int Length { get; }

    public byte? ReadByte(int offset)
    {
        if (offset < 0 || offset >= Length) return null;
        // An out-of-range offset or a failed native read gives null.
        return SqliteBlob.Native.sqlite3_blob_read(blob, one, 1, offset) == 0 ? one[0] : null;
    }

    public byte[] ReadRange(int offset, int count)
    {
        // Comparing count with Length - offset avoids overflow in offset + count. For example,
        // with Length 10, offset 8 and count 3, 3 > 2 gives null.
        if (offset < 0 || count < 0 || count > Length - offset) return null;
        var bytes = new byte[count];
        // A zero count returns an empty array without a native call.
        if (count == 0) return bytes;
        return SqliteBlob.Native.sqlite3_blob_read(blob, bytes, count, offset) == 0 ? bytes : null;
    }

    internal static class Native
    {
        private const string Lib = "winsqlite3.dll";
        [DllImport(Lib)] public static extern int sqlite3_blob_open(IntPtr db, byte[] database, byte[] table,
            byte[] column, long row, int flags, out IntPtr blob);
        [DllImport(Lib)] public static extern int sqlite3_blob_bytes(IntPtr blob);
        [DllImport(Lib)] public static extern int sqlite3_blob_read(IntPtr blob, byte[] buffer, int count, int offset);
        [DllImport(Lib)] public static extern int sqlite3_blob_close(IntPtr blob);
    }
}

public static class SqliteBlobExtensions
{
    /// <summary>
    /// Opens the blob of one row in the "main" database with flags 0, which is read-only. Returns
    /// false if the open fails. The blob is closed after body, so the SqliteBlob is invalid once
    /// body returns.
    /// </summary>
    public static bool WithBlob(this SqliteReadOnly db, string table, string column, long rowID, Action<SqliteBlob> body)
    {
        if (SqliteBlob.Native.sqlite3_blob_open(db.Handle, "main".u8(), table.u8(), column.u8(), rowID, 0,
                out var blob) != 0 || blob == IntPtr.Zero)
        {
            if (blob != IntPtr.Zero) SqliteBlob.Native.sqlite3_blob_close(blob);
            return false;
        }
        try { body(new SqliteBlob(blob, SqliteBlob.Native.sqlite3_blob_bytes(blob))); }
        finally { SqliteBlob.Native.sqlite3_blob_close(blob); }
        return true;
    }

    /// <summary>
    /// NUL-terminated UTF-8 for native string arguments.
    /// </summary>
    internal static byte[] u8(this string s) => System.Text.Encoding.UTF8.GetBytes(s + "\0");
}
