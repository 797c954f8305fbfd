using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// Writes prefixed lines through the Burn engine, so they land in the bundle log.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Gets the log that the application writes to.
        /// </summary>
        public static Log Current { get; private set; }

        private string Prefix { get; set; }

        /// <summary>
        /// Initializes a new instance of the Log class, and makes it the current log when asked.
        /// </summary>
        public Log(string prefix, bool makeCurrent)
        {
            this.Prefix = prefix;

            if (makeCurrent)
                Log.Current = this;
        }

        public void WriteLine(string text)
        {
            this.Write(LogLevel.Standard, text);
        }

        public void WriteLine(string format, params object[] args)
        {
            this.WriteLine(string.Format(format, args));
        }

        public void WriteException(string text)
        {
            this.Write(LogLevel.Error, text);
        }

        public void WriteException(Exception exception)
        {
            this.Write(LogLevel.Error, exception.ToString());
        }

        /// <summary>
        /// The engine is read on every write, because Burn hands it to the application only after
        /// the application is constructed.
        /// </summary>
        private void Write(LogLevel level, string text)
        {
            BootstrapperApp.Current.Engine.Log(level, this.Prefix + text);
        }
    }
}
