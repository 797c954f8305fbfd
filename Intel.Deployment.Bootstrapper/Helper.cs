using System.Diagnostics;

namespace Intel.Deployment.Bootstrapper
{
    public static class Helper
    {
        /// <summary>
        /// Opens Explorer with the file selected.
        /// </summary>
        public static void LaunchExplorer(string path)
        {
            Process.Start("explorer.exe", "/select," + path.WithQuotes());
        }
    }
}
