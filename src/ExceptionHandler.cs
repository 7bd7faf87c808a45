using System;
using System.Configuration;
using System.IO;

/// <summary>
/// Appends the errors that the helpers catch to dated log files under the "path" setting
/// (Logs/yyyy-MM-dd/&lt;Kind&gt;.log). It never throws: every caller runs it inside a catch.
/// </summary>
public class ExceptionHandler
{
    private static readonly object logLock = new object();

    public void WriteApplicationError(string message) { Write("Application", message); }

    public void WriteAPIError(string message) { Write("API", message); }

    public void WriteDBError(string message) { Write("DB", message); }

    private void Write(string kind, string message)
    {
        try
        {
            string root = ConfigurationManager.AppSettings["path"] ?? AppDomain.CurrentDomain.BaseDirectory;
            string folder = Path.Combine(root, "Logs", DateTime.Now.ToString("yyyy-MM-dd"));
            lock (logLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, kind + ".log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + kind + Environment.NewLine + message + Environment.NewLine);
            }
        }
        catch
        {
        }
    }
}
