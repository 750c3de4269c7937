/*
 * Builds the game's scenes and prefabs in code, one GameObject at a time. Register passes Host a
 * factory for each prefab path and a builder method for each scene name. The builders create UI
 * objects through Make and its small wrappers (Button, Toggle, Slider, Text, Number, Digit), then
 * fill each component's private serialized fields by name through the reflective Set extensions,
 * which return the GameObject so calls can be chained. SkinNames is the one piece of state shared
 * between builders: its length sets both the number of skins and the number of price textures.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Albevio.Battle;
using Assets.Scenes;
using Assets.Scenes.EntryPoint;
using Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima;
using Assets.Scenes.SyleRo;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Sukima.Example
{
    /// <summary>
    /// The game's scenes and prefabs, built in code as their scene and prefab files would hold them
    /// (objects, components, serialized fields). Names of what a player touches are unique.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// The entry scene: the persistent GameController.
        /// </summary>
        public const string Entry = "EntryPoint";

        /// <summary>
        /// Its length of six sets how many Skin prefabs BuildEntryPoint makes and how many price
        /// textures BuildSkinShop loads (SkinPrice1 to SkinPrice6).
        /// </summary>
        private static readonly string[] SkinNames = { "Kawa", "Neko", "Inu", "Usagi", "Kitsune", "Tanuki" };

        /// <summary>
        /// Registers the prefabs the game loads and the three scenes.
        /// </summary>
        public static void Register()
        {
            // Only the circle gets rates, so only its TextureRandomizer has isChanceBased set to
            // true. Its 100 by 100 size gives a collider radius of 50.
            RegisterObstacle("Obstacles/Circle", Obstacle.ObstacleType.Circle, new Vector2(100f, 100f), new[] { 40, 25, 15, 10, 10 });
            // A null rates array sets isChanceBased to false, and the box collider takes the full
            // 40 by 300 size.
            RegisterObstacle("Obstacles/Plank", Obstacle.ObstacleType.Plank, new Vector2(40f, 300f), null);
            RegisterObstacle("Obstacles/PlankHorizontal", Obstacle.ObstacleType.PlankHorizontal, new Vector2(300f, 40f), null);
            Host.RegisterPrefab("GameAssets/Bullet", Host.MakePrefab(() =>
            {
                var bullet = Make("Bullet", null, typeof(RawImage), typeof(Rigidbody2D), typeof(CircleCollider2D));
                // A radius of 10 gives the bullet a 20-unit collision diameter. The RectTransform
                // keeps its default size.
                bullet.GetComponent<CircleCollider2D>().radius = 10f;
                return bullet;
            }));
            // Since C# 5 a foreach variable is fresh on each pass, so each lambda captures its own
            // effect name and each prefab is named after its own path.
            foreach (var effect in new[] { "fire_hit", "enemy_break", "uncurse" })
            {
                Host.RegisterPrefab("GameAssets/" + effect, Host.MakePrefab(() => Make(effect, null, typeof(RawImage), typeof(Animator))));
            }
            Host.RegisterPrefab("GameAssets/KawaSpine", Host.MakePrefab(() => Make("KawaSpine", null, typeof(SkeletonAnimation))));

            // The name passed for the entry scene must match Entry, because the constant is the
            // public name for that scene.
            Host.RegisterScene(Entry, BuildEntryPoint);
            Host.RegisterScene("GameTop", BuildGameTop);
            Host.RegisterScene("SukimaGame", BuildSukimaGame);
        }

        private static void BuildEntryPoint()
        {
            // One Skin per entry in SkinNames, in the same order, handed to SkinCollection as an
            // array.
            var skins = new Skin[SkinNames.Length];
            for (var i = 0; i < skins.Length; i++)
            {
                // A for loop's index is shared by all its passes, so the name is copied into a
                // local. The lambda then captures this pass's name and not whatever i holds when
                // the factory runs.
                var name = SkinNames[i];
                // The factory's result is read back through GetComponent<Skin>. The array
                // therefore holds the Skin components of the prefabs and not the GameObjects.
                skins[i] = Host.MakePrefab(() => Make("Skin" + name, null, typeof(SkeletonAnimation), typeof(Skin))
                    .Set<Skin>("originalMaterial", new Material(Shader.Find("Spine/Skeleton")))
                    .Set<Skin>("lockedMaterial", new Material(Shader.Find("Spine/Locked")))
                    .Set<Skin>("skinName", name)
                    .Set<Skin>("idleAnimationName", "idle")
                    .Set<Skin>("deathAnimationName", "death")
                    .Set<Skin>("victoryAnimationName", "victory")
                    .Set<Skin>("attackAnimationName", "attack")).GetComponent<Skin>();
            }

            // ApiManager, UtilityManager and SkinCollection live on one object. Set<T> on that
            // object picks the component by its type argument.
            var controller = new GameObject("GameController", typeof(ApiManager), typeof(UtilityManager), typeof(SkinCollection));
            controller.tag = "GameController";
            // The string must name the declared field exactly as spelled. Otherwise GetField finds
            // nothing and the reflective Set fails.
            controller.Set<SkinCollection>("avaibleSkins", skins);
            var utility = controller.GetComponent<UtilityManager>();
            // The three audio sources are child objects, so each has its own AudioSource that
            // UtilityManager reaches through its public members.
            utility.BgmSource = Make("Bgm", controller.transform, typeof(AudioSource)).GetComponent<AudioSource>();
            utility.VoiceSource = Make("Voice", controller.transform, typeof(AudioSource)).GetComponent<AudioSource>();
            utility.SeSource = Make("Se", controller.transform, typeof(AudioSource)).GetComponent<AudioSource>();
            // The Component overload of Set is used here. It looks up UtilityManager on the same
            // object and returns that object.
            utility.Set<UtilityManager>("apiManager", controller.GetComponent<ApiManager>());

            // The error window is a child of the controller. Its message Text and close Button are
            // its own children, and ApiErrorWindow's Awake subscribes to that button.
            var errorWindow = Make("ApiErrorWindow", controller.transform, typeof(Image), typeof(ApiErrorWindow));
            errorWindow.Set<ApiErrorWindow>("messageText", Text("ErrorMessage", errorWindow.transform))
                .Set<ApiErrorWindow>("closeButton", Button("ErrorClose", errorWindow.transform));
            var loadingFilter = Make("LoadingFilter", controller.transform, typeof(Image));
            // The loading filter starts hidden and is handed to ApiManager still inactive.
            loadingFilter.SetActive(false);
            controller.Set<ApiManager>("errorWindow", errorWindow.GetComponent<ApiErrorWindow>())
                .Set<ApiManager>("loadingFilter", loadingFilter);
        }

        private static void BuildGameTop()
        {
            var canvas = Make("GameTop", null, typeof(GameTop));
            var top = canvas.GetComponent<GameTop>();
            var root = canvas.transform;

            // GameTop keeps these controls as GameObjects through public members, so .gameObject
            // is taken from each created component.
            top.StartButton = Button("Start", root).gameObject;
            top.Description = Toggle("Description", root).gameObject;
            top.AudioButton = Toggle("Audio", root).gameObject;
            top.SIWAButton = Button("SIWA", root).gameObject;

            top.DescriptionPanel = Make("DescriptionPanel", root, typeof(Image));
            // Only the description text has its string set in code. The other Text objects start
            // empty.
            Text("DescriptionText", top.DescriptionPanel.transform).text = "Shoot the beam through the gaps into the target before the time runs out.";

            top.AudioSetting = Make("AudioSetting", root, typeof(Image));
            // The sliders, mute toggles and save button are children of AudioSetting, so hiding or
            // showing that panel hides or shows all of them.
            var audio = top.AudioSetting.transform;
            top.BgmSlider = Slider("BgmSlider", audio).gameObject;
            top.SeSlider = Slider("SeSlider", audio).gameObject;
            top.VoiceSlider = Slider("VoiceSlider", audio).gameObject;
            top.BgmVolumeButton = Toggle("BgmMute", audio).gameObject;
            top.SeVolumeButton = Toggle("SeMute", audio).gameObject;
            top.VoiceVolumeButton = Toggle("VoiceMute", audio).gameObject;
            top.SaveButton = Button("Save", audio).gameObject;

            var stagePanel = Make("StagePanel", root, typeof(Image));
            // StageContent is created under StagePanel before the panel is deactivated. It is
            // inactive in the hierarchy until the panel is shown.
            var stageContent = Make("StageContent", stagePanel.transform);
            stagePanel.SetActive(false);
            // The stage prefab is not placed in the scene. GameTop receives the factory's result
            // through its stagePrefab field.
            var stagePrefab = Host.MakePrefab(() =>
            {
                var stage = Make("Stage", null, typeof(Image), typeof(Button), typeof(Stage));
                // Each stage's Lock overlay starts inactive and is wired to Stage's filter field.
                var filter = Make("Lock", stage.transform, typeof(Image));
                filter.SetActive(false);
                // The digit counts give each number's fixed width: 6 for the score, 3 for the best
                // chain and 2 for the stage number. None of them are automatic.
                return stage.Set<Stage>("stage", stage.GetComponent<Image>())
                    .Set<Stage>("scoreNumber", Number("Score", stage.transform, 6, false))
                    .Set<Stage>("chainNumber", Number("BestChain", stage.transform, 3, false))
                    .Set<Stage>("stageNumber", Number("StageNo", stage.transform, 2, false))
                    .Set<Stage>("scoreTexture", Resources.Load<Texture2D>("GameAssets/WhiteNumbers"))
                    .Set<Stage>("stageTexture", Resources.Load<Texture2D>("GameAssets/OrangeNumbers"))
                    .Set<Stage>("filter", filter);
            });

            var filterImage = Make("Filter", root, typeof(Image));
            // Alpha 1 makes the filter a fully opaque white image covering whatever its
            // RectTransform spans.
            filterImage.GetComponent<Image>().color = new Color(1f, 1f, 1f, 1f);
            top.Filter = filterImage;

            // Arguments are evaluated left to right, so BuildSkinShop adds SkinShop under root
            // before the SkinButton, Coins, StageButton, debug controls and DebugText siblings. In
            // uGUI, later siblings draw on top.
            canvas.Set<GameTop>("skinSelectionWindow", BuildSkinShop(root))
                .Set<GameTop>("skinSelectionButton", Button("SkinButton", root))
                .Set<GameTop>("gamePoints", Number("Coins", root, 1, true))
                .Set<GameTop>("gamePointsTexture", Resources.Load<Texture>("GameAssets/CoinNumbers"))
                .Set<GameTop>("stagePanel", stagePanel)
                .Set<GameTop>("stageContent", stageContent)
                .Set<GameTop>("stagePrefab", stagePrefab)
                .Set<GameTop>("stageSelectionButton", Button("StageButton", root))
                .Set<GameTop>("stageCloseButton", Button("StageClose", stagePanel.transform))
                .Set<GameTop>("debugButton1", Button("Debug1", root))
                .Set<GameTop>("debugButton2", Button("Debug2", root))
                .Set<GameTop>("debugText", Text("DebugText", root));
        }

        private static SkinSelectionPanel BuildSkinShop(Transform parent)
        {
            var shop = Make("SkinShop", parent, typeof(Image), typeof(SkinSelectionPanel));
            var at = shop.transform;
            // The slots are kept by name so that the chained Set calls below can pick them out.
            var slots = new Dictionary<string, SkinSelectionSlot>();
            foreach (var slot in new[] { "LeftSlot", "CenterSlot", "RightSlot", "BackSlot" })
            {
                var slotObject = Make(slot, at, typeof(Image), typeof(SkinSelectionSlot));
                // Each slot gets its own lock sign image as a child, wired to SkinSelectionSlot's
                // lockedSign field.
                slots[slot] = slotObject.Set<SkinSelectionSlot>("lockedSign", Make(slot + "Lock", slotObject.transform, typeof(Image))).GetComponent<SkinSelectionSlot>();
            }

            var unlockingEffect = Make("UnlockingEffect", at, typeof(RawImage), typeof(Animator));
            // The unlocking effect is created inactive, ready for SkinSelectionPanel to switch it
            // on.
            unlockingEffect.SetActive(false);
            var buyButton = Button("Buy", at);
            var priceTextures = new Texture[SkinNames.Length];
            for (var i = 0; i < priceTextures.Length; i++)
            {
                // Resources.Load returns null for a missing asset, so an absent SkinPriceN leaves
                // that entry null and no error is raised here.
                priceTextures[i] = Resources.Load<Texture>("GameAssets/SkinPrice" + (i + 1));
            }
            // SkinBuyButton is added to the Buy button's own object. The Component overload of Set
            // then finds it on that object by type.
            buyButton.gameObject.AddComponent<SkinBuyButton>()
                .Set<SkinBuyButton>("priceImage", Make("Price", buyButton.transform, typeof(RawImage)).GetComponent<RawImage>())
                .Set<SkinBuyButton>("priceTextures", priceTextures);

            shop.Set<SkinSelectionPanel>("offScreenLayer", Make("SkinLayer", at).transform)
                .Set<SkinSelectionPanel>("offScreenCamera", Make("SkinCamera", at, typeof(Camera)).GetComponent<Camera>())
                .Set<SkinSelectionPanel>("leftSlot", slots["LeftSlot"])
                .Set<SkinSelectionPanel>("centerSlot", slots["CenterSlot"])
                .Set<SkinSelectionPanel>("rightSlot", slots["RightSlot"])
                .Set<SkinSelectionPanel>("backSlot", slots["BackSlot"])
                .Set<SkinSelectionPanel>("confirmationPanel", Make("BuyConfirmation", at, typeof(Image)))
                .Set<SkinSelectionPanel>("leftArrow", Make("LeftArrow", at, typeof(Image)))
                .Set<SkinSelectionPanel>("rightArrow", Make("RightArrow", at, typeof(Image)))
                .Set<SkinSelectionPanel>("mainLight", Make("MainLight", at, typeof(Image)))
                .Set<SkinSelectionPanel>("backLight", Make("BackLight", at, typeof(Image)))
                .Set<SkinSelectionPanel>("frontLight", Make("FrontLight", at, typeof(Image)))
                .Set<SkinSelectionPanel>("leftScrollButton", Button("ScrollLeft", at))
                .Set<SkinSelectionPanel>("rightScrollButton", Button("ScrollRight", at))
                .Set<SkinSelectionPanel>("buyButton", buyButton)
                .Set<SkinSelectionPanel>("setButton", Button("Set", at))
                .Set<SkinSelectionPanel>("yesButton", Button("Yes", at))
                .Set<SkinSelectionPanel>("noButton", Button("No", at))
                .Set<SkinSelectionPanel>("closeButton", Button("Close", at))
                .Set<SkinSelectionPanel>("closeBackButton", Button("CloseBack", at))
                .Set<SkinSelectionPanel>("unlockingEffect", unlockingEffect)
                .Set<SkinSelectionPanel>("centerSlotParameters", Slot(0f, 0f, 1f))
                .Set<SkinSelectionPanel>("leftSlotParameters", Slot(-300f, 0f, 0.7f))
                .Set<SkinSelectionPanel>("rightSlotParameters", Slot(300f, 0f, 0.7f))
                .Set<SkinSelectionPanel>("backSlotParameters", Slot(0f, 100f, 0.4f));
            // The shop is wired while active and then deactivated. In Unity, the Awake of
            // components on an inactive object does not run until it is first activated.
            shop.SetActive(false);
            return shop.GetComponent<SkinSelectionPanel>();
        }

        private static void BuildSukimaGame()
        {
            // The game's component comes last in the hierarchy: its Awake reads what the others' Awake sets up.
            var root = Make("Canvas", null).transform;

            var backLayer = Make("BackgroundBack", root, typeof(RawImage)).GetComponent<RawImage>();
            // The two background layers are RawImages with textures, which the game gets as
            // backgroundBackLayer and backgroundFrontLayer. ShiftTexture scrolls RawImages like
            // these by moving uvRect.x.
            backLayer.texture = Resources.Load<Texture>("GameAssets/BackgroundBack");
            var frontLayer = Make("BackgroundFront", root, typeof(RawImage)).GetComponent<RawImage>();
            frontLayer.texture = Resources.Load<Texture>("GameAssets/BackgroundFront");
            var spineLayer = Make("SpineLayer", root).transform;
            var spineBackground = Make("SpineBackground", spineLayer, typeof(SkeletonAnimation));

            // The player at x = -600 and the target at x = 600 start 1200 units apart in the
            // canvas's local space.
            var player = Make("Player", root, typeof(BeamGun));
            player.transform.localPosition = new Vector3(-600f, 0f, 0f);
            player.Set<BeamGun>("bulletLifeTime", 2f).Set<BeamGun>("decaySpeed", 1f).Set<BeamGun>("bulletVelocity", 40f);
            var target = Make("Target", root, typeof(RawImage), typeof(BoxCollider2D), typeof(ColliderTrigger2D));
            target.transform.localPosition = new Vector3(600f, 0f, 0f);
            // The target's 120 by 120 box is a trigger, so the bullet's collider passes into it
            // and does not bounce off.
            target.GetComponent<BoxCollider2D>().size = new Vector2(120f, 120f);
            target.GetComponent<BoxCollider2D>().isTrigger = true;

            var chainAnimation = Make("ChainAnimation", root, typeof(ChainAnimation));
            // The chain animation, start panel, time reward and result panel are hidden by zero
            // scale and not by deactivation, so their components stay active. Scaling them up, as
            // DOScaleObservable does, shows them.
            chainAnimation.transform.localScale = Vector3.zero;
            chainAnimation.Set<ChainAnimation>("label", Make("ChainAnimationLabel", chainAnimation.transform, typeof(RawImage)).GetComponent<RawImage>())
                .Set<ChainAnimation>("count", Number("ChainAnimationCount", chainAnimation.transform, 3, false));

            var gameStart = Make("GameStartPanel", root, typeof(RawImage));
            gameStart.transform.localScale = Vector3.zero;
            var timeReward = Make("TimeReward", root, typeof(RawImage));
            timeReward.transform.localScale = Vector3.zero;

            var fade = Make("Fade", root, typeof(Image)).GetComponent<Image>();
            // The fade starts as opaque black over everything created before it.
            fade.color = new Color(0f, 0f, 0f, 1f);

            var resultPanel = BuildResultPanel(root);
            var game = Make("SukimaGame", root, typeof(SukimaGame));
            // Each value is boxed and written as it stands, so its type must suit the field it
            // targets.
            game.Set<SukimaGame>("worldSpeed", 1f)
                .Set<SukimaGame>("worldSpeedAcceleration", 0.2f)
                .Set<SukimaGame>("timeLimit", 30)
                .Set<SukimaGame>("timeRewardValue", 2)
                .Set<SukimaGame>("pointsPerLevel", 100)
                .Set<SukimaGame>("maxChainBonus", 5)
                .Set<SukimaGame>("player", player)
                .Set<SukimaGame>("target", target)
                .Set<SukimaGame>("gameCamera", Make("GameCamera", root, typeof(Camera)).GetComponent<Camera>())
                .Set<SukimaGame>("resultPanel", resultPanel)
                .Set<SukimaGame>("actionButton", Button("Shoot", root))
                .Set<SukimaGame>("saveButton", Button("SaveLevel", root))
                .Set<SukimaGame>("gameTimer", Number("Timer", root, 2, false))
                .Set<SukimaGame>("gamePoints", Number("Points", root, 6, false))
                .Set<SukimaGame>("chainCount", Number("Chain", root, 3, false))
                .Set<SukimaGame>("clearedLevels", Number("StageNumber", root, 2, false))
                .Set<SukimaGame>("startCounter", Number("Countdown", root, 1, false))
                .Set<SukimaGame>("timeIcon", Make("TimeIcon", root, typeof(RawImage)).GetComponent<RawImage>())
                .Set<SukimaGame>("timeReward", timeReward.GetComponent<RawImage>())
                .Set<SukimaGame>("gameStartPanel", gameStart.GetComponent<RawImage>())
                .Set<SukimaGame>("stageLabel", Make("StageLabel", root, typeof(RawImage)).GetComponent<RawImage>())
                .Set<SukimaGame>("pointsLabel", Make("PointsLabel", root, typeof(RawImage)).GetComponent<RawImage>())
                .Set<SukimaGame>("chainLabel", Make("ChainLabel", root, typeof(RawImage)).GetComponent<RawImage>())
                .Set<SukimaGame>("chainAnimation", chainAnimation.GetComponent<ChainAnimation>())
                .Set<SukimaGame>("offScreenLayer", Make("OffScreenLayer", root, typeof(OffScreenLayer)).GetComponent<OffScreenLayer>())
                .Set<SukimaGame>("backgroundBackLayer", backLayer)
                .Set<SukimaGame>("backgroundFrontLayer", frontLayer)
                .Set<SukimaGame>("spineBackground", spineBackground)
                .Set<SukimaGame>("spineLayer", spineLayer)
                .Set<SukimaGame>("fade", fade);
        }

        private static ResultPanel BuildResultPanel(Transform parent)
        {
            var panel = Make("ResultPanel", parent, typeof(ResultPanel));
            // The result panel is also hidden by zero scale. Its ConfirmationPop child, however,
            // is deactivated.
            panel.transform.localScale = Vector3.zero;
            var at = panel.transform;
            var pop = Make("ConfirmationPop", at, typeof(Image), typeof(ConfirmationPop));
            pop.Set<ConfirmationPop>("nextButton", Button("Next", pop.transform))
                .Set<ConfirmationPop>("returnButton", Button("PopReturn", pop.transform))
                .Set<ConfirmationPop>("coinsText", Text("PopCoins", pop.transform));
            // The pop-up is wired before it is deactivated. ConfirmationPop reads its buttons
            // directly, so OnNext and OnReturn can be subscribed before it is first shown.
            pop.SetActive(false);

            // Some fields, such as background and gameOverLabel, receive the GameObject returned
            // by Make, while the label fields receive RawImage components. Each value has to match
            // its field's declared type.
            return panel.Set<ResultPanel>("background", Make("ResultBackground", at, typeof(Image)))
                .Set<ResultPanel>("gameOverLabel", Make("GameOverLabel", at, typeof(RawImage)))
                .Set<ResultPanel>("continueButton", Button("Continue", at))
                .Set<ResultPanel>("videoButton", Button("Video", at))
                .Set<ResultPanel>("actionButton", Button("Action", at))
                .Set<ResultPanel>("weChatShareButton", Button("Share", at))
                .Set<ResultPanel>("gamePoints", Number("ResultPoints", at, 6, false))
                .Set<ResultPanel>("chainCount", Number("ResultChain", at, 3, false))
                .Set<ResultPanel>("resultPanelLabel", Make("ResultLabel", at, typeof(RawImage)).GetComponent<RawImage>())
                .Set<ResultPanel>("pointsLabel", Make("ResultPointsLabel", at, typeof(RawImage)).GetComponent<RawImage>())
                .Set<ResultPanel>("chainLabel", Make("ResultChainLabel", at, typeof(RawImage)).GetComponent<RawImage>())
                .Set<ResultPanel>("spineLayer", Make("ResultSpineLayer", at).transform)
                .Set<ResultPanel>("gameCoinImage", Make("CoinImage", at, typeof(RawImage)))
                .Set<ResultPanel>("gameCoinsCounter", Number("GainedCoins", at, 1, true))
                .Set<ResultPanel>("coinsTexture", Resources.Load<Texture>("GameAssets/CoinNumbers"))
                .Set<ResultPanel>("getDoublePoints", Button("DoubleCoins", at))
                .Set<ResultPanel>("getPoints", Button("GetPoints", at))
                .Set<ResultPanel>("confirmationPop", pop.GetComponent<ConfirmationPop>())
                .Set<ResultPanel>("returnButton", Button("Return", at))
                .GetComponent<ResultPanel>();
        }

        /// <summary>
        /// An obstacle prefab: a circle collider of the size's width for circles, else a box of that size.
        /// </summary>
        private static void RegisterObstacle(string path, Obstacle.ObstacleType type, Vector2 size, int[] rates)
        {
            Host.RegisterPrefab(path, Host.MakePrefab(() =>
            {
                var circle = type == Obstacle.ObstacleType.Circle;
                // The object is named after the text following the first slash, so
                // "Obstacles/Circle" becomes "Circle". With no slash, IndexOf returns -1 and the
                // whole path is kept.
                var obstacle = Make(path.Substring(path.IndexOf('/') + 1), null, typeof(RawImage), circle ? typeof(CircleCollider2D) : typeof(BoxCollider2D),
                    typeof(Obstacle), typeof(PathNavigation), typeof(Rotation), typeof(TextureRandomizer), typeof(CollisionEffectController));
                obstacle.GetComponent<RectTransform>().sizeDelta = size;
                if (circle)
                {
                    // A circle's collider radius is half the width: a width of 100 gives a radius
                    // of 50. The height is not used.
                    obstacle.GetComponent<CircleCollider2D>().radius = size.x / 2f;
                }
                else
                {
                    obstacle.GetComponent<BoxCollider2D>().size = size;
                }
                // A null rates array leaves TextureRandomizer's rates null and turns isChanceBased
                // off.
                return obstacle.Set<Obstacle>("type", type)
                    .Set<TextureRandomizer>("isChanceBased", rates != null)
                    .Set<TextureRandomizer>("rates", rates);
            }));
        }

        private static SlotParameters Slot(float x, float y, float scale)
        {
            // The slot and its spine share the same uniform scale. The spine always sits 50 units
            // lower, so (-300, 0, 0.7) puts it at (-300, -50).
            return new SlotParameters
            {
                slotPosition = new Vector3(x, y, 0f),
                spinePosition = new Vector3(x, y - 50f, 0f),
                slotScale = new Vector3(scale, scale, scale),
                spineScale = new Vector3(scale, scale, scale),
            };
        }

        /// <summary>
        /// A TexturedNumber with its digits (and a digit prefab for the automatic ones).
        /// </summary>
        private static TexturedNumber Number(string name, Transform parent, int digitCount, bool automatic)
        {
            // All of a number's digits share the name followed by "Digit", so they can be told
            // apart only by sibling order.
            var number = Make(name, parent, typeof(TexturedNumber));
            var digits = new TexturedDigit[digitCount];
            for (var i = 0; i < digitCount; i++)
            {
                digits[i] = Digit(name + "Digit", number.transform);
            }
            // Automatic numbers also show empty zeros and get a digit prefab built by the same
            // Digit helper with no parent. Fixed numbers get null and rely on the digits created
            // above.
            return number.Set<TexturedNumber>("digits", digits)
                .Set<TexturedNumber>("delimiters", new GameObject[0])
                .Set<TexturedNumber>("IsAutomatic", automatic)
                .Set<TexturedNumber>("IsShowEmptyZero", automatic)
                .Set<TexturedNumber>("digitPrefab", automatic ? Host.MakePrefab(() => Digit(name + "Digit", null).gameObject) : null)
                .GetComponent<TexturedNumber>();
        }

        private static TexturedDigit Digit(string name, Transform parent)
        {
            var digit = Make(name, parent, typeof(RawImage), typeof(TexturedDigit));
            // Every digit is 30 by 40, so a six-digit number spans 180 units in width if its
            // digits are laid side by side.
            digit.GetComponent<RectTransform>().sizeDelta = new Vector2(30f, 40f);
            return digit.Set<TexturedDigit>("digit", digit.GetComponent<RawImage>()).GetComponent<TexturedDigit>();
        }

        private static Button Button(string name, Transform parent)
        {
            return Make(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>();
        }

        private static Toggle Toggle(string name, Transform parent)
        {
            return Make(name, parent, typeof(Image), typeof(Toggle)).GetComponent<Toggle>();
        }

        private static Slider Slider(string name, Transform parent)
        {
            // Sliders and Text objects get no Image, unlike buttons and toggles, which get one as
            // their graphic.
            return Make(name, parent, typeof(Slider)).GetComponent<Slider>();
        }

        private static Text Text(string name, Transform parent)
        {
            return Make(name, parent, typeof(Text)).GetComponent<Text>();
        }

        /// <summary>
        /// A UI object (with a RectTransform) under the parent.
        /// </summary>
        private static GameObject Make(string name, Transform parent, params Type[] components)
        {
            // RectTransform goes first in the list, so the new object is built with a
            // RectTransform in place of a plain Transform.
            var types = new List<Type> { typeof(RectTransform) };
            types.AddRange(components);
            var gameObject = new GameObject(name, types.ToArray());
            if (parent != null)
            {
                // With worldPositionStays set to false, the local position, rotation and scale
                // stay at their defaults under the new parent and are not adjusted to keep the
                // world pose. A null parent leaves the object at the scene root.
                gameObject.transform.SetParent(parent, false);
            }
            return gameObject;
        }

        /// <summary>
        /// Sets a serialized field of the object's component T, as the scene file would.
        /// </summary>
        private static GameObject Set<T>(this GameObject gameObject, string field, object value) where T : Component
        {
            // This overload only finds the component on the object and hands off to the Component
            // overload.
            gameObject.GetComponent<T>().Set<T>(field, value);
            return gameObject;
        }

        private static GameObject Set<T>(this Component component, string field, object value) where T : Component
        {
            var target = component.GetComponent<T>();
            FieldInfo info = null;
            // GetField with NonPublic does not return private fields declared in base classes, so
            // the loop walks up the base types. It stops at the first type that declares the
            // field, or once the base type is null.
            for (var type = typeof(T); info == null && type != null; type = type.BaseType)
            {
                info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            // If no type declares the field, info stays null here and this call throws.
            info.SetValue(target, value);
            // The object is returned, not the component, so chains can switch to another component
            // type on their next call.
            return component.gameObject;
        }
    }
}
