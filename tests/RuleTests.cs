/*
 * Checks the game's own rules by driving its components directly. Component tests (numbers, paths)
 * start the engine on an empty scene, build GameObjects by hand and fill their private fields
 * through Play.SetField. API, coin, stage, chain and shop tests start a full Play and sign in
 * first. They read and write private state with Play.Field, Play.SetField and RuleTests.Call, and
 * they wait on the game's observables with Play.Await, which runs frames until the first value.
 * All tests share the static Host and PlayerPrefs, so they rely on the assembly attribute in
 * Play.cs that turns off parallel test runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Albevio.Battle;
using Assets.Scenes;
using Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima;
using Assets.Scenes.SyleRo;
using Assets.Scenes.SyleRo.Models;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Sukima.Tests
{
    // The rules the jobs rest on, through the game's own code: numbers, paths, the API manager's token and error
    // handling, the coin formula, stage progress, reward points and the skin shop's wrap-around.
    internal static class RuleTests
    {
        /// <summary>
        /// A scene name that no real scene uses, so registering it cannot collide with the
        /// example's scenes.
        /// </summary>
        private const string EmptyScene = "RuleTests.Empty";

        // The engine on an empty scene, for the rules that need no server and no game scene.
        internal static void StartEmpty()
        {
            // The builder does nothing, so the engine has no objects before the test creates its
            // own. Starting again on every call also drops whatever objects the previous test
            // made.
            Host.RegisterScene(EmptyScene, () => { });
            Host.Start(EmptyScene);
        }

        /// <summary>
        /// Invokes a non-public instance method found on the target's runtime type. If no such
        /// method exists, GetMethod returns null and Invoke throws a NullReferenceException. An
        /// overloaded name throws AmbiguousMatchException. An exception thrown inside the method
        /// arrives wrapped in TargetInvocationException.
        /// </summary>
        internal static object Call(object target, string method, params object[] arguments)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, arguments);
        }
    }

    public class TexturedNumberRuleTests
    {
        /// <summary>
        /// A 10-by-1 digit strip, one cell per digit as Shown reads it. The grown-digit test checks
        /// with Assert.Same that clones get this very instance.
        /// </summary>
        private static readonly Texture Digits = new Texture2D(10, 1);

        /// <summary>
        /// Builds a TexturedNumber with digitCount ready-made digits. automatic sets both
        /// IsAutomatic and IsShowEmptyZero, so only the fixed-width tests show leading zeros. All
        /// private fields are set before Initialize is called.
        /// </summary>
        private static TexturedNumber Number(int digitCount, bool automatic, bool delimiters = false)
        {
            RuleTests.StartEmpty();
            var number = new GameObject("Number", typeof(RectTransform), typeof(TexturedNumber));
            var digits = new TexturedDigit[digitCount];
            for (var i = 0; i < digitCount; i++)
            {
                digits[i] = Digit(number.transform);
            }
            var component = number.GetComponent<TexturedNumber>();
            // The prefabs come from Host.MakePrefab. Their clones are named "Digit(Clone)" and
            // "Comma(Clone)", the names that Children filters on.
            var fields = new Dictionary<string, object>
            {
                ["digits"] = digits, ["delimiters"] = new GameObject[0], ["IsAutomatic"] = automatic, ["IsShowEmptyZero"] = automatic,
                ["IsShowDilimiter"] = delimiters, ["digitPrefab"] = Host.MakePrefab(() => Digit(null).gameObject),
                ["delimiterPrefab"] = Host.MakePrefab(() => new GameObject("Comma", typeof(RectTransform), typeof(RawImage))),
            };
            foreach (var field in fields)
            {
                Play.SetField(component, field.Key, field.Value);
            }
            component.Initialize(Digits, new Texture2D(1, 1));
            return component;
        }

        private static TexturedDigit Digit(Transform parent)
        {
            // Each digit is 30 by 40, so digits and commas get distinct x positions for the
            // delimiter test.
            var digit = new GameObject("Digit", typeof(RectTransform), typeof(RawImage), typeof(TexturedDigit));
            digit.GetComponent<RectTransform>().sizeDelta = new Vector2(30f, 40f);
            // worldPositionStays false keeps the local size. A null parent is used for the prefab
            // template.
            digit.transform.SetParent(parent, false);
            // Links the digit to its own RawImage, the image whose uvRect Shown reads.
            digit.GetComponent<TexturedDigit>().Digit = digit.GetComponent<RawImage>();
            return digit.GetComponent<TexturedDigit>();
        }

        // The number the active digits show (highest first), read from their uvRect: x = 0.1 * digit.
        private static string Shown(TexturedNumber number)
        {
            var shown = "";
            // The digits array runs lowest digit first, and inactive digits are skipped.
            // Prepending each digit therefore builds the string highest first: digits 7, 0, 4 read
            // as "407".
            foreach (var digit in ((TexturedDigit[])Play.Field(number, "digits")).Where(d => d.gameObject.activeSelf))
            {
                var uv = digit.Digit.uvRect;
                Assert.Equal(0.1f, uv.width, 0.0001f);
                // Rounding absorbs float error, so x = 0.7000001 still reads as 7.
                shown = Mathf.RoundToInt(uv.x * 10f) + shown;
            }
            return shown;
        }

        private static GameObject[] Children(TexturedNumber number, string name)
        {
            // A null name returns every child, hidden ones included. Grown digits are counted this
            // way.
            return Enumerable.Range(0, number.transform.childCount).Select(i => number.transform.GetChild(i).gameObject).Where(g => name == null || g.name == name).ToArray();
        }

        [Fact]
        public void FixedDigits_ShowTheValueLowestDigitFirstAndRefuseAValueAboveTheirMaximum()
        {
            var number = Number(3, false);
            // With fixed digits, zero fills every place: "000", not "0".
            Assert.Equal("000", Shown(number));

            number.Value = 407;
            Assert.Equal("407", Shown(number));
            number.Value = 999;
            Assert.Equal("999", Shown(number));
            number.Value = 1000;
            Assert.Equal(999, number.Value);
            Assert.Equal("999", Shown(number));
            // Fixed digits never grow: the 1000 attempt leaves exactly the three built digits.
            Assert.Equal(3, number.transform.childCount);
        }

        [Fact]
        public void AutomaticDigits_GrowFromTheDigitPrefabAndHideTheExtraOnes()
        {
            // One built digit. The rest must come from digitPrefab.
            var number = Number(1, true);
            number.Value = 0;
            Assert.Equal("0", Shown(number));

            number.Value = 12345;
            Assert.Equal(12345, number.Value);
            Assert.Equal("12345", Shown(number));
            var grown = Children(number, "Digit(Clone)");
            // 12345 needs five digits and one was built, so four clones are made.
            Assert.Equal(4, grown.Length);
            Assert.All(grown, g => Assert.Same(Digits, g.GetComponent<RawImage>().texture));
            // Delimiters are off in this test, so no comma clones exist.
            Assert.Empty(Children(number, "Comma(Clone)"));

            number.Value = 7;
            Assert.Equal("7", Shown(number));
            // Going back to 7 keeps all five digits as children. Four of them are only
            // deactivated.
            Assert.Equal(5, number.transform.childCount);
            Assert.Equal(4, Children(number, null).Count(g => !g.activeSelf));
        }

        [Fact]
        public void Delimiters_OneForEveryThreeDigitsBetweenThemAndHiddenWhenFewer()
        {
            var number = Number(1, true, delimiters: true);
            // Seven digits form the groups 1, 234 and 567, so two commas are needed.
            number.Value = 1234567;
            Assert.Equal("1234567", Shown(number));
            var commas = Children(number, "Comma(Clone)");
            Assert.Equal(2, commas.Length);
            var digits = (TexturedDigit[])Play.Field(number, "digits");
            for (var i = 0; i < commas.Length; i++)
            {
                // Between its group's highest digit (3i+2) and the next group's lowest (3i+3), digit 0 rightmost.
                var comma = commas[i].transform.localPosition.x;
                // Digit 0 sits rightmost, so digit 3i+3 has the smaller x and is the lower bound
                // of the range. For i = 0 the comma lies between digits 2 and 3, that is, between
                // 234 and 567.
                Assert.InRange(comma, digits[3 * i + 3].transform.localPosition.x, digits[3 * i + 2].transform.localPosition.x);
            }

            number.Value = 12;
            Assert.Equal("12", Shown(number));
            // At 12, fewer than four digits show, so both commas are hidden but still present.
            Assert.All(commas, c => Assert.False(c.activeSelf));
        }

        [Fact]
        public void SubstractingAFractionKeepsItForTheNextSubtraction()
        {
            var number = Number(2, false);
            number.Value = 30;
            // 30 - 0.4 = 29.6 shows as 29.
            number.SubstractValue(0.4f);
            Assert.Equal(29, number.Value);
            number.SubstractValue(0.4f);
            number.SubstractValue(0.4f);
            // If each fraction were dropped, three subtractions would give 27. Keeping the 1.2 in
            // total gives 28.8, which shows as 28.
            Assert.Equal(28, number.Value);
            Assert.Equal("28", Shown(number));
        }
    }

    public class PathNavigationRuleTests
    {
        private static PathNavigation.PathPoint Point(float x, float speed = 0f, float delay = 0f, bool reset = false)
        {
            // A speed above zero marks the point as a speed changer. The default 0 leaves the
            // speed as it was.
            return new PathNavigation.PathPoint { Position = new Vector3(x, 0f, 0f), IsSpeedChanger = speed > 0f, SpeedOnExit = speed, TimeDelayOnExit = delay, IsResetPoint = reset };
        }

        // An active object on the path, at its first point (as ObstacleConstructor places it).
        private static Transform Mover(params PathNavigation.PathPoint[] path)
        {
            RuleTests.StartEmpty();
            var mover = new GameObject("Mover", typeof(RectTransform), typeof(PathNavigation));
            // Starts the mover exactly on the first point.
            mover.transform.localPosition = path[0].Position;
            var navigation = mover.GetComponent<PathNavigation>();
            navigation.Path = path;
            // Marked active so that the next frames move it.
            navigation.IsActive = true;
            return mover.transform;
        }

        // Runs frames until done(x, previous x); returns every x on the way.
        private static List<float> Until(Transform mover, System.Func<float, float, bool> done)
        {
            // Seeded with the start x, so the first check already has a previous x.
            var xs = new List<float> { mover.localPosition.x };
            Assert.True(Host.RunUntil(() =>
            {
                xs.Add(mover.localPosition.x);
                return done(xs[xs.Count - 1], xs[xs.Count - 2]);
            }, 3f), "timed out");
            return xs;
        }

        [Fact]
        public void AnObjectTurnsBackAtTheLastPointAndAtTheFirst()
        {
            var mover = Mover(Point(0f, speed: 300f), Point(80f), Point(160f));
            // Runs until x first decreases, which is the turn at the last point, 160.
            var up = Until(mover, (x, before) => x < before);
            // The range around 160 allows for a frame's step of overshoot either side.
            Assert.InRange(up.Max(), 137f, 168f);
            var down = Until(mover, (x, before) => x > before);
            Assert.InRange(down.Min(), -8f, 23f);
            // Moving right again past 110 shows it also turned at the first point.
            Until(mover, (x, before) => x > 110f);
            // Movement stays on x only.
            Assert.Equal(0f, mover.localPosition.y);

            // A shorter path, given past its end, starts from its first point.
            mover.GetComponent<PathNavigation>().Path = new[] { Point(0f, speed: 300f), Point(40f) };
            // The mover is past 110, beyond the new path's end at 40. Reaching x < 30 shows it
            // started again from the first point.
            Until(mover, (x, before) => x < 30f);
        }

        [Fact]
        public void AResetPointPutsTheObjectBackAtTheFirstPoint()
        {
            var mover = Mover(Point(0f, speed: 300f), Point(160f), Point(80f, reset: true));
            // The first decrease is the turn at 160.
            Until(mover, (x, before) => x < before);
            // Moving back, the reset shows as a jump of more than 40 to the left.
            var xs = Until(mover, (x, before) => x < before - 40f);
            // The last x before the jump lies at or just past the reset point at 80.
            Assert.InRange(xs[xs.Count - 2], 80f, 110f);
            // The reset lands exactly on the first point, not near it.
            Assert.Equal(Vector3.zero, mover.localPosition);
            // On to the point after the first.
            Until(mover, (x, before) => x > 120f);
        }

        [Fact]
        public void ASpeedChangerPointSetsTheSpeedOnItsExit()
        {
            var mover = Mover(Point(0f, speed: 200f), Point(120f, speed: 400f));
            // Well after the start, on the first point's exit speed of 200.
            Until(mover, (x, before) => x > 30f);
            Host.RunFrame();
            var start = mover.localPosition.x;
            Host.RunFrame();
            // Speed is measured as the distance moved in one frame divided by its deltaTime,
            // within 1 unit per second.
            Assert.Equal(200f, (mover.localPosition.x - start) / Time.deltaTime, 1f);

            // The first decrease is the turn at 120, whose exit speed is 400.
            Until(mover, (x, before) => x < before);
            start = mover.localPosition.x;
            Host.RunFrame();
            // Negative, because it now moves back toward 0.
            Assert.Equal(-400f, (mover.localPosition.x - start) / Time.deltaTime, 1f);
        }

        [Fact]
        public void ADelayPointHoldsTheObjectThenLetsItGoOn()
        {
            var mover = Mover(Point(0f, speed: 300f), Point(120f, delay: 0.5f));
            // Just short of the delay point at 120.
            Until(mover, (x, before) => x > 97f);
            var held = 0f;
            // Adds deltaTime for each frame in which x did not change. The ">= 0f" is always true
            // and only lets the sum run inside the condition. The wait ends once the mover heads
            // back.
            Until(mover, (x, before) => (held += x == before ? Time.deltaTime : 0f) >= 0f && x < before);
            // A range around the point's 0.5-second delay, allowing for frame steps.
            Assert.InRange(held, 0.4f, 0.7f);
        }
    }

    public class ApiManagerRuleTests : System.IDisposable
    {
        /// <summary>
        /// Expiry given to the copied token.
        /// </summary>
        private const string Expiry = "2099-01-01 00:00:00";
        private readonly List<string> lines = new List<string>();

        public ApiManagerRuleTests()
        {
            // xUnit makes a new instance for each test, so each test collects only its own log
            // lines. Dispose unhooks the handler.
            Host.Logged += this.lines.Add;
        }

        public void Dispose()
        {
            Host.Logged -= this.lines.Add;
        }

        private int Logged(string line)
        {
            // Counts exact matches only, such as "Error: 401".
            return this.lines.Count(l => l == line);
        }

        private static UserData User(ApiManager api)
        {
            return (UserData)Play.Field(api, "userData");
        }

        [Fact]
        public void AUsedOneTimeTokenGets401RenewsTheTokenOnceAndSucceeds()
        {
            using var play = new Play();
            play.UntilGameTop();
            var api = play.Utility.Api;
            // Copies the current one-time token before the next request uses it.
            var used = new OneTimeToken { Token = User(api).OneTimeToken.Token, ExpireUntil = Expiry };
            Assert.True(play.Await(api.GetUserInformationObservable()).Success);

            // Each call has its own copy of the renewal.
            var calls = new (string Name, System.Func<bool> Succeeds)[]
            {
                ("stages", () => play.Await(api.GetStagesDataObservable(false)).Success),
                ("skins", () => play.Await(api.GetUserSkinsObservable(false)).Success),
                ("set skin", () => play.Await(api.SetSkinObservable(1, false)).Success),
                ("won stage", () => play.Await(api.CompleteStageObservable(1, 0, 20, true, false, 0)).Success),
                ("buy skin", () => play.Await(api.PurchaseSkinObservable(2, false)).Success),
            };
            foreach (var call in calls)
            {
                this.lines.Clear();
                // Puts the used token back before each call.
                User(api).OneTimeToken = used;
                Assert.True(call.Succeeds(), call.Name);
                // Exactly one 401 per call: the first try is refused, and the retry after renewal
                // succeeds.
                Assert.Equal(1, this.Logged("Error: 401"));
                Assert.NotEqual(used.Token, User(api).OneTimeToken.Token);
                // The renewed token is also saved to PlayerPrefs under "OneTimeToken".
                Assert.Equal(User(api).OneTimeToken.Token, PlayerPrefs.GetString("OneTimeToken"));
            }

            // When the renewal fails too, the retry's 401 is answered, not retried again.
            this.lines.Clear();
            // An unknown access token makes the renewal fail as well.
            User(api).AccessToken = "unknown";
            User(api).OneTimeToken = used;
            var response = play.Await(api.GetStagesDataObservable(false));
            Assert.False(response.Success);
            Assert.Equal(401L, response.ErrorCode);
            // Extra frames give any further request time to log. After them, the count is still
            // three 401 lines.
            Host.Run(0.3f);
            Assert.Equal(3, this.Logged("Error: 401"));
        }

        [Fact]
        public void ARefusedRequestAnswersItsErrorCodeWithoutRetrying()
        {
            using var play = new Play();
            play.UntilGameTop();
            var api = play.Utility.Api;
            var token = User(api).OneTimeToken.Token;
            // Skin 3 and skin 4 are refused, and gold is still 0.
            var purchase = play.Await(api.PurchaseSkinObservable(3, false));
            Assert.False(purchase.Success);
            Assert.Equal(403L, purchase.ErrorCode);
            var set = play.Await(api.SetSkinObservable(4, false));
            Assert.False(set.Success);
            Assert.Equal(403L, set.ErrorCode);

            Host.Run(0.3f);
            Assert.Equal(2, this.Logged("Error: 403"));
            // No 401 and an unchanged token show that a 403 leads to no renewal and no retry.
            Assert.Equal(0, this.Logged("Error: 401"));
            Assert.Equal(token, User(api).OneTimeToken.Token);
            var user = play.Await(api.GetUserInformationObservable());
            // The refused calls left gold and the skin in use unchanged.
            Assert.Equal(0, user.Data.Player.Gold);
            Assert.Equal(1, user.Data.Player.InUseSkinID);
        }

        [Fact]
        public void WithTheServerDownARequestAnswersErrorCode0AndShowsTheErrorWindowWhereHandleErrorIsSet()
        {
            using var play = new Play();
            play.UntilGameTop();
            var api = play.Utility.Api;
            Assert.Null(Host.Find("ApiErrorWindow"));
            // Stops the server after sign-in, so requests reach a port where nothing listens.
            play.Server.Dispose();

            var stages = play.Await(api.GetStagesDataObservable(false));
            // With nothing answering, ErrorCode is 0, since there is no HTTP status.
            Assert.Equal((false, 0L), (stages.Success, stages.ErrorCode));
            Assert.Null(Host.Find("ApiErrorWindow"));
            // The loading filter is gone after a failure too.
            Assert.Null(Host.Find("LoadingFilter"));

            var user = play.Await(api.GetUserInformationObservable());
            Assert.Equal((false, 0L), (user.Success, user.ErrorCode));
            // The user-information call shows the error window. The call above with false does
            // not.
            Assert.NotNull(Host.Find("ApiErrorWindow"));
            Assert.Null(Host.Find("LoadingFilter"));
        }
    }

    public class GameRuleTests
    {
        // Signs in, starts the game and waits until its assets are loaded (the countdown begins).
        private static SukimaGame Game(Play play)
        {
            play.UntilGameTop();
            play.Click("Start");
            // Unlike Play.UntilGameStarted, this waits only for the assets, not the countdown, so
            // tests can call private methods before play begins.
            play.Until(() => Host.Find("SukimaGame") != null);
            var game = play.Get<SukimaGame>("SukimaGame");
            play.Until(() => (bool)Play.Field(game, "assetIsLoaded"));
            return game;
        }

        [Fact]
        public void WonStageCoins_FivePerChainPlusRootOfAQuarterOfTheScore_DoubledAfterTheAd_AsTheServerAddsThem()
        {
            using var play = new Play();
            Game(play);
            play.Await(play.Get<ResultPanel>("ResultPanel").Open(play.Get<TexturedNumber>("Points"), 2499, 3, true, 0));
            // The panel's coin count is 24 for these arguments.
            Assert.Equal(24, play.Get<TexturedNumber>("GainedCoins").Value);
            play.Click("GetPoints");
            Assert.Equal("24", play.Get<Text>("PopCoins").text);
            // DoubleCoins doubles the popup from 24 to 48.
            play.Click("DoubleCoins");
            Assert.Equal("48", play.Get<Text>("PopCoins").text);

            var api = play.Utility.Api;
            // The sum of gold from the server after completing a stage with the same score and
            // chain.
            int GoldAfter(bool won, int doubled)
            {
                play.Await(api.CompleteStageObservable(1, 2499, 3, won, false, doubled));
                return play.Await(api.GetUserInformationObservable()).Data.Player.Gold;
            }
            // Gold adds up across calls: 24 first, then 24 + 48 = 72 with doubling, and still 72
            // after a lost stage.
            Assert.Equal(24, GoldAfter(true, 0));
            Assert.Equal(24 + 48, GoldAfter(true, 1));
            Assert.Equal(24 + 48, GoldAfter(false, 0));
        }

        [Fact]
        public void AClearedStageAdvancesTheLastClearedOneKeepsAHigherOneAndStopsAtTheLastStage()
        {
            using var play = new Play();
            var game = Game(play);
            var utility = play.Utility;
            (int, int) Cleared()
            {
                // Runs the private update and returns the in-memory value beside the saved one.
                RuleTests.Call(game, "UpdateLastClearedStage");
                return (utility.LastClearedStage, PlayerPrefs.GetInt("LastClearedStage"));
            }

            Assert.Equal((1, 1), Cleared());
            utility.LastClearedStage = 2;
            // A higher value already held stays at 2, and PlayerPrefs keeps 1, so nothing is
            // written when the stage does not advance.
            Assert.Equal((2, 1), Cleared());
            Play.SetField(game, "currentGameStage", StageManager.StageCount - 1);
            // Clearing at currentGameStage StageCount - 1 stores StageCount - 1 in both places.
            Assert.Equal((StageManager.StageCount - 1, StageManager.StageCount - 1), Cleared());
        }

        [Fact]
        public void AFirstShotHitAddsChainAndCappedBonusPointsAndTimeWhileAHitAfterMoreShotsResetsThem()
        {
            using var play = new Play();
            var game = Game(play);
            Play.SetField(game, "timeLimit", 0);
            var gun = play.Get<BeamGun>("Player");
            var points = play.Get<TexturedNumber>("Points");
            var timer = play.Get<TexturedNumber>("Timer");
            var chain = play.Get<TexturedNumber>("Chain");
            var time = timer.Value;
            // chain shown, chain, best chain, chain bonus
            (int, int, int, int) Chain() => (chain.Value, (int)Play.Field(game, "chain"), (int)Play.Field(game, "maxChain"), (int)Play.Field(game, "chainBonus"));

            gun.ShotCount = 1;
            // Await runs frames until the observable's first value.
            play.Await((UniRx.IObservable<UniRx.Unit>)RuleTests.Call(game, "AddRewardPoints"));
            // The first hit on the first shot starts chain, best chain and bonus at 1.
            Assert.Equal((1, 1, 1, 1), Chain());
            Assert.Equal(1, play.Get<ChainAnimation>("ChainAnimation").Count.Value);
            // The range 100 + 1 to 100 + 98 allows for a bonus above the base 100 that varies.
            Assert.InRange(points.Value, 100 + 1, 100 + 98);
            // trueGamePoints must follow the shown points.
            Assert.Equal(points.Value, Play.Field(game, "trueGamePoints"));
            // A first-shot hit adds 2 to the timer.
            Assert.Equal(time + 2, timer.Value);

            var before = points.Value;
            Play.SetField(game, "chainBonus", 5);
            // The observable is not awaited, so the points and chain checked below change during
            // the call itself.
            RuleTests.Call(game, "AddRewardPoints");
            // A bonus preset to 5 stays at 5 instead of rising, while the chain grows to 2.
            Assert.Equal((2, 2, 2, 5), Chain());
            // The base 100 is multiplied by the bonus of 5, plus the varying extra.
            Assert.InRange(points.Value - before, 5 * 100 + 1, 5 * 100 + 98);

            before = points.Value;
            // Three shots means the hit was not made with the first shot.
            gun.ShotCount = 3;
            RuleTests.Call(game, "AddRewardPoints");
            // Exactly 100, with no bonus.
            Assert.Equal(before + 100, points.Value);
            Assert.Equal(points.Value, Play.Field(game, "trueGamePoints"));
            // The chain and bonus reset to 0, and the best chain keeps 2.
            Assert.Equal((0, 0, 2, 0), Chain());
        }

        [Fact]
        public void TheSkinShopsScrollIndicesWrapAroundAtBothEnds()
        {
            using var play = new Play();
            play.UntilGameTop();
            var shop = (SkinSelectionPanel)Play.Field(play.Get<GameTop>("GameTop"), "skinSelectionWindow");
            // Six skins, so every index below is taken mod 6.
            Assert.Equal(6, play.Utility.SkinCollection.Skins.Length);
            int Left(int centre) => (int)RuleTests.Call(shop, "GetLeftScrollIndex", centre);
            int Right(int centre) => (int)RuleTests.Call(shop, "GetRightScrollIndex", centre);
            int Back(int centre, bool reversed) => (int)RuleTests.Call(shop, "GetBackScrollIndex", centre, reversed);

            // Left of 0 wraps to 5. Left of 3 is 2.
            Assert.Equal((5, 2), (Left(0), Left(3)));
            // Right of 5 wraps to 0. Right of 2 is 3.
            Assert.Equal((0, 3), (Right(5), Right(2)));
            // Behind: two past the centre in the scroll's direction.
            Assert.Equal((3, 0, 1), (Back(1, false), Back(4, false), Back(5, false)));
            // Reversed is centre - 2 mod 6: 3 gives 1, 1 gives 5, and 0 gives 4.
            Assert.Equal((1, 5, 4), (Back(3, true), Back(1, true), Back(0, true)));
        }
    }
}
