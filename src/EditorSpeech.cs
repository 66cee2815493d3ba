/*
 * Holds a shared counter and last string, plus small enums for statistics actions and interface
 * languages.
 */
namespace WriterApp
{
    static class EditorSpeech
    {
        internal static int Sequence;
        internal static string Last;
    }

    enum StatisticsAction
    {
        Close = 0,
        Export = 1,
    }

    enum UiLanguage
    {
        Croatian = 0,
        Serbian = 1,
        English = 2,
    }
}
