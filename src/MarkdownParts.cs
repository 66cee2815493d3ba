/*
 * The pieces MarkdownDocument.Parse records while it renders Markdown source: one MarkdownHeading
 * per ATX or setext heading, and one MarkdownRun per span of rendered text that carries emphasis
 * or is code. Source offsets point into MarkdownDocument.Source, output offsets into
 * MarkdownDocument.Text.
 */
using System.Drawing;

namespace WriterApp
{
    internal sealed class MarkdownHeading
    {
        /// <summary>
        /// Start and Length cover the heading's whole source line, markers included; OutputStart
        /// and OutputLength cover the rendered title in the output text, untrimmed. Level is 1-6
        /// and Title is the rendered title, trimmed.
        /// </summary>
        public int Start, Length, Level, OutputStart, OutputLength;
        public string Title;
    }

    internal sealed class MarkdownRun
    {
        /// <summary>
        /// A span of the output text. Style is the combined emphasis of the span (for code, the
        /// emphasis around it); Code marks inline code, math and fenced lines, which render in a
        /// monospaced font.
        /// </summary>
        public int Start, Length;
        public FontStyle Style;
        public bool Code;
    }
}
