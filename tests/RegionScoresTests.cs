/*
 * Checks the parsing, ranking and recommendation rules of RegionScores directly on payload
 * strings, with no host.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
public class RegionScoresTests {
    [Fact]
    public void ParseKeepsOnlyValidPairs() {
        // Rejected: upper-case code, zero, 10000, a second "=", an empty pair and a non-number; of
        // two "sa" pairs the later one wins.
        var parsed = RegionScores.Parse("eu=45;US=3;us=0;asia=10000;x=5=6;;jp=abc;sa=12;sa=13");
        Assert.Equal(new Dictionary<string, int> { { "eu", 45 }, { "sa", 13 } }, parsed);
        Assert.Empty(RegionScores.Parse(null));
        // Over-long input gives nothing, even with a valid pair first.
        Assert.Empty(RegionScores.Parse("eu=1;" + new string('x', 2048)));
    }
    [Fact]
    public void RankOrdersByCountMaxSumAndCode() {
        int participants;
        // Empty and null payloads are not participants; US and EU both appear three times, and US
        // ranks first with the lower maximum, 25 against 40, its sum being 25 + 24 + 20 = 69.
        var rows = RegionScores.Rank(new[] { "eu=40;us=25;b=9", "", null, "eu=30;us=24;asia=5;a=9", "eu=35;us=20" }, out participants);
        Assert.Equal(3, participants);
        Assert.Equal(new[] { "us", "eu", "asia", "a", "b" }, rows.Select(r => r.Code));
        Assert.Equal(new[] { 3, 69, 25 }, new[] { rows[0].Count, rows[0].Sum, rows[0].Max });
        Assert.Equal(new[] { "b", "a" }, RegionScores.Rank(new[] { "a=9;b=5", "b=4;a=1" }, out participants).Select(r => r.Code));
    }
    [Fact]
    public void BestNeedsEveryParticipant() {
        // The empty payload does not count, so EU, present in both others, qualifies.
        Assert.Equal("eu", RegionScores.Best(new[] { "eu=40;us=25", "eu=50", "" }));
        Assert.Equal("", RegionScores.Best(new[] { "eu=40", "us=25" }));
        Assert.Equal("", RegionScores.Best(new string[0]));
    }
}
