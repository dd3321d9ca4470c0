// Stand-in for M-Files' Vault Application Framework logging (not the real product): writes to the console (stderr)
// and to a log file (LogManager.LogFilePath, by default ./logs/vault-app.log).
using System;
using System.IO;
using MFilesAPI;

namespace MFiles.VAF.Configuration.Logging
{
    public enum LogLevel { Debug, Info, Warn, Error, Information = Info, Warning = Warn }

    /// <summary>
    /// This stub declares only Log, Info and Error, while the VAF ILogger also has Trace, Debug,
    /// Warn and Fatal methods.
    /// </summary>
    public interface ILogger
    {
        void Log(LogLevel level, FormattableString message);
        void Info(FormattableString message);
        void Error(FormattableString message);
    }

    public static class LogManager
    {
        private static readonly object Sync = new object();
        private static readonly string[] Names = { "DEBUG", "INFO", "WARN", "ERROR" };

        public static string LogFilePath { get; set; } = Path.Combine("logs", "vault-app.log");

        public static ILogger GetLogger(Type type) => new Logger(type?.Name);

        public static void Initialize(Vault vault) =>
            Write(LogLevel.Info, nameof(LogManager), $"Logging initialized for the vault \"{vault.Name}\" {vault.GetGUID()}.");

        internal static void Write(LogLevel level, string source, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Names[(int)level]}] {source}: {message}";
            lock (Sync)
            {
                Console.Error.WriteLine(line);
                string path = Path.GetFullPath(LogFilePath);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }

        private sealed class Logger : ILogger
        {
            private readonly string source;
            public Logger(string source) { this.source = source; }
            public void Log(LogLevel level, FormattableString message) => Write(level, source, message?.ToString());
            public void Info(FormattableString message) => Log(LogLevel.Info, message);
            public void Error(FormattableString message) => Log(LogLevel.Error, message);
        }
    }
}
