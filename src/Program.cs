/*
 * Entry point that picks a mode from the arguments: self-test, local download check, UI audit, or
 * the normal setup window when there are no arguments. It returns 0 on success, 1 on failure and 2
 * for unrecognised arguments.
 */
using System;
using System.IO;
using System.Windows.Forms;
namespace Oto.OnlineSetup
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Both test modes run before visual styles are set because they create no windows
                // and catch their own failures.
                if (args.Length == 2 && args[0] == "--self-test")
                    return OnlineTests.Run(args[1]);
                if (args.Length == 3 && args[0] == "--verify-local-download")
                    return OnlineTests.VerifyLocalDownload(args[1], args[2]);

                // These calls must come before any window is created, so they precede both the UI
                // audit and the normal window.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (args.Length == 2 && args[0] == "--audit-ui")
                    return OnlineUiAudit.Run(args[1]);
                if (args.Length != 0) return 2;
                using (var window = new OnlineWindow(false)) Application.Run(window);
                return 0;
            }
            catch (Exception exception)
            {
                // Only the UI audit lets exceptions escape, so only that mode writes the details
                // to a file.
                if (args.Length == 2 && args[0] == "--audit-ui")
                {
                    Directory.CreateDirectory(args[1]); File.WriteAllText(Path.Combine(args[1], "audit-error.txt"), exception.ToString());
                }
                return 1;
            }
        }
    }
}
