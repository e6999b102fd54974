/*
 * Checks how each of Filter's three matching methods treats file names, and which change notices
 * the FilterMethod setter raises. Each match builds a new Filter whose destination and name are
 * placeholders, because only the method and the expression decide a match. The assembly attribute
 * turns off parallel test runs, so tests that share static state (the certificate callback, the
 * API client's proxy, the log file) run one at a time.
 */
using System.Collections.Generic;
using Filters;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FilterTests
{
    static bool Match(Filter.Method method, string expression, string text)
    {
        return new Filter(method, expression, "dest", "name").MatchFilter(text);
    }

    [Fact]
    public void Regex_is_one_pattern_with_alternation_ignoring_case()
    {
        // Case is ignored, and the alternation splits the whole pattern, so "show" matches
        // anywhere in the name.
        Assert.True(Match(Filter.Method.Regex, "^movie|show", "TV.SHOW.rar"));
        // The anchor still holds for the first alternative, so "movie" in the middle of a name
        // doesn't match.
        Assert.False(Match(Filter.Method.Regex, "^movie", "a.movie.rar"));
    }

    [Fact]
    public void StringContains_splits_terms_on_semicolon_and_bar_and_drops_empty_ones()
    {
        // "SERIES" matches "series" whatever the case, and the empty term between the two
        // semicolons is dropped instead of matching every name.
        Assert.True(Match(Filter.Method.StringContains, "abc;;SERIES|xyz", "my.series.rar"));
        Assert.False(Match(Filter.Method.StringContains, "abc;xyz", "my.series.rar"));
        // An expression made only of separators leaves no terms, so nothing matches.
        Assert.False(Match(Filter.Method.StringContains, ";|;", "my.series.rar"));
    }

    [Fact]
    public void StringEquals_needs_the_whole_text_to_equal_a_term()
    {
        Assert.True(Match(Filter.Method.StringEquals, "a.rar;SHOW.RAR", "show.rar"));
        // A term that equals only part of the text does not match.
        Assert.False(Match(Filter.Method.StringEquals, "show", "show.rar"));
    }

    [Fact]
    public void Setting_FilterMethod_notifies_FilterMethod_and_FilterMethodS()
    {
        Filter filter = new Filter(Filter.Method.Regex, "x", "dest", "name");
        List<string> notices = new List<string>();
        filter.PropertyChanged += (sender, e) => notices.Add(e.PropertyName);

        filter.FilterMethod = Filter.Method.StringEquals;

        // The order is checked: FilterMethod first, then FilterMethodS, whose value is the enum
        // name as text.
        Assert.Equal(new[] { "FilterMethod", "FilterMethodS" }, notices);
        Assert.Equal("StringEquals", filter.FilterMethodS);
    }
}
