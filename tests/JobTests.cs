/*
 * Plays the game end to end, one test per feature. Each test opens a Play (disposed when the test
 * ends), runs frames until named objects appear, clicks or presses them through Host, and checks
 * the outcome in PlayerPrefs, on-screen TexturedNumber values, private game fields read with
 * Play.Field, and Api observables resolved with play.Await. Progress a test needs, such as cleared
 * stages or coins, is written first through the Api or PlayerPrefs, followed by play.Restart and a
 * fresh wait for GameTop, so the screens are built again from that state.
 */
using System.IO;
using System.Linq;
using Albevio.Battle;
using Assets.Scenes;
using Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima;
using UnityEngine;
using UnityEngine.UI;
using WeChatSDK;
using Xunit;

namespace Sukima.Tests
{
    /// <summary>
    /// One test a job, played as a player would: through the example's scenes, the game's code and the server stand-in.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Boot_FetchesTheAdConfigInitialisesTheSdksAndOpensGameTop()
        {
            // UntilGameTop returning means boot is done, so the ad list, the ad SDK's AppId and
            // the WeChat flag are all expected to be set by then.
            using var play = new Play();
            play.UntilGameTop();

            var ads = play.Utility.byteDanceAdConfigModel.TiktokInfoList;
            Assert.Equal(new[] { "continue", "double coin" }, ads.Select(ad => ad.Code));
            // The ad SDK takes the AppID of the first listed entry, here the "continue" ad.
            Assert.Equal(ads[0].AppID, AdSdkManager.Instance.AppId);
            Assert.True(WeChatSDKManager.Instance.IsInitialized);
        }

        [Fact]
        public void Boot_OpensGameTopWhenTheServerAnswersAnError()
        {
            // With the server down, boot still reaches GameTop, and the failed call then shows an
            // ApiErrorWindow; the two waits run in that order.
            using var play = new Play(serverUp: false);
            play.Until(() => Host.Find("GameTop") != null);
            play.Until(() => Host.Find("ApiErrorWindow") != null);

            // An ad config that lists no ads.
            var asked = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // While the block lasts only this ad-config request gets the given reply, and asked
            // collects each request line the server receives.
            using (Play.Answering(asked, ("GET /v1/tiktok-info/kaba-cn", 200, "{\"TiktokInfoList\":[]}")))
            {
                // An empty ad list must not stop boot from reaching GameTop after a restart.
                play.Restart();
                play.Until(() => Host.Find("GameTop") != null);
            }
        }

        [Fact]
        public void SignIn_RegistersANewPlayerConfirmsItOnReturnAndRenewsAStaleToken()
        {
            using var play = new Play();
            play.UntilGameTop();
            // The first boot registers a new player and stores its id.
            var id = PlayerPrefs.GetString("RentevanId");
            Assert.False(string.IsNullOrEmpty(id));

            // A stale one-time token must be replaced on the next boot while the stored id is
            // kept, so the player is confirmed rather than registered again.
            PlayerPrefs.SetString("OneTimeToken", "stale");
            play.Restart();
            play.UntilGameTop();

            Assert.Equal(id, PlayerPrefs.GetString("RentevanId"));
            Assert.NotEqual("stale", PlayerPrefs.GetString("OneTimeToken"));
            Assert.NotNull(Host.Find("Coins"));

            // A confirmation, a registration or a one-time token that the server refuses ends the sign-in without an error.
            var asked = new System.Collections.Concurrent.ConcurrentQueue<string>();
            using (Play.Answering(asked))
            {
                // Ended gives null when the call finishes without an error; this first call still
                // has the AccessToken set.
                Assert.Null(play.Ended(play.Utility.Api.InitializeUserData()));
                // Without an AccessToken the call takes another sign-in step, which must also end
                // quietly when refused.
                PlayerPrefs.DeleteKey("AccessToken");
                Assert.Null(play.Ended(play.Utility.Api.InitializeUserData()));
            }
            // With a confirmed AccessToken and no one-time token, only the id lookup is answered,
            // and boot is expected to go on to the POST for a new one-time token.
            PlayerPrefs.SetString("AccessToken", "confirmed");
            PlayerPrefs.DeleteKey("OneTimeToken");
            using (Play.Answering(asked, ("GET /v1/rentevan_ids", 200, "{\"RentevanId\":{\"RentevanId\":\"" + id + "\",\"Permission\":1}}")))
            {
                play.Restart();
                play.Until(() => asked.Contains("POST /v1/onetime_token"));
                // Extra frames while the block still holds let the refused token request be
                // handled before normal replies return.
                Host.Run(0.3f);
            }
            // Across all the refused paths above, no log line may start with Exception.
            Assert.DoesNotContain(play.Log, line => line.StartsWith("Exception"));
        }

        [Fact]
        public void StageList_ShowsBestScoresLocksStagesPastTheLastClearedAndStartsAnUnlockedOne()
        {
            using var play = new Play();
            play.UntilGameTop();
            // Stage 1 is recorded on the server with 400 points and a best chain of 4, while
            // LastClearedStage is kept on the device, so both are set before the restart.
            play.Await(play.Utility.Api.CompleteStageObservable(1, 400, 4, true, false, 0));
            PlayerPrefs.SetInt("LastClearedStage", 1);
            play.Restart();
            play.UntilGameTop();

            play.Click("StageButton");
            // Counts the stage buttons by probing the 1st to 9th Stage(Clone), so this holds only
            // while StageCount is at most 9.
            Assert.Equal(StageManager.StageCount, Enumerable.Range(1, 9).Count(n => Host.Find("Stage(Clone)", n) != null));
            Assert.Equal(400, Number(play.Find("Stage(Clone)", 1), "Score"));
            Assert.Equal(4, Number(play.Find("Stage(Clone)", 1), "BestChain"));
            // LastClearedStage 1 unlocks stage 2, the one after it, and keeps stage 3 locked.
            Assert.False(play.Find("Stage(Clone)", 2).GetComponent<Stage>().Lock);
            Assert.True(play.Find("Stage(Clone)", 3).GetComponent<Stage>().Lock);

            // A locked stage ignores the click: after 0.2 s GameTop is still there.
            play.Click("Stage(Clone)", 3);
            Host.Run(0.2f);
            Assert.NotNull(Host.Find("GameTop"));
            play.Click("Stage(Clone)", 2);
            play.Until(() => Host.Find("SukimaGame") != null);
            // currentGameStage is zero-based: the second button starts stage index 1.
            Assert.Equal(1, Play.Field(play.Get<SukimaGame>("SukimaGame"), "currentGameStage"));
        }

        [Fact]
        public void StartButton_PlaysTheStageAfterTheLastCleared()
        {
            using var play = new Play();
            play.UntilGameTop();
            // Cleared stage 2 makes the third stage start, at zero-based index 2, using the very
            // object StageManager.Stages[2] as its level data.
            PlayerPrefs.SetInt("LastClearedStage", 2);
            play.Restart();
            play.UntilGameTop();

            play.Click("Start");
            var game = play.UntilGameStarted();
            Assert.Equal(2, Play.Field(game, "currentGameStage"));
            Assert.Same(StageManager.Stages[2], Play.Field(game, "levels"));
        }

        [Fact]
        public void Coins_ShowsThePlayersGoldOnGameTop()
        {
            using var play = new Play();
            play.UntilGameTop();
            // A new player starts with 0 coins.
            Assert.Equal(0, play.Get<TexturedNumber>("Coins").Value);
            // Worked number: 2500 points and chain 3 give 5 × 3 + √(2500 / 25) = 15 + 10 = 25
            // coins, the formula the stage-clear test checks on PopCoins.
            play.Await(play.Utility.Api.CompleteStageObservable(1, 2500, 3, true, false, 0));
            play.Restart();
            play.UntilGameTop();

            Assert.Equal(5 * 3 + 10, play.Get<TexturedNumber>("Coins").Value);
            // 25 has two digits, so Coins shows two digit children.
            Assert.Equal(2, play.Find("Coins").transform.childCount);
        }

        [Fact]
        public void AudioAndDescription_TogglesAreExclusiveSlidersSetVolumesMuteAndSaveCloses()
        {
            using var play = new Play();
            play.UntilGameTop();
            var audioSetting = play.Find("AudioSetting").transform;
            var descriptionPanel = play.Find("DescriptionPanel").transform;

            // A toggle that turns on brings its panel to the last sibling index, which draws on
            // top.
            play.Click("Audio");
            Assert.Equal(audioSetting.parent.childCount - 1, audioSetting.GetSiblingIndex());
            // Turning Description on turns Audio off, and the other way round.
            play.Click("Description");
            Assert.False(play.Get<Toggle>("Audio").isOn);
            Assert.Equal(descriptionPanel.parent.childCount - 1, descriptionPanel.GetSiblingIndex());
            play.Click("Audio");
            Assert.False(play.Get<Toggle>("Description").isOn);

            // Slide presses, sets the slider and releases; the BGM source follows the value.
            Host.Slide(play.Find("BgmSlider"), 0.25f);
            Assert.Equal(0.25f, play.Utility.BgmSource.volume);
            // Muting SE zeroes both the source and its slider; the second click brings volume 1
            // back.
            play.Click("SeMute");
            Assert.Equal(0f, play.Utility.SeSource.volume);
            Assert.Equal(0f, play.Get<Slider>("SeSlider").value);
            play.Click("SeMute");
            Assert.Equal(1f, play.Utility.SeSource.volume);

            // Save turns Audio off and sends its panel back to sibling index 0, behind the others.
            play.Click("Save");
            Assert.False(play.Get<Toggle>("Audio").isOn);
            Assert.Equal(0, audioSetting.GetSiblingIndex());
        }

        [Fact]
        public void SkinShop_OpensScrollsBuysWhenRichEnoughSetsAndCloses()
        {
            using var play = new Play();
            play.UntilGameTop();
            play.Click("SkinButton");
            play.Until(() => Host.Find("SkinShop") != null);
            Assert.NotNull(Host.Find("Set"));

            // The right arrow moves to the second skin, whose price image is SkinPrice2.
            play.Click("ScrollRight");
            Assert.Equal("GameAssets/SkinPrice2", play.Find("Price").GetComponent<RawImage>().texture.name);
            // No closes the confirm dialog without buying.
            play.Click("Buy");
            play.Click("No");
            Assert.Null(Host.Find("Yes"));
            // Yes with 0 coins leaves skin 1 locked.
            play.Click("Buy");
            play.Click("Yes");
            Host.Run(0.5f);
            Assert.True(play.Utility.SkinCollection.Skins[1].Locked);

            // Worked number: 250000 points and chain 0 give 0 + √(250000 / 25) = 100 coins; the
            // wait below for Coins 0 shows the purchase spends them all.
            play.Await(play.Utility.Api.CompleteStageObservable(1, 250000, 0, true, false, 0));
            play.Restart();
            play.UntilGameTop();
            play.Click("SkinButton");
            play.Until(() => Host.Find("SkinShop") != null);
            play.Click("ScrollLeft");
            play.Click("ScrollRight");
            play.Click("ScrollRight");
            play.Click("Buy");
            play.Click("Yes");
            // The three conditions together mark the purchase as done, ScrollLeft being
            // interactable again among them.
            play.Until(() => !play.Utility.SkinCollection.Skins[1].Locked && play.Get<TexturedNumber>("Coins").Value == 0 && play.Get<Button>("ScrollLeft").interactable);
            // Buying also selects the bought skin, and Set is shown for it.
            Assert.Equal(1, play.Utility.SkinCollection.SelectedSkinIndex);
            Assert.NotNull(Host.Find("Set"));

            // Set applies the skin on show: after left the selection is index 0, after right index
            // 1.
            play.Click("ScrollLeft");
            play.Click("Set");
            play.Until(() => play.Utility.SkinCollection.SelectedSkinIndex == 0);
            play.Click("ScrollRight");
            play.Click("Set");
            play.Until(() => play.Utility.SkinCollection.SelectedSkinIndex == 1);
            play.Click("Close");
            Assert.Null(Host.Find("SkinShop"));
            var user = play.Await(play.Utility.Api.GetUserInformationObservable());
            // Server skin ids are one above the collection indexes: index 1 is id 2, and the
            // player owns ids 1 and 2.
            Assert.Equal(2, user.Data.Player.InUseSkinID);
            Assert.Equal(new[] { 1, 2 }, play.Await(play.Utility.Api.GetUserSkinsObservable(false)).Data.SkinList);
        }

        [Fact]
        public void DebugButtons_CompleteStagesOneToThreeAndCheckThePreferencesKey()
        {
            using var play = new Play();
            play.UntilGameTop();
            // Debug1 completes stages 1 to 3 through the Api and reports it in DebugText, leaving
            // three stage entries on the server.
            play.Click("Debug1");
            play.Until(() => play.Get<Text>("DebugText").text.Contains("Finished 3 stage"));
            Assert.Equal(3, play.Await(play.Utility.Api.GetStagesDataObservable(false)).Data.StageList.Length);

            // Debug2 adds the Neko key only when it is missing, so the second click reports it
            // present and the value stays as first written.
            play.Click("Debug2");
            Assert.Contains("Added new key", play.Get<Text>("DebugText").text);
            play.Click("Debug2");
            Assert.Contains("already in user preferences", play.Get<Text>("DebugText").text);
            Assert.Equal("Nyaaaaaaa", PlayerPrefs.GetString("Neko"));
        }

        [Fact]
        public void Game_CountsDownMovesObstaclesAndAHitGivesTheNextLevelPointsChainAndTimeBonus()
        {
            using var play = new Play();
            play.UntilGameTop();
            // The countdown must still be above 1 once the fade has gone, before play starts.
            play.Click("Start");
            play.Until(() => Host.Find("Fade") == null);
            var countdown = play.Get<TexturedNumber>("Countdown");
            Assert.True(countdown.Value > 1);
            var game = play.UntilGameStarted();

            // Over 0.3 s the circle obstacle both moves vertically and turns.
            var circle = play.Find("Circle(Clone)").transform;
            var before = circle.localPosition;
            var angle = circle.localEulerAngles.z;
            Host.Run(0.3f);
            Assert.NotEqual(before.y, circle.localPosition.y);
            Assert.NotEqual(angle, circle.localEulerAngles.z);

            // Wait for the gap: the circle far enough from the line of fire for the shot's flight.
            play.Until(() => Mathf.Abs(circle.localPosition.y) > 180f);
            // The timer before the shot, to measure the time bonus against.
            var timer = play.Get<TexturedNumber>("Timer").Value;
            // Only pointer-down is sent; the shot must fire on it.
            Host.Press(play.Find("Shoot"));
            // A hit moves play to level 2; the checks wait for the level transition to end and one
            // more second.
            play.Until(() => (int)Play.Field(game, "currentLevelInPlay") == 2);
            play.Until(() => !(bool)Play.Field(game, "isLevelTransition"));
            Host.Run(1f);

            // The first hit gives chain 1 and between 101 and 198 points, and the timer may be at
            // most 2 below its value at the shot.
            Assert.Equal(1, play.Get<TexturedNumber>("Chain").Value);
            Assert.InRange(play.Get<TexturedNumber>("Points").Value, 101, 198);
            Assert.True(play.Get<TexturedNumber>("Timer").Value >= timer - 2);

            // At 4 the timer digits use the red sheet and at 20 the white one; a frame runs after
            // each change so the display updates.
            play.Get<TexturedNumber>("Timer").Value = 4;
            Host.RunFrame();
            Assert.Equal("GameAssets/RedNumbers", play.Find("TimerDigit").GetComponent<RawImage>().texture.name);
            play.Get<TexturedNumber>("Timer").Value = 20;
            Host.RunFrame();
            Assert.Equal("GameAssets/WhiteNumbers", play.Find("TimerDigit").GetComponent<RawImage>().texture.name);
        }

        [Fact]
        public void GameOver_ShowsTheResultContinuesAfterAnAdAndReturnReportsTheResult()
        {
            using var play = new Play();
            play.UntilGameTop();
            play.Click("Start");
            var game = play.UntilGameStarted();
            // Its x scale reaching 1 marks the result panel as fully shown.
            var panel = play.Find("ResultPanel").transform;

            // Timer 1 runs out almost at once and ends the game.
            play.Get<TexturedNumber>("Timer").Value = 1;
            play.Until(() => panel.localScale.x == 1f && Host.Find("GameOverLabel") != null);
            // Continue appears only after the video ad has played.
            Assert.Null(Host.Find("Continue"));
            play.Click("Video");
            Assert.Contains(play.Log, line => line.StartsWith("AdSdk: played rewarded ad"));
            play.Click("Continue");
            // Continuing resumes the game with 30 seconds on the timer.
            play.Until(() => !(bool)Play.Field(game, "isGameOver"));
            Assert.Equal(30, play.Get<TexturedNumber>("Timer").Value);

            // The second game over takes no ad; Return goes back to GameTop.
            play.Get<TexturedNumber>("Timer").Value = 1;
            play.Until(() => (bool)Play.Field(game, "isGameOver") && panel.localScale.x == 1f);
            play.Until(() => Host.Find("Return") != null);
            play.Click("Return");
            play.UntilGameTop();
            // The failed stage is still reported: the server holds exactly one stage entry.
            Assert.Single(play.Await(play.Utility.Api.GetStagesDataObservable(false)).Data.StageList);
        }

        [Fact]
        public void StageClear_TransfersPointsDoublesCoinsAfterAnAdSharesAndGoesToTheNextStage()
        {
            using var play = new Play();
            play.UntilGameTop();
            play.Click("Start");
            var game = play.UntilGameStarted();
            var panel = play.Find("ResultPanel").transform;
            // A high timer leaves time to clear every level by shooting.
            play.Get<TexturedNumber>("Timer").Value = 99;

            while (!(bool)Play.Field(game, "stageCleared") || (bool)Play.Field(game, "isGameStarted"))
            {
                // Each round waits up to 30 s until the game is over or a level is in play with no
                // bullet left, then shoots; the loop ends once the stage is cleared and play has
                // stopped.
                play.Until(() => (bool)Play.Field(game, "isGameOver") || (!(bool)Play.Field(game, "isLevelTransition") && Host.Find("Bullet(Clone)") == null), 30f);
                Host.Press(play.Find("Shoot"));
                Host.Run(0.1f);
            }
            play.Until(() => panel.localScale.x == 1f && Host.Find("GetPoints") != null);
            var score = (int)Play.Field(game, "trueGamePoints");
            var chain = (int)Play.Field(game, "maxChain");
            Assert.True(score > 0);
            // The points move from the game counter to ResultPoints, and this must finish before
            // GetPoints is clicked.
            play.Until(() => play.Get<TexturedNumber>("Points").Value == 0 && play.Get<TexturedNumber>("ResultPoints").Value > 0);

            play.Click("GetPoints");
            // Coins are 5 per best chain plus the whole square root of score / 25: chain 4 and 400
            // points give 20 + 4 = 24.
            var coins = 5 * chain + (int)Mathf.Sqrt(score / 25f);
            Assert.Equal(coins.ToString(), play.Get<Text>("PopCoins").text);
            // DoubleCoins doubles the shown amount, and Share leaves the WeChat manager's log
            // line.
            play.Click("DoubleCoins");
            Assert.Equal((2 * coins).ToString(), play.Get<Text>("PopCoins").text);
            play.Click("Share");
            Assert.Contains("WeChatSDK: shared a screenshot", play.Log);

            // Next starts zero-based stage 1, stores stage 1 as last cleared, puts the doubled
            // amount in the server's gold and shows stage number 2.
            play.Click("Next");
            play.Until(() => (int)Play.Field(game, "currentGameStage") == 1 && !(bool)Play.Field(game, "lockedTransition"));
            Assert.Equal(1, PlayerPrefs.GetInt("LastClearedStage"));
            Assert.Equal(2 * coins, play.Await(play.Utility.Api.GetUserInformationObservable()).Data.Player.Gold);
            Assert.Equal(2, play.Get<TexturedNumber>("StageNumber").Value);
        }

        [Fact]
        public void LevelEditor_SavesTheLevelInPlayAndLoadsItBack()
        {
            using var play = new Play();
            play.UntilGameTop();
            play.Click("Start");
            play.UntilGameStarted();
            var level = play.Find("Level");
            // Saved under Resources/Levels beside the test binaries, so the resource path
            // Levels/Saved finds it.
            var saved = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Resources", "Levels", "Saved.json");
            LevelConstructor.SaveLevelLayout(saved, level);

            GameObject loaded = null;
            // loaded is read straight after Subscribe with no frame run, so LoadNewLevel must emit
            // within the Subscribe call; the file is deleted afterwards.
            UniRx.Observable.Subscribe(LevelConstructor.LoadNewLevel("Loaded", "Levels/Saved", level.transform.parent, new UniRx.Subject<float>()), x => loaded = x);
            File.Delete(saved);
            var original = level.GetComponent<GameLevel>().Containers;
            var copy = loaded.GetComponent<GameLevel>().Containers;
            // Container count, the first container's position, its first obstacle's type and the
            // last point of its path must survive the round trip.
            Assert.Equal(original.Length, copy.Length);
            Assert.Equal(original[0].transform.localPosition, copy[0].transform.localPosition);
            Assert.Equal(original[0].Obstacles[0].GetComponent<Obstacle>().Type, copy[0].Obstacles[0].GetComponent<Obstacle>().Type);
            Assert.Equal(original[0].Obstacles[0].GetComponent<PathNavigation>().Path.Last().Position, copy[0].Obstacles[0].GetComponent<PathNavigation>().Path.Last().Position);

            // A newly constructed level holds a plank container, then a circle container.
            UniRx.Observable.Subscribe(LevelConstructor.ConstructNewLevel("New", level.transform.parent, new UniRx.Subject<float>(), null), x => loaded = x);
            Assert.Equal(new[] { Obstacle.ObstacleType.Plank, Obstacle.ObstacleType.Circle },
                loaded.GetComponent<GameLevel>().Containers.Select(c => c.Obstacles[0].GetComponent<Obstacle>().Type));
        }

        [Fact]
        public void Others_AssetBundleDataLoggerSignInWithAppleInfoUnusedApiCallsAndReceivedCoins()
        {
            using var play = new Play();
            play.UntilGameTop();
            var api = play.Utility.Api;
            Assert.True(play.Await(api.GetServerInfoObservable()).Success);
            var token = PlayerPrefs.GetString("OneTimeToken");
            // A one-time token passes its test once; a second test of the same token fails.
            Assert.True(play.Await(api.TestOneTimeTokenObservable(token)).Success);
            Assert.False(play.Await(api.TestOneTimeTokenObservable(token)).Success);

            play.Click("Start");
            var game = play.UntilGameStarted();
            AssetBundle bundle = null;
            // LoadAssetBundle gets the /v1/system URL of the Play server; the wait ends when the
            // callback hands over a bundle.
            game.StartCoroutine(game.LoadAssetBundle(play.Server.Url + "/v1/system", ab => bundle = ab));
            play.Until(() => bundle != null);

            // DataLogger writes a line and reads it back from the same file in the Play folder.
            var log = new DataLogger(Path.Combine(play.Folder, "log.txt"));
            log.WriteLog(writer => writer.WriteLine("chain 3"));
            string line = null;
            log.ReadLog(reader => line = reader.ReadLine());
            Assert.Equal("chain 3", line);

            // The second Write does not replace the first: the reader still gives apple-1.
            new SIWAUserInfoWriter().Write(new SIWAUserInfo { userId = "apple-1" });
            new SIWAUserInfoWriter().Write(new SIWAUserInfo { userId = "apple-2" });
            Assert.Equal("apple-1", new SIWAUserInfoReader().Read().userId);

            var coins = play.Utility.GameCoins;
            // RecieveGameCoins counts GainedCoins up to 45 and adds 45 to the player's GameCoins.
            play.Get<ResultPanel>("ResultPanel").RecieveGameCoins(45);
            play.Until(() => play.Get<TexturedNumber>("GainedCoins").Value == 45);
            Assert.Equal(coins + 45, play.Utility.GameCoins);
        }
    
        /// <summary>
        /// Value of the first direct child with that name; with no such child the test fails,
        /// naming it.
        /// </summary>
        private static int Number(GameObject parent, string name)
        {
            for (var i = 0; i < parent.transform.childCount; i++)
            {
                if (parent.transform.GetChild(i).name == name)
                {
                    return parent.transform.GetChild(i).GetComponent<TexturedNumber>().Value;
                }
            }
            throw new Xunit.Sdk.XunitException("no child " + name);
        }
    }
}
