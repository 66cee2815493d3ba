/*
 * Stand-in for the Writepad installer that the update server offers: it installs nothing, it only
 * writes the arguments it was started with (--auto-update <pid> "<program folder>" <language>)
 * to <its own path>.args, so a run or a test can see that the program started it.
 */
using System.IO;
using System.Reflection;

internal static class Setup
{
    private static void Main(string[] args)
    {
        File.WriteAllText(Assembly.GetExecutingAssembly().Location + ".args", string.Join(" ", args));
    }
}
