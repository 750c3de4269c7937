using System.IO;
using System.Reflection;
using Sukima.Example;
using Sukima.Stubs;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sukima.Tests
{
    /// <summary>
    /// Starts the game as the example does: the server stand-in on a free loopback port, the example's scenes on the
    /// engine stand-in, PlayerPrefs and server state in a temporary folder.
    /// </summary>
    public sealed class Play : System.IDisposable
    {
        /// <summary>
        /// Scenes.Register runs once per test process, however many Play objects the tests create;
        /// the static flag carries that across instances.
        /// </summary>
        private static bool registered;

        /// <summary>
        /// A fresh folder per Play, so prefs and server state never carry over from an earlier
        /// test. "N" gives the GUID as 32 hex digits without hyphens.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "sukima-test-" + System.Guid.NewGuid().ToString("N"));

        public readonly GameServer Server;

        /// <summary>
        /// Every Debug line since the start.
        /// </summary>
        public readonly System.Collections.Generic.List<string> Log = new System.Collections.Generic.List<string>();

        public Play(bool serverUp = true)
        {
            Directory.CreateDirectory(this.Folder);
            // Environment variables are process-wide. The assembly's CollectionBehavior stops
            // tests from running at once, so one Play cannot change another's settings mid-test.
            // This is set before Restart so the game reads its prefs from this folder when it
            // starts.
            System.Environment.SetEnvironmentVariable("SUKIMA_PLAYERPREFS", Path.Combine(this.Folder, "prefs.json"));
            this.Server = new GameServer(Path.Combine(this.Folder, "server.json"));
            this.Server.Start();
            // With the server down, the requests go to a port where nothing listens.
            System.Environment.SetEnvironmentVariable("SUKIMA_SERVER", this.Server.Url);
            if (!serverUp)
            {
                // Disposed only after its Url has been handed to the game, so requests go to a
                // loopback port with no listener and end with error code 0.
                this.Server.Dispose();
            }
            if (!registered)
            {
                Scenes.Register();
                registered = true;
            }
            // Subscribed before Restart so lines logged while the entry scene starts are kept too.
            // Dispose removes it, since Logged is static on Host and would otherwise keep filling
            // this list.
            Host.Logged += this.Log.Add;
            this.Restart();
        }

        /// <summary>
        /// Looked up on every access, so it returns whichever object carries the GameController tag
        /// at that moment, including after Restart.
        /// </summary>
        public UtilityManager Utility => GameObject.FindGameObjectWithTag("GameController").GetComponent<UtilityManager>();

        /// <summary>
        /// Starts the game again from the entry scene, as a player who starts it anew.
        /// </summary>
        public void Restart()
        {
            Host.Start(Scenes.Entry);
        }

        /// <summary>
        /// Runs frames until GameTop has signed in, filled its panels and faded in.
        /// </summary>
        public void UntilGameTop()
        {
            // GameTop alone is not enough, because Filter stays present until the fade-in ends.
            this.Until(() => Host.Find("GameTop") != null && Host.Find("Filter") == null);
        }

        /// <summary>
        /// Runs frames until the game scene has loaded its assets and finished the countdown.
        /// </summary>
        public Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima.SukimaGame UntilGameStarted()
        {
            // The && checks that the object exists first; Get would fail the test on the frames
            // before the scene has loaded.
            this.Until(() => Host.Find("SukimaGame") != null && (bool)Field(this.Get<Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima.SukimaGame>("SukimaGame"), "isGameStarted"));
            return this.Get<Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima.SukimaGame>("SukimaGame");
        }

        public void Until(System.Func<bool> done, float seconds = 20f)
        {
            // RunUntil reports false when done has not held within the given seconds, and that
            // fails the test.
            Assert.True(Host.RunUntil(done, seconds), "timed out");
        }

        /// <summary>
        /// Subscribes and runs frames until the first value.
        /// </summary>
        public T Await<T>(UniRx.IObservable<T> source)
        {
            var received = false;
            var value = default(T);
            // Each value overwrites the last, so if several arrive before the frame loop checks,
            // the latest one is returned.
            UniRx.Observable.Subscribe(source, x =>
            {
                value = x;
                received = true;
            });
            this.Until(() => received);
            return value;
        }

        /// <summary>
        /// Subscribes and runs frames until the source ends; the error it ended with, or null.
        /// </summary>
        public System.Exception Ended<T>(UniRx.IObservable<T> source)
        {
            System.Exception error = null;
            var ended = false;
            // Both an error and completion end the wait; a null result means the source completed.
            UniRx.Observable.Subscribe(source, x => { }, e => { error = e; ended = true; }, () => ended = true);
            this.Until(() => ended);
            return error;
        }

        /// <summary>
        /// nth counts from 1. Unlike Host.Find, this never returns null: a missing object fails the
        /// test, so checks that expect absence call Host.Find directly.
        /// </summary>
        public GameObject Find(string name, int nth = 1)
        {
            var found = Host.Find(name, nth);
            Assert.True(found != null, "no active object " + name);
            return found;
        }

        public T Get<T>(string name) where T : Component
        {
            return this.Find(name).GetComponent<T>();
        }

        public void Click(string name, int nth = 1)
        {
            Host.Click(this.Find(name, nth));
            Host.RunFrame();
        }

        /// <summary>
        /// A private field, as the inspector shows it.
        /// </summary>
        public static object Field(object target, string name)
        {
            // Walks up the base types because GetField with NonPublic does not return private
            // fields declared on a base class.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    return field.GetValue(target);
                }
            }
            throw new System.MissingFieldException(name);
        }

        public static void SetField(object target, string name, object value)
        {
            // Unlike Field, this searches only the object's own type, so the field must be
            // declared there.
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
        }

        /// <summary>
        /// Points the game's requests at a server that answers each listed "METHOD /path" with its status and JSON
        /// body and every other request with 503; <paramref name="asked"/> gets the requests it has answered.
        /// </summary>
        public static System.Net.HttpListener Answering(System.Collections.Concurrent.ConcurrentQueue<string> asked, params (string Route, int Status, string Body)[] answers)
        {
            // Port 0 lets the system pick a free port. The probe is stopped again so HttpListener
            // can take that port.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new System.Net.HttpListener();
            // HttpListener prefixes must end with "/"; this one takes every path on the port.
            listener.Prefixes.Add(url + "/");
            listener.Start();
            System.Threading.Tasks.Task.Run(() =>
            {
                // Answers one request at a time on a pool thread until the caller stops the
                // returned listener.
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    var route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                    // When no route matches, FirstOrDefault gives the default tuple, with Route
                    // and Body null, so the answer is 503 with body "{}".
                    var answer = System.Linq.Enumerable.FirstOrDefault(answers, a => a.Route == route);
                    var body = System.Text.Encoding.UTF8.GetBytes(answer.Body ?? "{}");
                    context.Response.StatusCode = answer.Route == null ? 503 : answer.Status;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                    // Queued on the listener's thread, and only after the response is closed;
                    // ConcurrentQueue lets the test read it meanwhile.
                    asked.Enqueue(route);
                }
            });
            System.Environment.SetEnvironmentVariable("SUKIMA_SERVER", url);
            return listener;
        }

        public void Dispose()
        {
            Host.Logged -= this.Log.Add;
            // The server is disposed before its state file's folder is deleted, along with
            // everything in it.
            this.Server.Dispose();
            Directory.Delete(this.Folder, true);
        }
    }
}
