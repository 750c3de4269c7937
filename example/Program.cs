/*
 * Runs the game without Unity's player from the console: it starts the local game server,
 * publishes its URL in SUKIMA_SERVER, registers the scenes and starts the host on the entry scene.
 * A background thread queues console lines. The main loop runs a frame whenever the queue is empty
 * and hands each line to Execute, which drives Host.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using Sukima.Stubs;
using UnityEngine;

namespace Sukima.Example
{
    /// <summary>
    /// The start: plays Unity's part. Starts the game server stand-in, points the game's requests at it,
    /// registers the prefabs and scenes, loads the entry scene and runs frames, taking one command a line:
    /// click NAME [N], press NAME [N], slide NAME VALUE [N], wait SECONDS, show, quit.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var stateFile = Environment.GetEnvironmentVariable("SUKIMA_SERVER_STATE");
            if (string.IsNullOrEmpty(stateFile))
            {
                // Without SUKIMA_SERVER_STATE, players are kept in .sukima/server.json under the
                // user's profile folder, so they carry over between runs.
                stateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".sukima", "server.json");
            }
            // The using declaration stops the server when Main returns, whether on quit or at the
            // end of input.
            using var server = new GameServer(stateFile);
            server.Start();
            // Url is read only after Start, because Start picks the port when none is given.
            Environment.SetEnvironmentVariable("SUKIMA_SERVER", server.Url);

            Scenes.Register();
            Host.Start(Scenes.Entry);

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                // End of input becomes a quit, so the main loop ends instead of running frames for
                // ever.
                lines.Add("quit");
            }) { IsBackground = true }.Start();

            while (true)
            {
                // TryTake never blocks. While no line is queued, each pass runs one frame, and all
                // queued lines are handled before the next frame.
                if (!lines.TryTake(out var line))
                {
                    Host.RunFrame();
                    continue;
                }
                // A null separator splits on any white space, and empty entries are dropped, so a
                // blank line gives no words.
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                if (words[0] == "quit")
                {
                    return;
                }
                try
                {
                    Execute(words);
                }
                catch (Exception exception) when (exception is FormatException || exception is IndexOutOfRangeException || exception is OverflowException)
                {
                    // A bad or overflowing number or a missing argument only echoes the line after
                    // a question mark, and the loop goes on.
                    Console.WriteLine("? " + line);
                }
            }
        }

        private static void Execute(string[] words)
        {
            switch (words[0])
            {
                case "wait":
                    Host.Run(float.Parse(words[1], CultureInfo.InvariantCulture));
                    return;
                case "show":
                    Console.WriteLine(Host.Show());
                    return;
                case "click":
                case "press":
                case "slide":
                    // N follows NAME, or VALUE for slide. For example, "slide Volume 0.5 2" gives
                    // nth 2 and value 0.5, while "click Play" gives nth 1.
                    var nthAt = words[0] == "slide" ? 3 : 2;
                    var nth = words.Length > nthAt ? int.Parse(words[nthAt], CultureInfo.InvariantCulture) : 1;
                    var target = Host.Find(words[1], nth);
                    if (target == null)
                    {
                        Console.WriteLine("no active object " + words[1] + " " + nth);
                    }
                    else if (words[0] == "click")
                    {
                        Host.Click(target);
                    }
                    else if (words[0] == "press")
                    {
                        Host.Press(target);
                    }
                    else
                    {
                        // A missing VALUE throws IndexOutOfRangeException only here, after the
                        // target was found, and Main reports it.
                        Host.Slide(target, float.Parse(words[2], CultureInfo.InvariantCulture));
                    }
                    return;
                default:
                    Console.WriteLine("commands: click NAME [N], press NAME [N], slide NAME VALUE [N], wait SECONDS, show, quit");
                    return;
            }
        }
    }
}
