using System;
using System.IO;
using System.Text;

namespace MirageVoces
{
    // Lo que pasa en la noche, para Mirage Voces: una linea JSON por suceso en Centralizado/eventos.jsonl.
    internal static class Events
    {
        private static readonly object gate = new object();

        internal static void Log(string kind, string who, string other, string detail, string path = null)
        {
            try
            {
                string line = "{\"hora\": " + Json(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")) + ", \"tipo\": " + Json(kind)
                    + ", \"jugador\": " + Json(who) + ", \"otro\": " + Json(other) + ", \"detalle\": " + Json(detail)
                    + ", \"clip\": " + Json(path) + "}\n";
                string file = Path.Combine(Plugin.MirageDir, "Centralizado", "eventos.jsonl");
                lock (gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, line, new UTF8Encoding(false));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("No se pudo guardar el evento " + kind + ": " + e.Message); }
        }

        private static string Json(string text)
        {
            if (text == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
