/*
 * Starts the Windows Forms app and opens MainWindow in preview mode when any argument is
 * --preview, ignoring case.
 */
namespace Phoenix.Frontend
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainWindow(args.Contains("--preview", StringComparer.OrdinalIgnoreCase)));
        }
    }
}
