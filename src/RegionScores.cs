/*
 * Turns each player's raw report into a region-to-ping map, then merges all maps into one Row per
 * region and sorts them. Best builds on Rank, and Rank calls Parse on each report, so every report
 * passes the same filters before it is counted.
 */
using System.Collections.Generic;

// Ping logic: parsing a player's region ping report and ranking the
// regions across the team.
public static class RegionScores
{
    // Parses a player's ping report, "code=ms;code=ms", into
    // code -> ms. Throws away anything a player could have set by hand:
    // oversize reports, non-region codes, non-numeric or out-of-range pings.
    public static Dictionary<string, int> Parse(string report)
    {
        var result = new Dictionary<string, int>();
        // A null, empty or oversize report gives an empty map, which Rank skips as a
        // non-participant.
        if (string.IsNullOrEmpty(report) || report.Length > 2048)
            return result;

        foreach (string pair in report.Split(';'))
        {
            string[] parts = pair.Split('=');
            // A pair like "eu=5=6" gives three parts and is dropped, as is the empty piece left by
            // a trailing semicolon.
            if (parts.Length != 2 || parts[0].Length < 1 || parts[0].Length > 20)
                continue;

            if (!int.TryParse(parts[1], out int ping) || ping < 1 || ping > 9999)
                continue;

            bool safe = true;
            foreach (char c in parts[0])
            {
                // Only lowercase ASCII letters, digits and hyphens pass, so "EU" is rejected.
                if (!(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '-')
                    safe = false;
            }
            if (safe)
                result[parts[0]] = ping; // duplicates: last one wins
        }
        return result;
    }

    /// <summary>
    /// Count can rise by at most one per player, because Parse keeps one entry per code.
    /// </summary>
    public sealed class Row
    {
        public string Code;
        public int Count;
        public int Sum;
        public int Max;
    }

    // Combines every player's parsed report per region (reports with no
    // pings are skipped). Ranked by most players who measured there, then by
    // the lower single highest ping, then the lower sum, then the code.
    // participants is how many players reported pings at all.
    public static List<Row> Rank(string[] reports, out int participants)
    {
        participants = 0;
        var rows = new Dictionary<string, Row>();
        foreach (string report in reports)
        {
            Dictionary<string, int> pings = Parse(report);
            if (pings.Count == 0)
                continue;
            participants++;
            foreach (var kv in pings)
            {
                if (!rows.TryGetValue(kv.Key, out Row row))
                    rows[kv.Key] = row = new Row { Code = kv.Key };
                row.Count++;
                row.Sum += kv.Value;
                row.Max = System.Math.Max(row.Max, kv.Value);
            }
        }

        var ranked = new List<Row>(rows.Values);
        // Example: eu (Count 3, Max 40) and us (Count 3, Max 25) tie on Count, so us ranks first.
        ranked.Sort((a, b) => a.Count != b.Count ? b.Count.CompareTo(a.Count)
                            : a.Max != b.Max ? a.Max.CompareTo(b.Max)
                            : a.Sum != b.Sum ? a.Sum.CompareTo(b.Sum)
                            : string.CompareOrdinal(a.Code, b.Code));
        return ranked;
    }

    // The team-wide code (every participating player measured there), else
    // empty.
    public static string Best(string[] reports)
    {
        List<Row> ranked = Rank(reports, out int participants);
        // With 3 participants, a top row whose Count is 2 means no region covers everyone.
        return ranked.Count > 0 && ranked[0].Count == participants ? ranked[0].Code : "";
    }
}
