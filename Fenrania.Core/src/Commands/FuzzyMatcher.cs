namespace Fenrania.Core.Commands;

/// <summary>
/// Scores how well a query matches a string. Higher is better; <c>null</c> means no match.
/// Matching is a case-insensitive subsequence test — every char of <paramref name="query"/> must
/// appear in order somewhere in <paramref name="title"/>. Within that, bonuses reward matches at
/// the start of a word and runs of consecutive matched characters, and a small penalty is subtracted
/// for every title character that is not covered by the query, so a tighter fit outranks a sprawling
/// one. An empty query matches everything with a score of 0.
/// </summary>
public static class FuzzyMatcher
{
    // Marks an unreachable state; half of int.MinValue so adding bonuses cannot overflow.
    private const int NegInf = int.MinValue / 2;

    // Base reward for every matched character — keeps a clean subsequence above a denser but broken one.
    private const int BaseCharScore = 1;

    // Awarded when a matched character starts a word — the title's first char, or one preceded by
    // a non-alphanumeric char — so "st" prefers "Start center" over the middle of a word.
    private const int WordStartBonus = 8;

    // Awarded when a matched character directly follows another matched character, rewarding
    // an unbroken run over scattered letters.
    private const int ContiguousBonus = 6;

    /// <summary>
    /// Scores how well <paramref name="query"/> matches <paramref name="title"/>, or returns
    /// <c>null</c> when it does not match at all. Higher is better; the best score is what matters,
    /// not its absolute value.
    /// The result is an O(|query| * |title|) dynamic program over "the best score using the first
    /// i query chars, whose last match is title position j".
    /// </summary>
    public static int? Score(string? query, string? title)
    {
        // Checked before the title so a null or empty query matches even a null title.
        if (string.IsNullOrEmpty(query))
            return 0;
        // A subsequence can never be longer than the title, so this exits early without running
        // the table.
        if (string.IsNullOrEmpty(title) || query.Length > title.Length)
            return null;

        int qLen = query.Length, tLen = title.Length;

        // dp[i][j]: best score using query[..i] with query[i-1] matched at title[j-1];
        //           NegInf when impossible. Rolling arrays — both rows start as "all impossible".
        var prev = new int[tLen];
        var cur = new int[tLen];
        Array.Fill(prev, NegInf);
        var best = new int[tLen];    // running max over best[..j] of the current row

        for (var i = 0; i < qLen; i++)
        {
            // The reused row still holds values from two query characters back and must be reset
            // to impossible.
            Array.Fill(cur, NegInf);
            var qc = char.ToLowerInvariant(query[i]);

            for (var j = 0; j < tLen; j++)
            {
                if (char.ToLowerInvariant(title[j]) != qc)
                    continue;

                var bonus = BaseCharScore + (IsWordStart(title, j) ? WordStartBonus : 0);
                int priorBest;
                // The first query character has no predecessor, so any matching column starts from
                // zero.
                if (i == 0)
                {
                    priorBest = 0;
                }
                else
                {
                    // Either the previous query char matched the immediately preceding title char
                    // (the contiguous run extends — prev[j - 1] is the best score with that previous
                    // char last at j - 1), or it matched at k <= j - 1 (a skipped gap — the best
                    // over all k <= j - 1 is exactly best[j - 1], rolled forward after the previous
                    // query char).

                    var contiguous = j > 0 && prev[j - 1] > NegInf ? prev[j - 1] + ContiguousBonus : NegInf;
                    // best[j - 1] still holds the previous row's running max here, because it is
                    // only overwritten after this column loop.
                    var skipped = j > 0 ? best[j - 1] : NegInf;
                    priorBest = Math.Max(contiguous, skipped);
                    if (priorBest <= NegInf)
                        continue; // this prefix of the query can't reach title position j
                }

                // Example: query "st" on "Start": 's' at 0 scores 1 + 8 = 9; 't' at 1 scores 1 + 9
                // + 6 = 16; final 16 - 3 = 13.
                cur[j] = bonus + priorBest;
            }

            // Roll best[j] = max(cur[0..j]) forward so the next query char finds, at each title
            // column, the best score over every strictly earlier last-match position.
            var running = NegInf;
            for (var j = 0; j < tLen; j++)
            {
                running = Math.Max(running, cur[j]);
                best[j] = running;
            }

            (prev, cur) = (cur, prev);
        }

        // The best score over every final column. The unmatched title characters are exactly
        // tLen - qLen, and subtracting them lets the tighter of two otherwise equal fits win.
        var final = best[tLen - 1];
        // Only reachable when the last query character never lands after a match of the earlier
        // ones.
        if (final <= NegInf)
            return null;

        // Subtracts one per unmatched title character, so the result can be negative for long
        // titles.
        return final - (tLen - qLen);
    }

    /// <summary>
    /// Any non-letter or non-digit, such as a space, hyphen or colon, begins a new word.
    /// </summary>
    private static bool IsWordStart(string title, int index) =>
        index == 0 || !char.IsLetterOrDigit(title[index - 1]);
}
