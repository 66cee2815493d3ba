/*
 * Plain holder pairing a result text with a warnings string.
 */
namespace WriterApp
{
    internal sealed class PandocResult
    {
        public string Text;
        public string Warnings;
    }
}
