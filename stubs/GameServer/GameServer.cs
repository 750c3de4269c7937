// Stand-in for the game's two web services: the id service (https://id.example/v1/...: registration, access token
// confirmation, one-time tokens, server info, ad config) and the game API (https://api.games.example/kaba-cn/v1/...:
// stages, player, skins, token test). A plain HttpListener on 127.0.0.1; the players are kept in a JSON state file.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace Sukima.Stubs
{
    /// <summary>
    /// The game server: answers the requests of the game's ApiManager and UtilityManager with the JSON of the models
    /// in Assets.Scenes.SyleRo.Models. Every successful game API call consumes the one-time token it was given and
    /// answers a new one; a used, unknown or expired token gets 401.
    /// </summary>
    public sealed class GameServer : IDisposable
    {
        /// <summary>
        /// Gold price of each skin that can be bought; skin 1 is every player's from the start.
        /// </summary>
        private static readonly Dictionary<int, int> SkinPrices = new Dictionary<int, int>
        {
            [2] = 100, [3] = 200, [4] = 300, [5] = 400, [6] = 500,
        };

        private const int MaxStageId = 1000;
        private const int PlayerPermission = 1;
        private const string ExpireFormat = "yyyy-MM-dd HH:mm:ss";
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(1);

        private readonly string stateFile;
        private readonly object gate = new object();
        private ServerState state = new ServerState();
        private HttpListener listener;

        /// <summary>
        /// A server that keeps its players in <paramref name="stateFile"/> (read by Start, written after every change).
        /// </summary>
        public GameServer(string stateFile)
        {
            this.stateFile = stateFile;
        }

        /// <summary>
        /// http://127.0.0.1:PORT once started.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Loads the state file and listens on 127.0.0.1:<paramref name="port"/> (0: a free port).
        /// </summary>
        public void Start(int port = 0)
        {
            if (this.listener != null)
            {
                throw new InvalidOperationException("The game server is already started.");
            }

            lock (this.gate)
            {
                this.state = File.Exists(this.stateFile)
                    ? JsonConvert.DeserializeObject<ServerState>(File.ReadAllText(this.stateFile)) ?? new ServerState()
                    : new ServerState();
            }

            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            this.Url = "http://127.0.0.1:" + port;
            var started = new HttpListener();
            started.Prefixes.Add(this.Url + "/");
            started.Start();
            this.listener = started;
            new Thread(() => this.Listen(started)) { IsBackground = true, Name = "GameServer" }.Start();
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose()
        {
            var running = this.listener;
            this.listener = null;
            running?.Close();
        }

        private void Listen(HttpListener running)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = running.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => this.Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            (int Status, object Body) reply;
            try
            {
                NameValueCollection form;
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                {
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                }

                lock (this.gate)
                {
                    reply = this.Route(request.HttpMethod, path, request.QueryString, form, request.Headers["Authorization"]);
                }
            }
            catch (Exception e)
            {
                reply = (500, new { Error = e.Message });
            }

            Console.WriteLine($"GameServer: {request.HttpMethod} {path} {reply.Status}");
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply.Body));
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
            {
                // The client has gone.
            }
        }

        private (int, object) Route(string method, string path, NameValueCollection query, NameValueCollection form, string authorization)
        {
            switch (method + " " + path)
            {
                case "POST /v1/rentevan_ids":
                    return this.Register();
                case "GET /v1/rentevan_ids":
                    return this.Confirm(this.FindByAccessToken(authorization));
                case "POST /v1/onetime_token":
                    return this.IssueOneTimeToken(this.FindByAccessToken(authorization), form);
                case "GET /v1/system":
                    return (200, new { Name = "Sukima game server stand-in", Version = "1.0", Maintenance = false });
                case "GET /v1/tiktok-info/kaba-cn":
                    return AdConfig(query["platform"]);
            }

            Func<PlayerState, (int, Dictionary<string, object>)> action = (method + " " + path) switch
            {
                "GET /kaba-cn/v1" => player => Ok(),
                "GET /kaba-cn/v1/stages" => player => Ok("StageList", player.Stages),
                "POST /kaba-cn/v1/stages/play" => player => PlayStage(player, query, form),
                "GET /kaba-cn/v1/players" => player => Ok("Player", PlayerView(player)),
                "PUT /kaba-cn/v1/players/in-use-skin" => player => SetSkin(player, form),
                "GET /kaba-cn/v1/skins" => player => Ok("SkinList", player.Skins.OrderBy(id => id).ToArray()),
                "POST /kaba-cn/v1/skins" => player => BuySkin(player, form),
                _ => null,
            };
            if (action == null)
            {
                return Error(404, "No such route.");
            }

            string token = query["onetime_token"];
            var caller = this.state.Players.FirstOrDefault(p =>
                !string.IsNullOrEmpty(token) && p.OneTimeToken == token && p.ExpireUntil > DateTime.UtcNow);
            if (caller == null)
            {
                return Error(401, "Unknown, used or expired one-time token.");
            }

            var (status, body) = action(caller);
            if (status == 200)
            {
                body["OneTimeToken"] = NewOneTimeToken(caller);
                this.Save();
            }

            return (status, body);
        }

        private (int, object) Register()
        {
            var player = new PlayerState
            {
                AccessToken = NewToken(),
                RentevanId = "R" + NewToken().Substring(0, 12),
                Permission = PlayerPermission,
                Skins = new List<int> { 1 },
                Stages = new List<StageRecord>(),
            };
            this.state.Players.Add(player);
            this.Save();
            return (201, new { player.AccessToken, player.RentevanId });
        }

        private (int, object) Confirm(PlayerState player)
        {
            if (player == null)
            {
                return Error(401, "Unknown access token.");
            }

            return (200, new { RentevanId = new { player.RentevanId, player.Permission } });
        }

        private (int, object) IssueOneTimeToken(PlayerState player, NameValueCollection form)
        {
            if (player == null)
            {
                return Error(401, "Unknown access token.");
            }

            if (string.IsNullOrEmpty(form["app_name"]) || string.IsNullOrEmpty(form["server_id"])
                || !TryInt(form, "permission", 0, int.MaxValue, out int permission))
            {
                return Error(400, "app_name, server_id and permission are required.");
            }

            if (permission > player.Permission)
            {
                return Error(403, "Permission above the player's.");
            }

            var token = NewOneTimeToken(player);
            this.Save();
            return (200, new { OneTimeToken = token });
        }

        private static (int, object) AdConfig(string platform)
        {
            if (string.IsNullOrEmpty(platform))
            {
                return Error(400, "platform is required.");
            }

            const string appId = "5000001";
            return (200, new
            {
                TiktokInfoList = new[]
                {
                    new { AppID = appId, Code = "continue", RewardID = "945000001", RewardName = "Continue", RewardNum = 1 },
                    new { AppID = appId, Code = "double coin", RewardID = "945000002", RewardName = "Double coins", RewardNum = 2 },
                },
            });
        }

        private static (int, Dictionary<string, object>) PlayStage(PlayerState player, NameValueCollection query, NameValueCollection form)
        {
            if (!TryInt(query, "stage_id", 1, MaxStageId, out int stageId) || !TryInt(form, "is_win", 0, 1, out int isWin)
                || !TryInt(form, "score", 0, int.MaxValue, out int score) || !TryInt(form, "chain", 0, int.MaxValue, out int chain)
                || !TryInt(form, "is_double_gold", 0, 1, out int isDoubleGold))
            {
                return Error(400, "stage_id (1.." + MaxStageId + "), is_win, score, chain and is_double_gold are required.");
            }

            while (player.Stages.Count < stageId)
            {
                player.Stages.Add(new StageRecord());
            }

            var stage = player.Stages[stageId - 1];
            stage.HighScore = Math.Max(stage.HighScore, score);
            stage.HighChain = Math.Max(stage.HighChain, chain);
            if (isWin == 1)
            {
                // As the result panel counts it: 5 * chain + (int)Mathf.Sqrt(score / 25f), doubled after the ad.
                int gain = 5 * chain + (int)(float)Math.Sqrt(score / 25f);
                player.Gold += isDoubleGold == 1 ? gain * 2 : gain;
            }

            return Ok();
        }

        private static (int, Dictionary<string, object>) SetSkin(PlayerState player, NameValueCollection form)
        {
            if (!TryInt(form, "in_use_skin_id", 0, int.MaxValue, out int skinId))
            {
                return Error(400, "in_use_skin_id is required.");
            }

            if (!player.Skins.Contains(skinId))
            {
                return Error(403, "The player does not own that skin.");
            }

            player.InUseSkin = skinId;
            return Ok("Player", PlayerView(player));
        }

        private static (int, Dictionary<string, object>) BuySkin(PlayerState player, NameValueCollection form)
        {
            if (!TryInt(form, "skin_id", 0, int.MaxValue, out int skinId))
            {
                return Error(400, "skin_id is required.");
            }

            if (player.Skins.Contains(skinId))
            {
                return Error(409, "The player owns that skin already.");
            }

            if (!SkinPrices.TryGetValue(skinId, out int price))
            {
                return Error(404, "No such skin for sale.");
            }

            if (player.Gold < price)
            {
                return Error(403, "Not enough gold.");
            }

            player.Gold -= price;
            player.Skins.Add(skinId);
            return Ok("CostGold", price);
        }

        private static object PlayerView(PlayerState player)
        {
            return new { player.Gold, InUseSkinID = player.InUseSkin };
        }

        private PlayerState FindByAccessToken(string authorization)
        {
            const string scheme = "Bearer ";
            if (authorization == null || !authorization.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string token = authorization.Substring(scheme.Length).Trim();
            return this.state.Players.FirstOrDefault(p => p.AccessToken == token);
        }

        /// <summary>
        /// Gives the player a new one-time token, which replaces (and so revokes) the one it had.
        /// </summary>
        private static object NewOneTimeToken(PlayerState player)
        {
            player.OneTimeToken = NewToken();
            player.ExpireUntil = DateTime.UtcNow.Add(TokenLifetime);
            return new { Token = player.OneTimeToken, ExpireUntil = player.ExpireUntil.ToString(ExpireFormat) };
        }

        private void Save()
        {
            string full = Path.GetFullPath(this.stateFile);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full + ".tmp", JsonConvert.SerializeObject(this.state, Formatting.Indented));
            File.Move(full + ".tmp", full, true);
        }

        private static bool TryInt(NameValueCollection values, string name, int min, int max, out int value)
        {
            return int.TryParse(values[name], out value) && value >= min && value <= max;
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static (int, Dictionary<string, object>) Ok(string name = null, object value = null)
        {
            var body = new Dictionary<string, object>();
            if (name != null)
            {
                body[name] = value;
            }

            return (200, body);
        }

        private static (int, Dictionary<string, object>) Error(int status, string message)
        {
            return (status, new Dictionary<string, object> { ["Error"] = message });
        }
    }
}
