/*
 * Lists the direct child keys of the first quoted "branches" block in `app_info_print` text,
 * skipping any whose own object sets pwdrequired to 1. Brace depth keeps keys from nested objects
 * out of the list. Each branch object is matched and skipped whole after inspection. "public" is
 * moved to the front and the rest keep their source order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fenrania.Core.Steam
{
    /// <summary>Lists a depot's beta branches from `app_info_print` output. Password-locked branches excluded.</summary>
    public static class BranchParser
    {
        public static IReadOnlyList<string> PublicBranches(string appInfoPrintOutput)
        {
            int branchesIdx = appInfoPrintOutput.IndexOf("\"branches\"", StringComparison.OrdinalIgnoreCase);
            if (branchesIdx < 0) return Array.Empty<string>();
            // The first '{' after the key opens the block. If the key or the brace is missing, the
            // result is empty.
            int brace = appInfoPrintOutput.IndexOf('{', branchesIdx);
            if (brace < 0) return Array.Empty<string>();

            int len = appInfoPrintOutput.Length, depth = 0;
            List<string> names = new List<string>();
            // Starting at the opening brace makes depth 1 on the first pass, and the matching '}'
            // brings it back to 0 and ends the scan.
            for (int i = brace; i < len; i++)
            {
                char c = appInfoPrintOutput[i];
                if (c == '{') { depth++; continue; }
                if (c == '}') { depth--; if (depth == 0) break; continue; }
                // Only a quote at depth 1 starts a branch name. The object skip below keeps depth
                // at 1 between branches.
                if (c != '"' || depth != 1) continue;

                int nameStart = i + 1;
                int nameEnd = appInfoPrintOutput.IndexOf('"', nameStart);
                if (nameEnd < 0) break;
                string name = appInfoPrintOutput.Substring(nameStart, nameEnd - nameStart);

                int objBrace = appInfoPrintOutput.IndexOf('{', nameEnd);
                if (objBrace < 0) break;
                // A separate depth count finds the '}' that closes this branch's object, nested
                // objects included.
                int objDepth = 0, k = objBrace, objEnd = -1;
                for (; k < len; k++)
                {
                    if (appInfoPrintOutput[k] == '{') objDepth++;
                    else if (appInfoPrintOutput[k] == '}') { objDepth--; if (objDepth == 0) { objEnd = k; break; } }
                }
                // On unbalanced braces the scan stops and the names found so far are returned.
                if (objEnd < 0) break;

                string obj = appInfoPrintOutput.Substring(objBrace, objEnd + 1 - objBrace);
                // Whitespace between key and value may be tabs. A value of "0", or no pwdrequired
                // key at all, keeps the branch.
                if (!Regex.IsMatch(obj, "\"pwdrequired\"\\s+\"1\"", RegexOptions.IgnoreCase)) names.Add(name);
                // The loop's i++ resumes just past the branch object's closing brace.
                i = objEnd;
            }
            if (names.Count == 0) return names;
            // For example, ["beta","public","old"] becomes ["public","beta","old"]. The match is
            // case-sensitive.
            List<string> ordered = new List<string>(names.Count);
            if (names.Contains("public")) ordered.Add("public");
            ordered.AddRange(names.Where(x => x != "public"));
            return ordered;
        }
    }
}
