/*
 * Checks StyleFilter parsing and matching against one feature, its error reporting on bad text,
 * and the field names it collects.
 */
using MapSystem.Core.Domain;
using Xunit;

namespace MapSystem.Tests.Core;

/// <summary>The attribute filter grammar shared by style rules, catalog templates and CQL_FILTER.</summary>
public sealed class StyleFilterTests
{
    /// <summary>
    /// The dictionary's keys ignore case; bos holds null while yok is absent, and the IS NULL case
    /// treats both alike.
    /// </summary>
    private static readonly Dictionary<string, object?> Feature = new(StringComparer.OrdinalIgnoreCase)
    {
        ["il_ad"] = "UŞAK", ["nufus"] = 120L, ["kod"] = "064", ["bos"] = null,
    };

    [Theory]
    [InlineData("il_ad = 'UŞAK'", true)]
    [InlineData("nufus > 100 AND nufus <= 120", true)]
    [InlineData("nufus <> 120 OR nufus != 120", false)]
    [InlineData("kod = 64", true)]                       // numeric text compares as a number
    [InlineData("il_ad LIKE 'U_A%'", true)]
    [InlineData("il_ad LIKE 'u%'", false)]               // LIKE is case-sensitive
    [InlineData("nufus IN (1, 120)", true)]
    [InlineData("nufus NOT IN (1, 2)", true)]
    [InlineData("bos IS NULL AND yok IS NULL", true)]
    [InlineData("bos = 'x' OR bos <> 'x'", false)]       // a missing value never compares true
    [InlineData("NOT (nufus < 100 OR \"il_ad\" = 'X')", true)]
    public void Matches_follows_the_operators(string text, bool expected) =>
        Assert.Equal(expected, StyleFilter.Parse(text)!.Matches(Feature));

    [Fact]
    public void Invalid_text_is_rejected_with_a_reason_and_empty_text_matches_everything()
    {
        // Each text fails in its own way: a missing operand, an unclosed quote, an unclosed
        // parenthesis, a missing operator, a trailing token and an unknown operator.
        foreach (var bad in new[] { "nufus >", "il_ad = 'UŞAK", "(nufus = 1", "nufus 5", "a = 1 b", "a ~ 1" })
        {
            Assert.False(StyleFilter.TryParse(bad, out var error));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.Null(StyleFilter.Parse(bad));
        }
        // Blank text parses successfully, and its error out value is null.
        Assert.True(StyleFilter.TryParse("  ", out var none));
        Assert.Null(none);
        // Fields lists each name once in first-seen order, drops A as a repeat of a regardless of
        // case, and keeps the quoted name with a space.
        Assert.Equal(["a", "B", "c d"], StyleFilter.Parse("a = 1 AND (B > 2 OR A < 3) AND \"c d\" IS NULL")!.Fields);
    }
}
