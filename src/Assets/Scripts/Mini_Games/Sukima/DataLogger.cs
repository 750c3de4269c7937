/*
 * Wraps a single file path and hands a callback a writer or a reader. The stream is disposed as
 * soon as the callback returns.
 */
using System;
using System.IO;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public class DataLogger
    {
        private string filePath;

        public DataLogger(string filePath)
        {
            this.filePath = filePath;
        }

        public void WriteLog(Action<StreamWriter> callback)
        {
            // File.CreateText creates the file or truncates an existing one. Each write replaces
            // the previous contents.
            using (var sw = File.CreateText(this.filePath))
            {
                callback.Invoke(sw);
            }
        }

        public void ReadLog(Action<StreamReader> callback)
        {
            // File.OpenText throws when the file does not exist.
            using (var sr = File.OpenText(this.filePath))
            {
                callback.Invoke(sr);
            }
        }
    }
}
