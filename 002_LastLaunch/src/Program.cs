/*
 * Starts the game, optionally jumping straight into a level named by the first argument. Any
 * exception that escapes the game is written to the console, saved as a report file and shown in
 * an error dialog, and the process then exits with code 1.
 */
using System;
using System.IO;
using ELVIRO;
using SDL2;

namespace LastLaunch
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                // A level named on the command line is started straight away.
                if (args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]))
                {
                    LastLaunchGame.StartRoom = args[0];
                    LastLaunchGame.FirstScreen = Screen.Play;
                }
                new LastLaunchGame().StartGame();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                // Always leave a report on disk, and show it too if a dialog can be raised.
                string? log = null;
                // If any step of writing the report fails, log is reset to null so the dialog
                // leaves out the file path rather than naming a report that may not exist.
                try
                {
                    Directory.CreateDirectory(Bindings.Folder);
                    log = Path.Combine(Bindings.Folder, "lastlaunch_error.txt");
                    File.WriteAllText(log, "Last Launch " + GameVersion.Text + ", " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + Environment.NewLine + e);
                }
                catch (Exception) { log = null; }
                try
                {
                    SDL.SDL_ShowSimpleMessageBox(SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_ERROR, "Last Launch",
                        "Last Launch stopped because of an error:\n\n" + e.Message + (log != null ? "\n\nThe details are in " + log : string.Empty), IntPtr.Zero);
                }
                catch (Exception) { }
                return 1;
            }
        }
    }
}
