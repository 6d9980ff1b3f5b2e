/*
 * Runs scripts through Scrapper, either joining all results of Multiple with '|' or taking
 * Single's first value, and checks text, extraction, named-result and control commands. It also
 * tests MethodParser's argument splitting, quote encoding, and the DepthKey, string and dictionary
 * helpers directly, using worked inputs and their expected outputs.
 */
using System.Collections.Generic;
using WebScrapper;
using WebScrapper.Browsing;
using WebScrapper.String;
using Xunit;

namespace WebScrapper.Tests
{
    public class ScriptTests
    {
        private static string Run(string script)
        {
            // Joining with '|' shows empty list items, so "a,,b" split on ',' reads "a||b".
            return string.Join("|", new Scrapper().Multiple(script));
        }

        [Fact]
        public void ParserSplitsArgumentsAndRefusesAnUnclosedParenthesis()
        {
            MethodParser parser = new MethodParser();
            // A doubled quote inside a literal stays doubled, and the outer quotes stay on. Only
            // the top-level comma splits.
            Assert.Equal(new[] { "'it''s'", "x" }, parser.GetLiteralsEscapeQuoteDouble("'it''s', x"));
            Assert.Null(parser.Parse("Format('a'"));
            // An unclosed parenthesis gives a null parse and no results at all.
            Assert.Empty(new Scrapper().Multiple("Format('a'"));
            List<ParserObject> parsed = parser.Parse("Replace('a', Format('{0}', 'b'), 'c');");
            Assert.Equal(2, parsed.Count);
            // The nested Format call in the middle is a command, not a literal, while the quoted
            // arguments on either side are literals.
            Assert.Equal(new[] { true, false, true }, parsed[0].Childs.ConvertAll(c => c.IsLiteral));
        }

        [Fact]
        public void SingleReturnsTheFirstValueAndQuotesRoundTrip()
        {
            Scrapper s = new Scrapper();
            Assert.Equal("it''s", s.Encode("it's"));
            // Decode turns doubled quotes back into single ones but keeps the outer quotes.
            Assert.Equal("'it's'", s.Decode("'it''s'"));
            Assert.Equal("it's", s.Single("Replace('" + s.Encode("it's") + "', 'x', 'y')"));
            // Single returns only the first value of a list result.
            Assert.Equal("a", s.Single("Split('a,b', ',')"));
            Assert.Equal(string.Empty, s.Single("GetResult('missing')"));
        }

        /// <summary>
        /// The positions used are zero-based. IndexOf with start 2 skips the first 'b' and finds 4.
        /// Length counts a list's items, so a plain string gives 1. Filter picks inclusive ranges
        /// such as '1-2', open ranges ending in 'E', or comma-separated indices.
        /// </summary>
        [Theory]
        [InlineData("Substring('abcdef', '2')", "cdef")]
        [InlineData("Substring('abcdef', '2', '3')", "cde")]
        [InlineData("IndexOf('abcdef', 'cd')", "2")]
        [InlineData("IndexOf('abcabc', 'b', '2')", "4")]
        [InlineData("Replace('a-b-c', '-', '+')", "a+b+c")]
        [InlineData("Format('{0}/{1}', 'x', 'y')", "x/y")]
        [InlineData("Split('a,,b', ',')", "a||b")]
        [InlineData("Join(Split('a,b,c', ','), '|')", "a|b|c")]
        [InlineData("Length(Split('a,b,c', ','))", "3")]
        [InlineData("Length('abc')", "1")]
        [InlineData("Filter(Split('a,b,c,d', ','), '1-2')", "b|c")]
        [InlineData("Filter(Split('a,b,c,d', ','), '2-E')", "c|d")]
        [InlineData("Filter(Split('a,b,c,d', ','), '1')", "b")]
        [InlineData("Filter(Split('a,b,c,d', ','), '0,3')", "a|d")]
        [InlineData("Base64Encode('hello')", "aGVsbG8=")]
        [InlineData("Base64Decode('aGVsbG8=')", "hello")]
        [InlineData("StripHtml('<b>bold</b> text')", "bold text")]
        public void TextCommands(string script, string expected)
        {
            Assert.Equal(expected, Run(script));
        }

        [Theory]
        [InlineData("RegexSingle('a1b22', '[0-9]+')", "1")]
        [InlineData("RegexMultiple('a1b22', '[0-9]+')", "1|22")]
        [InlineData("TagMatch('<b>x</b><b>y</b>', '<b>', '</b>')", "x|y")]
        [InlineData("TagMatch('<div a><div>x</div></div>', '<div a>', '</div>', '<div')", "<div>x</div>")]
        [InlineData("TagMatchSingle('<p><a id=\"k\" href=\"u\"></p>', 'id=\"k\"', 'href=\"', '\"')", "u")]
        [InlineData("TagMatchFromBehind('<a href=\"http://s1.x.com/up\">', '\"', '.x.com/up')", "http://s1")]
        public void ExtractionCommands(string script, string expected)
        {
            Assert.Equal(expected, Run(script));
        }

        [Fact]
        public void NamedResults()
        {
            Assert.Equal("x", Run("SetResult('a', 'x'); GetResult('a');"));
            // A comma list of names stores a list result item by item, so a gets 1 and b gets 2.
            Assert.Equal("12", Run("SetResult('a,b', Split('1,2', ',')); Format('{0}{1}', GetResult('a'), GetResult('b'));"));
            // "0_0" is the key of the first statement's result, so both entries show "aXc".
            Assert.Equal("aXc|aXc", Run("Replace('abc', 'b', 'X'); GetResult('0_0');"));
            Assert.Equal(string.Empty, Run("GetResult('missing')"));
        }

        /// <summary>
        /// Comparisons ignore case, and the operator is trimmed, as in ' contains '. For the list
        /// a,x, If answers 'no' where IfParam answers 'yes'. When the branches are missing, If
        /// returns its first argument. A top-level Exit stops later statements and becomes the
        /// result, while an Exit nested inside a command leaves an empty result.
        /// </summary>
        [Theory]
        [InlineData("If('a', '=', 'A', 'yes', 'no')", "yes")]
        [InlineData("If('a', '!=', 'A', 'yes', 'no')", "no")]
        [InlineData("If('abc', 'StartsWith', 'ab', 'yes', 'no')", "yes")]
        [InlineData("If('abc', 'EndsWith', 'ab', 'yes', 'no')", "no")]
        [InlineData("If('abc', ' contains ', 'B', 'yes', 'no')", "yes")]
        [InlineData("If(Split('a,x', ','), '=', 'A', 'yes', 'no')", "no")]
        [InlineData("IfParam(Split('a,x', ','), '=', 'A', 'yes', 'no')", "yes")]
        [InlineData("IfParam(Split('a,x', ','), '!=', 'A', 'yes', 'no')", "no")]
        [InlineData("If(Replace('abc', 'b', 'X'), '=', 'aXc', Format('{0}!', 'yes'), 'no')", "yes!")]
        [InlineData("IfParam(Replace('abc', 'b', 'X'), '=', Replace('aXC', 'C', 'c'), 'yes', 'no')", "yes")]
        [InlineData("If('first', '=', 'x')", "first")]
        [InlineData("Exit('done'); Replace('a', 'a', 'later')", "done")]
        [InlineData("Replace(Exit('done'), 'd', 'x'); Replace('a', 'a', 'later')", "")]
        public void Control(string script, string expected)
        {
            Assert.Equal(expected, Run(script));
        }

        [Fact]
        public void StringOpsRoundTrips()
        {
            string text = "text with ünïcode, 'quotes' and <tags>";
            Assert.Equal(text, text.Zip().Unzip());
            Assert.Equal(text, text.CompressString().DecompressString());
            Assert.Equal(new[] { "x" }, "<div><b>x</b>".TagMatchFromBehind("<b>", "</b>"));
            // A missing anchor yields an empty string instead of an exception.
            Assert.Equal(string.Empty, "<a>".TagMatchSingle("missing", "a", ">"));
        }

        [Fact]
        public void DepthKeys()
        {
            DepthKey key = new DepthKey("1_2");
            key.IncreaseCounter();
            // After one IncreaseCounter, NewPrefix appends the counter, so "1_2" becomes "1_2_1".
            // An empty key gives "0".
            Assert.Equal("1_2_1", key.NewPrefix);
            Assert.Equal("0", new DepthKey(string.Empty).NewPrefix);
            // From "0_1_2_3_4", GetPrevious gives "0_0". When the second part is already 0, as in
            // "0_0_2_3_4", it gives "0".
            Assert.Equal("0_0", DepthKey.GetPrevious("0_1_2_3_4"));
            Assert.Equal("0", DepthKey.GetPrevious("0_0_2_3_4"));
            Assert.Equal("0_0", DepthKey.GetSibling("0_1_2"));
        }

        [Fact]
        public void DictionaryByIndex()
        {
            Dictionary<string, int> dict = new Dictionary<string, int> { { "a", 1 }, { "b", 2 } };
            // Indices follow insertion order here, so index 1 is key "b" with value 2.
            Assert.Equal("b", dict.KeyByIndex(1));
            Assert.Equal(2, dict.ValueByIndex(1));
        }
    }
}
