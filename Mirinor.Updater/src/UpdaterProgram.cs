/*
 * Runs the update through AppUpdate.Helper and returns its exit code; any exception it throws is
 * appended, with a timestamp, to updater.log under local application data, and the process exits
 * with 1.
 */
using System;
using System.IO;

internal static class UpdaterProgram
{
    private static int Main(string[] args)
    {
        try
        {
            return AppUpdate.Helper(args);
        }
        catch (Exception ex)
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MIRINOR OpenXR FG Switcher");

            // Logging errors are swallowed, so a log write that fails still ends with exit code 1
            // rather than a second crash.
            try
            {
                Directory.CreateDirectory(root);
                File.AppendAllText(
                    Path.Combine(root, "updater.log"),
                    $"{DateTimeOffset.Now:O} {ex}\n");
            }
            catch
            {
            }

            return 1;
        }
    }
}
