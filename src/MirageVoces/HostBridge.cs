using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MirageVoces
{
    // El servidor de Whisper en vivo (python mirage_vivo.py) como proceso aparte, sin ventana;
    // lo que escribe va a Vivo/servidor.log.
    internal static class HostBridge
    {
        internal static Action<string, string, string> Start = StartServer;
        internal static Func<bool> IsRunning = () => server != null && !server.HasExited;
        internal static Action Stop = StopServer;

        private static readonly object gate = new object();
        private static Process server;

        private static void StartServer(string python, string script, string vivoDir)
        {
            string log = Path.Combine(vivoDir, "servidor.log");
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(python, "\"" + script + "\" \"" + vivoDir + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(script), // apodos.txt vive junto al script
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                },
            };
            DataReceivedEventHandler append = (_, e) =>
            {
                if (e.Data == null) return;
                try { lock (gate) File.AppendAllText(log, e.Data + Environment.NewLine, new UTF8Encoding(false)); }
                catch (IOException) { }
            };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            server?.Dispose(); // el anterior, si se cayó
            server = process;
        }

        private static void StopServer()
        {
            if (IsRunning())
            {
                server.Kill();
                Plugin.Log.LogInfo("Whisper en vivo parado.");
            }
            server?.Dispose();
            server = null;
        }
    }
}
