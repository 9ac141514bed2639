/*
 * Checks two HTML-to-Jira-markup conversions: TFS test steps into a wiki table, and a TFS comment
 * into inline markup.
 */
using System;
using synchronizer.MarkupConverter.Converters.Steps;
using synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;
using Xunit;

namespace synchronizer.Tests
{
    /// <summary>
    /// HTML of TFS into Jira wiki markup: test steps into a table, comments into markup.
    /// </summary>
    public class MarkupTests
    {
        [Fact]
        public void TestStepsBecomeATable()
        {
            // The step HTML is entity-escaped inside each parameterizedString. The first string is
            // the action and the second is the expected result.
            var steps = "<steps id=\"0\" last=\"2\"><step id=\"2\" type=\"ActionStep\">"
                        + "<parameterizedString isformatted=\"true\">&lt;DIV&gt;&lt;P&gt;Open the &lt;B&gt;login&lt;/B&gt; page&lt;/P&gt;&lt;/DIV&gt;</parameterizedString>"
                        + "<parameterizedString isformatted=\"true\">&lt;DIV&gt;&lt;P&gt;Page is shown&lt;/P&gt;&lt;/DIV&gt;</parameterizedString>"
                        + "<description/></step></steps>";
            var nl = Environment.NewLine;
            // The Step column counts rows from 1 while Step Id keeps the XML id 2. The table
            // begins and ends with Environment.NewLine, and <B> becomes *...*.
            Assert.Equal(nl + "||Step||Action||Expected Result||Step Id||" + nl + "|1|Open the *login* page|Page is shown|2|" + nl,
                new StepsToMarkupConverter().Convert(steps));
        }

        [Fact]
        public void CommentHtmlBecomesMarkup()
        {
            var caster = new RichTextCasterFactory().GetTfsCommentsRichTextCaster();
            // Paragraphs here are joined by a bare "\n", not Environment.NewLine. An anchor
            // becomes [text|url].
            Assert.Equal("Hello *world*\nSee [Example|http://example.com]",
                caster.TfsValueToIntermediateValue("<div><p>Hello <b>world</b></p><p>See <a href=\"http://example.com\">Example</a></p></div>").RawValue);
        }
    }
}
