/*
 * Turns a game name and a company name into normalised hints, then tests folder names against
 * them. Norm lower-cases text and keeps only letters and digits, and both sides pass through it,
 * so spacing and punctuation never matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenrania.Core.Install;

/// <summary>
/// Oyun adıyla klasör eşlemesi yapılır.
/// </summary>
public static class GameNameMatcher
{
    /// <summary>Oyun adı, kelime önekleri ve firma adından normalize edilmiş ipuçları.</summary>
    public static IReadOnlyList<string> HintsFor(string gameName, string company)
    {
        var hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            string normalised = Norm(s);
            if (normalised.Length >= 3) hints.Add(normalised);
        }
        Add(gameName); Add(company);
        // Kelime öneklerini dene: tam ad → kısalan oyun adı.
        string[] words = gameName.Split(new[] { ' ', '-', '_', ':' }, StringSplitOptions.RemoveEmptyEntries);
        // Adds the full name, then each shorter word prefix. For example, "Star Wars: Empire"
        // yields "starwarsempire", "starwars" and "star". The HashSet drops the duplicate of the
        // full name.
        for (int i = words.Length; i >= 1; i--)
            Add(string.Join(" ", words.Take(i)));
        return hints.ToList();
    }

    public static bool Matches(string folderName, IReadOnlyList<string> hints)
    {
        string folder = Norm(folderName);
        if (folder.Length < 3) return false;
        // Any hint can match exactly. A hint of six or more characters also matches when either
        // string contains the other, so the hint "starwars" matches the folder "StarWarsServer"
        // and also the folder "wars".
        return hints.Any(h => folder == h || (h.Length >= 6 && (folder.Contains(h) || h.Contains(folder))));
    }

    private static string Norm(string s) =>
        new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
