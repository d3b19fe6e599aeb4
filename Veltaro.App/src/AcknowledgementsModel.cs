/*
 * Gathers license notices from the application folder as name/body pairs. The first candidate
 * notice file found gets the libjpeg-turbo name, then each .txt or .md file in Fonts follows in
 * ordinal filename order. If nothing is found, one placeholder entry is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Veltaro.App;

public static class AcknowledgementsModel
{
    public const string LibjpegName = "libjpeg-turbo";
    public const string EmptyNotice = "The notices ship inside Veltaro (the application folder).";

    public static IReadOnlyList<(string Name, string Body)> Notices(string baseDirectory)
    {
        var items = new List<(string, string)>();
        foreach (var p in new[] { Path.Combine(baseDirectory, "THIRD-PARTY-NOTICES.txt"), Path.Combine(baseDirectory, "licenses", "libjpeg-turbo-LICENSE.md") })
        {
            // The break stops after the first existing candidate, so THIRD-PARTY-NOTICES.txt wins
            // over the licenses file.
            if (File.Exists(p)) { items.Add((LibjpegName, File.ReadAllText(p))); break; }
        }
        var fontsDir = Path.Combine(baseDirectory, "Fonts");
        if (Directory.Exists(fontsDir))
        {
            foreach (var f in Directory.GetFiles(fontsDir).OrderBy(Path.GetFileName, StringComparer.Ordinal))
            {
                // Lowercasing makes the check case-insensitive, so "OFL.TXT" also matches.
                if (Path.GetExtension(f).ToLowerInvariant() is ".txt" or ".md")
                    items.Add((Path.GetFileName(f), File.ReadAllText(f)));
            }
        }
        if (items.Count == 0) items.Add(("Notices", EmptyNotice));
        return items;
    }
}
