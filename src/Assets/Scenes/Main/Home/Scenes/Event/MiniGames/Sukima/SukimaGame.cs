/*
 * Runs one stage of a shooting mini-game: Awake loads sounds, UI, the first two levels of the
 * chosen stage and a fade-in, and Update then runs the start countdown, forwards world speed
 * changes and ticks the stage timer. Levels sit in a two-slot map; each time something enters the
 * target's trigger, the next level slides into place, the following level asset loads into the
 * freed slot and points are scored, with a chain bonus when the level took exactly one shot. The
 * stage ends when the timer reaches zero, or on a target hit after the last level asset has been
 * loaded; both paths open the result panel through InitializeGameOver. The result panel buttons
 * then report the stage through the utility manager's API and continue, advance to the next stage
 * or return to the top scene, guarded by a lock flag. Fields shared across these reactive chains,
 * chiefly isLevelTransition, isGameStarted and isGameOver, gate input, timing and trigger
 * handling.
 */
using Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima;
using Assets.Scenes.SyleRo.Models;
using DG.Tweening;
using Albevio.Battle;
using Spine.Unity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UniRx.Triggers;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WeChatSDK;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    /// <summary>
    /// Drives the whole game from a single MonoBehaviour and expects a GameObject tagged
    /// GameController that carries a UtilityManager; most subscriptions are bound to this object's
    /// lifetime through AddTo.
    /// </summary>
    public class SukimaGame : MonoBehaviour
    {
        /// <summary>
        /// The map holds this many level objects: the one in play at the origin and the next one
        /// waiting at LevelPositionIndent. LevelTransition swaps their roles by flipping
        /// currentLevelIndex and nextLevelIndex between 0 and 1.
        /// </summary>
        private const int LevelsInScene = 2;

        /// <summary>
        /// Seconds left at or below which Update switches the timer to red digits and tints the
        /// time icon; with 5, the change shows once the timer reads 5.0 or less.
        /// </summary>
        private const int timerRedZone = 5;

        [Header("GameParameters")]
        [SerializeField] private bool constructionMode;
        /// <summary>
        /// Changes to this value, from the inspector or from the acceleration in InitializeTarget,
        /// are picked up by Update and pushed to the levels through onWorldSpeedChangedSubject.
        /// </summary>
        [SerializeField] private float worldSpeed;
        [SerializeField] private float worldSpeedAcceleration;
        /// <summary>
        /// Overwritten in Awake with the stage's level count; InitializeTarget compares
        /// currentLevelInPlay against it to decide when to add worldSpeedAcceleration.
        /// </summary>
        [SerializeField] private int playableLevels;
        [SerializeField] private int currentLevelInPlay = 1;
        /// <summary>
        /// Starting countdown value in seconds; zero or less disables the countdown in Update
        /// entirely.
        /// </summary>
        [SerializeField] private int timeLimit;
        [SerializeField] private int timeRewardValue = 1;
        [SerializeField] private int pointsPerLevel;
        /// <summary>
        /// chain counts consecutive one-shot levels, and maxChain keeps the best run of the stage,
        /// which is sent to the API. chainBonus is the multiplier on pointsPerLevel and is capped
        /// at maxChainBonus.
        /// </summary>
        [SerializeField] private int chain;
        [SerializeField] private int maxChain;
        [SerializeField] private int chainBonus;
        [SerializeField] private int maxChainBonus;

        [Header("GameObejcts")]
        [SerializeField] private GameObject player;
        [SerializeField] private GameObject target;

        [Header("UI")]
        [SerializeField] private Camera gameCamera;
        [SerializeField] private ResultPanel resultPanel;
        [SerializeField] private Button actionButton;
        [SerializeField] private Button saveButton;
        [SerializeField] private TexturedNumber gameTimer; 
        [SerializeField] private TexturedNumber gamePoints;
        [SerializeField] private TexturedNumber chainCount;
        [SerializeField] private TexturedNumber clearedLevels;
        [SerializeField] private TexturedNumber startCounter;
        [SerializeField] private RawImage timeIcon;
        [SerializeField] private RawImage timeReward;
        [SerializeField] private RawImage gameStartPanel;
        [SerializeField] private RawImage stageLabel;
        [SerializeField] private RawImage pointsLabel;
        [SerializeField] private RawImage chainLabel;
        [SerializeField] private ChainAnimation chainAnimation;
        /// <summary>
        /// Position where the waiting level sits before sliding in; LevelTransition moves the
        /// outgoing level to its negative, so levels travel from (1500, 250) to the origin and on
        /// to (-1500, -250).
        /// </summary>
        private readonly Vector3 LevelPositionIndent = new Vector3(x: 1500f, y: 250f, z: 0f);
        private readonly Color backgroundBackRedColor = new Color(r: 1f, g: 0.294f, b: 0.294f, a: 1f);
        private readonly Color backgroundFrontRedColor = new Color(r: 1f, g: 0.412f, b: 0.412f, a: 1f);
        private readonly Color timeIconRedColor = new Color(r: 1f, g: 0.137f, b: 0.137f, a: 1f);

        [Header("Ambient")] 
        [SerializeField] private OffScreenLayer offScreenLayer;
        [SerializeField] private RawImage backgroundBackLayer;
        [SerializeField] private RawImage backgroundFrontLayer;
        [SerializeField] private GameObject spineBackground;
        [SerializeField] private Transform spineLayer;
        [SerializeField] private UnityEngine.UI.Image fade;

        /// <summary>
        /// Two level objects indexed by currentLevelIndex (in play) and nextLevelIndex (waiting).
        /// </summary>
        private GameObject[] map;
        private int currentLevelIndex;
        private int nextLevelIndex;
        /// <summary>
        /// Index in levels of the asset to load next; it wraps to 0 after the last entry, which
        /// also sets lastLevelLoaded.
        /// </summary>
        private int nextAssetIndex;

        private bool isLevelTransition;
        private bool isGameStarted;
        private bool isGameOver;
        private bool isGameStartAnimation;
        private bool isRepeatMode;

        private IObservable<float> onWorldSpeedChanged;
        private Subject<float> onWorldSpeedChangedSubject;
        private IDisposable gameOverDisposable;
 
        private DateTime startTime;
        private float currentWorldSpeed;
        /// <summary>
        /// Copy of the points display taken after every score. It is the value the stage completion
        /// request sends, and OnAction zeroing the display leaves it unchanged.
        /// </summary>
        private int trueGamePoints;

        private GameObject destroyedEffect;
        private Dictionary<string, AudioClip> soundEffects;
        private AudioClip[] voice;
        private UtilityManager utilityManager;
        /// <summary>
        /// Update does nothing until the Awake loading chain has finished and set this.
        /// </summary>
        private bool assetIsLoaded;

        private int currentGameStage;
        /// <summary>
        /// Level asset names of the current stage, taken from StageManager.Stages;
        /// ConstructInitialMap needs at least two entries.
        /// </summary>
        private string[] levels;        
        /// <summary>
        /// lastLevelLoaded is set when nextAssetIndex wraps. On the following LevelTransition
        /// stageCleared is set, and the next target hit then ends the stage instead of moving on.
        /// </summary>
        private bool lastLevelLoaded;
        private bool stageCleared;
        /// <summary>
        /// Set while a result panel action runs, so repeated presses of return, continue or next
        /// stage are dropped until it clears.
        /// </summary>
        private bool lockedTransition;

        /// <summary>
        /// Sent as an int with the completion request. OnMultiplyCoins sets DOUBLE after a rewarded
        /// ad, and the return and next stage paths reset it to ONE.
        /// </summary>
        private EPointMulipliedState pointsMultipliedState;

        private void Awake()
        {
            Debug.Log("AssetLoaded = false");
            this.assetIsLoaded = false;
            this.lockedTransition = false;
            this.pointsMultipliedState = EPointMulipliedState.ONE;
            this.stageCleared = false;
            this.utilityManager = GameObject.FindGameObjectWithTag("GameController").GetComponent<UtilityManager>();
            // A staged selection takes precedence. Otherwise the stage index to play is
            // LastClearedStage, which UpdateLastClearedStage stores as the index after the highest
            // cleared stage.
            this.currentGameStage = this.utilityManager.StagedLevel ? this.utilityManager.StagedLevelIndex : this.utilityManager.LastClearedStage;
            this.levels = StageManager.Stages[this.currentGameStage];
            this.soundEffects = new Dictionary<string, AudioClip>
            {
                { "enemy_break", Resources.Load<AudioClip>("Audio/SE/enemy_break") },
                { "fire_ball", Resources.Load<AudioClip>("Audio/SE/fire_ball") },
                { "fire_hit", Resources.Load<AudioClip>("Audio/SE/fire_hit") },
                { "stage_move", Resources.Load<AudioClip>("Audio/SE/stage_move") },
                { "uncurse", Resources.Load<AudioClip>("Audio/SE/uncurse") }
            };
            this.voice = new AudioClip[3]
            {
                Resources.Load<AudioClip>("Audio/SE/shot1"),
                Resources.Load<AudioClip>("Audio/SE/shot2"),
                Resources.Load<AudioClip>("Audio/SE/shot3")
            };

            // The loading steps run in sequence through SelectMany, each starting after the
            // previous observable emits. The speed subject is created in the first step because
            // ConstructInitialMap hands onWorldSpeedChanged to every level it loads.
            InitializeUI()
                .Do(_ =>
                {
                    Debug.Log("finished UI initialization");
                    // The display was reset to 0 in InitializeUI, so this shows the stage as a
                    // 1-based number; for example, index 2 shows 3.
                    this.clearedLevels.AddValue(this.currentGameStage + 1);
                    // Each value the beam gun's stream emits plays the hit sound.
                    this.player.GetComponent<BeamGun>().Initialize(this.soundEffects).Subscribe((x) =>
                    {
                        this.utilityManager.SeSource.clip = this.soundEffects["fire_hit"];
                        this.utilityManager.SeSource.Play();
                    }).AddTo(this);
                    this.onWorldSpeedChangedSubject = new Subject<float>();
                    this.onWorldSpeedChanged = this.onWorldSpeedChangedSubject.AsObservable();

                    this.currentWorldSpeed = this.worldSpeed;
                    // After this, the acceleration in InitializeTarget counts against the stage's
                    // own level count rather than the inspector value.
                    this.playableLevels = this.levels.Length;

                    // Repeat wrapping makes the textures tile instead of clamping, which the
                    // background shifts run on each transition depend on.
                    this.backgroundBackLayer.texture.wrapMode = TextureWrapMode.Repeat;
                    this.backgroundFrontLayer.texture.wrapMode = TextureWrapMode.Repeat;
                    this.target.GetComponent<RawImage>().texture = Resources.Load<Texture>("GameAssets/Target");
                    // One shared break effect, shown and hidden again by
                    // InitializeDestructionEffect for every target hit.
                    this.destroyedEffect = GameObject.Instantiate(Resources.Load<GameObject>("GameAssets/enemy_break"), this.transform);
                    this.destroyedEffect.GetComponent<Transform>().localPosition =  new Vector3(x: 420f, y: -100f, z: 0f);
                    this.destroyedEffect.GetComponent<Transform>().localScale = new Vector3(x: 3f, y: 3f, z: 3f);
                    this.destroyedEffect.SetActive(false);
                })
                .SelectMany(_ => this.offScreenLayer.Initialize(this.player.transform, this.utilityManager))
                .SelectMany(_ => InitializeTarget())
                .SelectMany(_ => ConstructInitialMap())
                .SelectMany(_ => resultPanel.Initialize(this.utilityManager))
                .SelectMany(_ => DOTweenExtensions.ToAlphaObservable(() => this.fade.color, color => this.fade.color = color, 0f, 1.5f))
                .Subscribe(_ => {
                    this.fade.gameObject.SetActive(false);
                    Debug.Log("AssetLoaded = true");
                    this.assetIsLoaded = true;
                })
                .AddTo(this);
        }

        /// <summary>
        /// Coroutine that downloads an asset bundle and hands it to callback. An error is only
        /// logged, the callback is invoked after that check in either case, and the request is
        /// disposed when the using block ends.
        /// </summary>
        public IEnumerator LoadAssetBundle(string url, Action<AssetBundle> callback)
        {
            using (UnityWebRequest www = UnityWebRequest.GetAssetBundle(url))
            {
                yield return www.Send();

                if (www.error != null)
                {
                    Debug.Log(url);
                    Debug.Log("fk");
                }
                AssetBundle ab = ((DownloadHandlerAssetBundle)www.downloadHandler).assetBundle;
                callback.Invoke(ab);
                
            }
        }

        private void Start()
        {
            
        }

        /// <summary>
        /// Per-frame loop in three phases: nothing happens until assets load or after game over;
        /// then the start countdown runs; then world speed is forwarded and the stage timer ticks.
        /// </summary>
        private void Update()
        {
            if (!this.assetIsLoaded) return;
            if (this.isGameOver) return;

            if (!isGameStarted)
            {
                DateTime targetTime = DateTime.Now;
                // The counter drops by one every 0.8 seconds, so from 3 it reaches 0 after about
                // 2.4 seconds. startTime is stamped in InitializeUI before loading, so if loading
                // took longer the first tick lands on the first loaded frame.
                if ((targetTime - this.startTime).TotalSeconds >= 0.8)
                {
                    this.startCounter.SubstractValue(1);
                    startTime = targetTime;
                }                

                // isGameStartAnimation blocks re-entry while the roughly 0.9 second tween chain
                // plays, because the counter keeps being decremented during that time.
                if (this.startCounter.Value <= 0 && !this.isGameStartAnimation)
                {
                    this.startCounter.Value = 1;
                    this.isGameStartAnimation = true;

                    this.startCounter.transform.DOScaleObservable(0f, 0.2f)
                        .SelectMany(_ => this.gameStartPanel.transform.DOScaleObservable(1f, 0.2f))
                        .Delay(TimeSpan.FromMilliseconds(300))
                        .SelectMany(_ => this.gameStartPanel.transform.DOScaleObservable(0f, 0.2f))
                        .Subscribe(_ =>
                        {
                            // Only the level in the current slot is activated; the waiting level
                            // stays inactive until LevelTransition brings it in.
                            this.map[this.currentLevelIndex].GetComponent<GameLevel>().IsActive = true;
                            this.isGameStarted = true;
                            this.isGameStartAnimation = false;
                        })
                        .AddTo(this);
                }

                return;
            }

            // Comparing against currentWorldSpeed means the subject emits once per change, not
            // every frame.
            if (this.worldSpeed != this.currentWorldSpeed)
            {
                this.currentWorldSpeed = this.worldSpeed;
                this.onWorldSpeedChangedSubject.OnNext(this.currentWorldSpeed);
            }

            // The timer pauses during level transitions and in construction mode.
            if (this.timeLimit > 0 && !this.isLevelTransition && !this.constructionMode)
            {
                this.gameTimer.SubstractValue(Time.deltaTime);
                if(this.gameTimer.Value <= 0)
                {
                    // InitializeGameOver sets isGameOver, so the next Update returns early and
                    // this fires once per timeout.
                    this.gameOverDisposable = InitializeGameOver(continuation: false);
                }
                // With timerRedZone 5, a value of 4.98 switches to red digits; climbing back above
                // 5 through the time reward restores the normal texture on the next frame.
                if (this.gameTimer.Value <= SukimaGame.timerRedZone)
                {
                    this.gameTimer.SetTexture(Resources.Load<Texture>("GameAssets/RedNumbers"));
                    this.timeIcon.GetComponent<RawImage>().color = this.timeIconRedColor;
                }
                else
                {
                    this.gameTimer.ResetToSourceTexture();
                    this.timeIcon.GetComponent<RawImage>().color = Color.white;
                }
            }
        }

        /// <summary>
        /// Builds the two-slot map for a fresh stage. Old level objects are destroyed on a rebuild,
        /// then levels[0] and levels[1] load one after the other, and the second is placed at
        /// LevelPositionIndent.
        /// </summary>
        private IObservable<GameObject> ConstructInitialMap()
        {
            Debug.Log("Started constructing map");
            if (this.map != null)
                foreach (var levelPlane in this.map)
                    GameObject.Destroy(levelPlane);
            else
                this.map = new GameObject[LevelsInScene];

            // The second load starts only after the first emits, so slot 0 is filled before slot
            // 1.
            return LevelConstructor.LoadNewLevel("Level", this.levels[0], this.transform, this.onWorldSpeedChanged)
                .SelectMany(level =>
                {
                    this.map[0] = level;
                    return LevelConstructor.LoadNewLevel("Level", this.levels[1], this.transform, this.onWorldSpeedChanged);
                })
                .Do(level =>
                {
                    // Pushes the current speed so that subscribers of onWorldSpeedChanged receive
                    // a value without waiting for a change.
                    this.onWorldSpeedChangedSubject.OnNext(this.currentWorldSpeed);

                    this.map[1] = level;
                    this.map[1].GetComponent<Transform>().localPosition = this.LevelPositionIndent;
                    // Play starts in slot 0 with slot 1 waiting, and the next asset to load is
                    // levels[2].
                    this.currentLevelIndex = 0;
                    this.nextLevelIndex = 1;
                    this.nextAssetIndex = 2;
                });
        }

        /// <summary>
        /// Wires the target's trigger to the level-clear sequence and returns at once; the
        /// subscription lives until this object is destroyed.
        /// </summary>
        private IObservable<Unit> InitializeTarget()
        {
            Debug.Log("Started target initialization");
            this.target.GetComponent<ColliderTrigger2D>().OnTriggerEnter
                .Where(_ => !this.isGameOver)
                .Where(_ => !this.constructionMode)
                .SelectMany(_ =>
                {
                    // Blocks shooting, saving and the timer until LevelTransition finishes.
                    this.isLevelTransition = true;

                    this.offScreenLayer.PlayerSpine.AnimationState.SetAnimation(0, offScreenLayer.PlayerAnimations[OffScreenLayer.AnimationStates.Run], true);

                    // Example: with 4 playable levels, a hit that raises currentLevelInPlay to 5
                    // exceeds 4, so worldSpeed grows by worldSpeedAcceleration and counting
                    // restarts at 1; Update then forwards the new speed.
                    this.currentLevelInPlay++;
                    if (this.currentLevelInPlay > this.playableLevels)
                    {
                        this.worldSpeed += this.worldSpeedAcceleration;
                        this.currentLevelInPlay = 1;
                        if (!this.isRepeatMode)
                        {
                            this.isRepeatMode = true;
                        }
                        return Observable.ReturnUnit();
                    }

                    return Observable.ReturnUnit();
                })
                .Select(_ =>
                {
                    // The break effect runs on its own subscription, in parallel with the rest of
                    // the sequence.
                    this.InitializeDestructionEffect().Subscribe().AddTo(this);
                    var targetPosition = this.target.GetComponent<Transform>().localPosition;
                    // The target jumps out by the level offset and is tweened back to the saved
                    // position below, so it arrives together with the incoming level.
                    this.target.GetComponent<Transform>().localPosition += this.LevelPositionIndent;

                    // On a cleared stage the hit ends the game instead of moving on. The Where
                    // below stops the transition, which leaves the target at its shifted position
                    // until ResetGameParameters removes the offset.
                    if (stageCleared)
                    {
                        gameOverDisposable = InitializeGameOver(continuation: true);
                    }
                    return targetPosition;
                })
                .Where(_ => !stageCleared)
                .SelectMany(position => Observable.WhenAll(
                    AddRewardPoints(),
                    LevelTransition(),
                    SukimaFunctions.ShiftTexture(this.backgroundFrontLayer.GetComponent<RawImage>(), 1f, 0.08f, 0.1f),
                    SukimaFunctions.ShiftTexture(this.backgroundBackLayer.GetComponent<RawImage>(), 1f, 0.08f, 0.1f),
                    this.target.transform.DOLocalMoveObservable(new Vector3(position.x, position.y, position.z), 0.5f, false)))
                .Subscribe()
                .AddTo(this);

            return Observable.ReturnUnit();
        }

        /// <summary>
        /// Tints both background layers red over 0.3 seconds after a timeout; a cleared stage
        /// (continuation true) skips the tint and emits at once.
        /// </summary>
        private IObservable<Unit> EnteringRepeatModeAnimation(bool continuation)
        {
            if (continuation)
            {
                return Observable.ReturnUnit();
            }
            return Observable.WhenAll(
                DOTweenExtensions.ToColorObservable(() => this.backgroundBackLayer.GetComponent<RawImage>().color,
                       color => this.backgroundBackLayer.GetComponent<RawImage>().color = color,
                       this.backgroundBackRedColor,
                       0.3f
                   ),
                DOTweenExtensions.ToColorObservable(() => this.backgroundFrontLayer.GetComponent<RawImage>().color,
                       color => this.backgroundFrontLayer.GetComponent<RawImage>().color = color,
                       this.backgroundFrontRedColor,
                       0.3f
                   )
                );
        }

        /// <summary>
        /// Sets up the numeric displays, button handlers and label textures synchronously, then
        /// returns a single Unit so it can start the loading chain in Awake.
        /// </summary>
        private IObservable<Unit> InitializeUI()
        {
            Camera.SetupCurrent(this.gameCamera);
            
           
            this.gameTimer.Initialize(Resources.Load<Texture>("GameAssets/WhiteNumbers"), null, 0f, 0f, false);
            this.gameTimer.Value = this.timeLimit;

            this.gamePoints.Initialize(Resources.Load<Texture>("GameAssets/WhiteNumbers"), null, 0f, 0f, false);
            this.gamePoints.Value = 0;

            this.chainCount.Initialize(Resources.Load<Texture>("GameAssets/WhiteNumbers"), null, 0f, 0f, false);
            this.chainCount.Value = 0;

            this.clearedLevels.Initialize(Resources.Load<Texture>("GameAssets/WhiteNumbers"), null, 0f, 0f, false);
            this.clearedLevels.Value = 0;

            this.startCounter.Initialize(Resources.Load<Texture>("GameAssets/OrangeNumbers"), null, 0f, 0f, false);
            // The pre-game countdown starts at 3; startTime marks the moment from which Update
            // measures its 0.8 second ticks.
            this.startCounter.Value = 3;
            this.startTime = DateTime.Now;

            this.InitializeUIButtons();

            this.chainAnimation.Initialize();

            this.timeIcon.texture = Resources.Load<Texture>("GameAssets/TimeIcon");
            this.timeReward.texture = Resources.Load<Texture>("GameAssets/TimeBonus");
            this.gameStartPanel.texture = Resources.Load<Texture>("GameAssets/GameStart");
            this.stageLabel.texture = Resources.Load<Texture>("GameAssets/WhiteStage");
            this.pointsLabel.texture = Resources.Load<Texture>("GameAssets/WhitePoints");
            this.chainLabel.texture = Resources.Load<Texture>("GameAssets/WhiteChain");
            return Observable.ReturnUnit();
        }

        private void InitializeUIButtons()
        {
            // A shot needs a started game and no transition running.
            this.actionButton.OnPointerDownAsObservable()
                .Where(_ => !this.isLevelTransition)
                .Where(_ => this.isGameStarted)
                .Subscribe(_ =>
                {
                    // Hiding the break effect here cuts any still-playing effect short when the
                    // player fires again.
                    this.destroyedEffect.SetActive(false);
                    // Shoot reports whether a shot was actually fired, and the animation and
                    // sounds follow only in that case. The attack animation plays once, and idle
                    // is queued to loop after it.
                    if (this.player.GetComponent<BeamGun>().Shoot(new Vector3(x: 10f, y:0f, z:0f)))
                    {
                        this.offScreenLayer.PlayerSpine.AnimationState.SetAnimation(0, offScreenLayer.PlayerAnimations[OffScreenLayer.AnimationStates.Attack], false);
                        offScreenLayer.PlayerSpine.AnimationState.AddAnimation(0, offScreenLayer.PlayerAnimations[OffScreenLayer.AnimationStates.Idle], true, 0);

                        this.utilityManager.SeSource.clip = this.soundEffects["fire_ball"];
                        this.utilityManager.SeSource.Play();
                        // Random.Range with ints excludes the upper bound, so one of the three
                        // voice clips is chosen.
                        this.utilityManager.VoiceSource.clip = this.voice[UnityEngine.Random.Range(0, this.voice.Length)];
                        this.utilityManager.VoiceSource.Play();
                    }
                })
                .AddTo(this);
            this.saveButton.OnClickAsObservable()
                .Where(_ => !this.isLevelTransition)
                .Subscribe(_ =>
                {
                    // Writes the layout of the level in play to Level.txt in the desktop folder,
                    // using a backslash-separated path.
                    string filePath = string.Format("{0}\\Level.txt", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                    LevelConstructor.SaveLevelLayout(filePath, this.map[this.currentLevelIndex]);
                    Debug.Log(string.Format("Level saved to file at:{0}", filePath));
                })
                .AddTo(this);

            // Return to top: reports the stage (sent 1-based, with the multiplier as 0 or 1) to
            // the API. Only for a cleared stage does it record progress and play the coin
            // animation before the scene switch.
            this.resultPanel
                .OnReturn()
                .Where(_ => !this.lockedTransition)
                .Do(_ => this.lockedTransition = true)
                .SelectMany(_ => this.utilityManager.Api
                    .CompleteStageObservable(this.currentGameStage + 1, 
                        this.trueGamePoints,
                        this.maxChain,
                        this.stageCleared,
                        false,
                        (int)this.pointsMultipliedState
                       ))
                .SelectMany(response =>
                {
                    if(!this.stageCleared)
                    {
                        return Observable.ReturnUnit();
                    }
                    this.UpdateLastClearedStage();
                    return this.resultPanel.CoinAnimation(response);
                })
                .Subscribe(_ =>
                {
                    this.offScreenLayer.ResetPlayer(disposing: true);
                    // Disposes the game-over sequence so that none of its pending steps run once
                    // the scene is left.
                    this.gameOverDisposable.Dispose();
                    this.lockedTransition = false;
                    this.pointsMultipliedState = EPointMulipliedState.ONE;
                    SceneManager.LoadScene("GameTop");
                })
                .AddTo(this);

            // Continue keeps the current stage and map: the timer is refilled and the player
            // reset, and because startCounter is 0, Update plays the start animation right away
            // once isGameOver is cleared.
            this.resultPanel.OnContinue()
                .Where(_ => !this.lockedTransition)
                .Do(_ => this.lockedTransition = true)
                .Do(_ => this.ResetGameParametersToContinue())
                .Subscribe(_ =>
                {
                    this.isGameOver = false;
                    this.lockedTransition = false;
                })
                .AddTo(this);

            // Next stage: reports the result, records progress, resets to the following stage,
            // then rebuilds the map while the coin animation plays.
            this.resultPanel
                .OnNextStage()
                .Where(_ => !this.lockedTransition)
                .Do(_ => this.lockedTransition = true)
                .SelectMany(_ => this.utilityManager.Api
                    .CompleteStageObservable(this.currentGameStage + 1, 
                        this.trueGamePoints,
                        this.maxChain,
                        this.stageCleared,
                        false,
                        (int)this.pointsMultipliedState
                       ))
                .Do(response => this.UpdateLastClearedStage())
                .Do(response => this.ResetGameParameters())
                .SelectMany(response =>
                {
                    // Map construction and the coin animation run together, and both must finish
                    // before the panel is hidden.
                    return Observable.WhenAll(
                        this.ConstructInitialMap().Select(_ => Unit.Default),
                        this.resultPanel.CoinAnimation(response));
                })
                .SelectMany(_ => this.resultPanel.transform.DOScaleObservable(0f, 0f))
                .SelectMany(_ => this.startCounter.transform.DOScaleObservable(1f, 0.2f))
                .Subscribe(_ =>
                {
                    // The start counter was scaled to 0 by the start animation and has just been
                    // scaled back up; the stage label moves up by one to match currentGameStage.
                    this.clearedLevels.AddValue(1);
                    this.isGameOver = false;
                    this.lockedTransition = false;
                    this.pointsMultipliedState = EPointMulipliedState.ONE;
                })
                .AddTo(this);

            // Zeroes only the points display; trueGamePoints keeps the score for the API.
            this.resultPanel.OnAction().Subscribe((x) =>
            {
                this.gamePoints.Value = 0;
            }).AddTo(this);

            // Rewarded ad for a continue: looks up the ad entry with code continue and, if the ad
            // plays through, shows the continue button. A missing config or entry does nothing.
            this.resultPanel.OnVideo().Subscribe((_) =>
            {
                string KEY = "continue";
                Debug.LogError("OnVideo1 : " + utilityManager.byteDanceAdConfigModel);
                if (utilityManager.byteDanceAdConfigModel == null)
                {
                    return;
                }

                 Debug.LogError("OnVideo2 : " + utilityManager.byteDanceAdConfigModel);
                ByteDanceAdModel model = utilityManager.byteDanceAdConfigModel
                      .TiktokInfoList
                      .FirstOrDefault(e => e.Code == KEY);
                if (model == null)
                {
                    return;
                }
                Debug.LogError(model.RewardID + " / " + model.RewardName + " / " + model.RewardNum);
                Singleton<AdSdkManager>.Instance.LoadAndPlayRewardAdStream(model.RewardID, model.RewardName, model.RewardNum)
                .Subscribe(
                    result =>
                    {
                        if (result)
                        {
                            resultPanel.ShowContinueButton();
                        }
                        else
                        {
                            Debug.Log("failed to play ad");
                        }
                    }
                );
            }).AddTo(this);

            // Shares an image through the WeChat SDK manager.
            this.resultPanel.OnWeChatShare().Subscribe(_ =>
            {
                WeChatSDKManager.Instance.ShareImage();
            });

            // Rewarded ad with code double coin: on success the panel doubles its coins, and the
            // multiplier state sent with the completion request becomes DOUBLE.
            this.resultPanel.OnMultiplyCoins().Subscribe((_) =>
            {
                string KEY = "double coin";
                if (utilityManager.byteDanceAdConfigModel == null)
                {
                    return;
                }
                ByteDanceAdModel model = utilityManager.byteDanceAdConfigModel
                      .TiktokInfoList
                      .FirstOrDefault(e => e.Code == KEY);

                if (model == null)
                {
                    return;
                }

                Singleton<AdSdkManager>.Instance.LoadAndPlayRewardAdStream(model.RewardID, model.RewardName, model.RewardNum)
                .Subscribe(
                    result =>
                    {
                        if (result)
                        {
                            resultPanel.GetDoubleCoins();
                            this.pointsMultipliedState = EPointMulipliedState.DOUBLE;
                        }
                        else
                        {
                            Debug.Log("failed to play ad");
                        }
                    }
                );
            }).AddTo(this);

        }

        /// <summary>
        /// Only ever raises the stored progress, clamps it to the last valid stage index and saves
        /// it to PlayerPrefs. Example with 10 stages: clearing index 9 gives 10, which is clamped
        /// to 9; clearing index 2 while 5 is stored changes nothing.
        /// </summary>
        private void UpdateLastClearedStage()
        {
            if (this.utilityManager.LastClearedStage <= this.currentGameStage + 1)
            {
                this.utilityManager.LastClearedStage = this.currentGameStage + 1;
                if (this.utilityManager.LastClearedStage >= StageManager.StageCount)
                {
                    this.utilityManager.LastClearedStage = StageManager.StageCount - 1;
                }
                PlayerPrefs.SetInt("LastClearedStage", this.utilityManager.LastClearedStage);
            }
        }

        /// <summary>
        /// Slides the outgoing level to minus the offset and the waiting level to the origin over
        /// half a second, then loads the next asset into the freed slot and swaps the slot roles.
        /// </summary>
        private IObservable<Unit> LevelTransition()
        {
            this.utilityManager.SeSource.clip = this.soundEffects["stage_move"];
            this.utilityManager.SeSource.Play();
            return Observable.WhenAll(
                    this.map[this.currentLevelIndex].transform.DOLocalMoveObservable(-LevelPositionIndent, 0.5f, false),
                    this.map[this.nextLevelIndex].transform.DOLocalMoveObservable(Vector3.zero, 0.5f, false))
                .SelectMany(_ =>
                {
                    // The old level is destroyed only after the slide, and the new one loads
                    // afterwards, so for a moment only one level exists.
                    this.map[this.nextLevelIndex].GetComponent<GameLevel>().IsActive = true;
                    GameObject.Destroy(this.map[this.currentLevelIndex]);
                    this.onWorldSpeedChangedSubject.OnNext(this.currentWorldSpeed);
                    return LevelConstructor.LoadNewLevel(
                        $"Level{this.nextAssetIndex}",
                        this.levels[this.nextAssetIndex],
                        this.transform,
                        this.onWorldSpeedChanged);
                })
                .SelectMany(level =>
                {
                    this.map[this.currentLevelIndex] = level;
                    // The new level waits inactive at the offset, ready for the next transition.
                    this.map[this.currentLevelIndex].GetComponent<Transform>().localPosition = this.LevelPositionIndent;
                    this.map[this.currentLevelIndex].GetComponent<GameLevel>().IsActive = false;

                    // The slot indices alternate between 0 and 1, so the freshly loaded level
                    // becomes the next one.
                    var changeLevelIndex = this.currentLevelIndex;
                    this.currentLevelIndex = this.nextLevelIndex;
                    this.nextLevelIndex = changeLevelIndex;

                    this.isLevelTransition = false;
                    this.player.GetComponent<BeamGun>().ShotCount = 0;
                    this.offScreenLayer.PlayerSpine.AnimationState.SetAnimation(0, offScreenLayer.PlayerAnimations[OffScreenLayer.AnimationStates.Idle], true);

                    // Checked before nextAssetIndex advances. Example with 3 levels: the first
                    // transition loads levels[2] and wraps to 0, setting lastLevelLoaded; the
                    // second sets stageCleared, so the hit on the target of levels[2] ends the
                    // stage.
                    if (this.lastLevelLoaded)
                    {
                        this.stageCleared = true;
                    }

                    this.nextAssetIndex++;
                    if (this.nextAssetIndex >= this.levels.Length)
                    {
                        this.nextAssetIndex = 0;
                        this.lastLevelLoaded = true;
                    }
                    return Observable.ReturnUnit();
                });
        }

        /// <summary>
        /// Scores the level just finished. Exactly one shot extends the chain and earns a
        /// chain-scaled bonus plus a time reward; any other shot count earns the base points and
        /// breaks the chain. It also runs from InitializeGameOver, so the level in play when the
        /// stage ends is scored too.
        /// </summary>
        private IObservable<Unit> AddRewardPoints()
        {
            if (this.player.GetComponent<BeamGun>().ShotCount == 1)
            {
                this.chainBonus++;
                if (this.chainBonus > this.maxChainBonus)
                {
                    this.chainBonus = this.maxChainBonus;
                }
                this.chain++;
                if (this.maxChain < this.chain)
                {
                    this.maxChain = this.chain;
                }
                this.chainCount.Value = this.chain;


                this.chainAnimation.Count.Value = this.chain;

                // Example: pointsPerLevel 100 and chainBonus 3 add 300 plus a random 1 to 98,
                // since the int Random.Range excludes 99.
                this.gamePoints.AddValue(this.pointsPerLevel * chainBonus + UnityEngine.Random.Range(1, 99));
                this.trueGamePoints = this.gamePoints.Value;

                this.chainAnimation
                    .Animation(this.chainCount.GetComponent<Transform>().localPosition)
                    .Subscribe()
                    .AddTo(this);

                //Bonus time animation
                return this.timeReward
                    .transform.DOScaleObservable(1f, 0.3f).Delay(TimeSpan.FromSeconds(0.1)).SelectMany(_ => 
                    Observable.WhenAll(this.timeReward.transform.DOLocalMoveObservable(this.gameTimer.GetComponent<Transform>().localPosition, 0.3f, false),
                     this.timeReward.transform.DOScaleObservable(0f, 0.2f)))
                    .Do(_ => {
                        // The icon returns to the centre for its next use, and only then is
                        // timeRewardValue added, so the bonus lands when the animation ends.
                        this.timeReward.GetComponent<Transform>().localPosition = Vector3.zero;
                        this.gameTimer.AddValue(this.timeRewardValue);
                    });
            }
            // For zero shots or more than one, only the base points are added, and the chain and
            // bonus reset.
            this.gamePoints.AddValue(this.pointsPerLevel);
            this.trueGamePoints = this.gamePoints.Value;
            this.chainCount.Value = 0;
            this.chainBonus = 0;
            this.chain = 0;
            return Observable.ReturnUnit();
        }

        /// <summary>
        /// Prepares the next stage: stops the game-over chain, resets speed, counters and chain
        /// state, advances currentGameStage and its level list, and undoes the visual changes of
        /// the stage-clear ending. StageManager.Stages must have an entry at the new index.
        /// </summary>
        private void ResetGameParameters()
        {
            if (this.gameOverDisposable != null)
            {
                this.gameOverDisposable.Dispose();
            }
            this.worldSpeed = 1;
            this.currentLevelInPlay = 0;
            this.chainBonus = 0;
            this.chain = 0;
            this.maxChain = 0;
            this.gameTimer.Value = this.timeLimit;
            // Set back to 3 so Update runs the full countdown again.
            this.startCounter.Value = 3;
            this.chainCount.Value = 0;
            this.startTime = DateTime.Now;

            this.currentGameStage += 1;
            this.levels = StageManager.Stages[this.currentGameStage];

            this.lastLevelLoaded = false;
            this.stageCleared = false;

            this.isLevelTransition = false;
            this.player.GetComponent<BeamGun>().ShotCount = 0;

            // Removes the offset the target kept when the clearing hit stopped its return tween.
            this.target.GetComponent<Transform>().localPosition -= LevelPositionIndent;
            this.backgroundBackLayer.GetComponent<RawImage>().color = Color.white;
            this.backgroundFrontLayer.GetComponent<RawImage>().color = Color.white;
            this.timeIcon.GetComponent<RawImage>().color = Color.white;
            this.gameTimer.ResetToSourceTexture();
            isRepeatMode = false;
            this.offScreenLayer.ResetPlayer(false);
            // Brings the spine background back from the result panel, where InitializeGameOver
            // moved it on a clear.
            this.spineBackground.transform.SetParent(this.spineLayer);
            this.spineBackground.GetComponent<Transform>().localPosition = Vector3.zero;
            this.spineBackground.GetComponent<Transform>().localScale = Vector3.one;
        }

        /// <summary>
        /// Resets for continuing the same stage after a game over. The map, stage and score are
        /// kept, the timer is refilled, levels get speed 1 and the visuals return to normal;
        /// startCounter 0 skips the countdown.
        /// </summary>
        private void ResetGameParametersToContinue()
        {
            if (this.gameOverDisposable != null)
            {
                this.gameOverDisposable.Dispose();
            }
            this.gameTimer.Value = this.timeLimit;
            this.startCounter.Value = 0;
            this.startTime = DateTime.Now;
            this.onWorldSpeedChangedSubject.OnNext(1);
            this.player.GetComponent<BeamGun>().ShotCount = 0;
            this.backgroundBackLayer.GetComponent<RawImage>().color = Color.white;
            this.backgroundFrontLayer.GetComponent<RawImage>().color = Color.white;
            this.timeIcon.GetComponent<RawImage>().color = Color.white;
            this.gameTimer.ResetToSourceTexture();
            this.isRepeatMode = false;
            this.offScreenLayer.ResetPlayer(false);
            this.spineBackground.transform.SetParent(this.spineLayer);
            this.spineBackground.GetComponent<Transform>().localPosition = Vector3.zero;
            this.spineBackground.GetComponent<Transform>().localScale = Vector3.one;
            this.offScreenLayer.PlayerSpine.AnimationState.SetAnimation(0, offScreenLayer.PlayerAnimations[OffScreenLayer.AnimationStates.Idle], true);
        }

        /// <summary>
        /// Enters the game-over state and runs the ending sequence; continuation true means the
        /// stage was cleared, false means a timeout. It returns the subscription so the reset paths
        /// can dispose it.
        /// </summary>
        private IDisposable InitializeGameOver(bool continuation)
        {
            this.isGameOver = true;
            this.isGameStarted = false;
            this.offScreenLayer.PlayerSpine.AnimationState.SetAnimation(0, offScreenLayer.PlayerAnimations[OffScreenLayer.AnimationStates.Lose], true);
            if (continuation)
            {
                this.offScreenLayer.ActivatePlayerSpin();
                this.spineBackground.transform.SetParent(this.resultPanel.GetComponent<ResultPanel>().SpineLayer);
                this.spineBackground.GetComponent<Transform>().localPosition = Vector3.zero;
                this.spineBackground.GetComponent<Transform>().localScale = Vector3.one;
                // On a clear the levels are stopped and deactivated; on a timeout they are left as
                // they are.
                this.onWorldSpeedChangedSubject.OnNext(0);
                foreach (GameObject level in this.map)
                {
                    level.GetComponent<GameLevel>().IsActive = false;
                }
            }
            // Order of steps: tint after a timeout, score the final level, open the result panel,
            // zero the timer display, then the uncurse sound and effect followed by the player
            // animations.
            return EnteringRepeatModeAnimation(continuation)
                .SelectMany(_ => AddRewardPoints())
                .SelectMany(_ => this.resultPanel.Open(this.gamePoints, trueGamePoints, maxChain, continuation, this.currentGameStage))
                .Do(_ => this.gameTimer.Value = 0)
                .SelectMany(_ =>
                {
                    this.utilityManager.SeSource.clip = this.soundEffects["uncurse"];
                    this.utilityManager.SeSource.Play();
                    return Observable.FromCoroutine(() => SukimaFunctions.WaitEndAnimation(offScreenLayer.UncursedEffect, 0.6f), false);
                })
                .Do(_ => this.offScreenLayer.DeactivatePlayerSpin())
                .Delay(TimeSpan.FromSeconds(0.5f))
                .Do(_ => this.offScreenLayer.ActivateKawaRunAway())
                .Delay(TimeSpan.FromMilliseconds(50))
                .Do(_ => this.offScreenLayer.ActivateKawaRunBack())
                .Subscribe();
        }

        /// <summary>
        /// Plays the break sound and shows the shared effect, then hides it once
        /// SukimaFunctions.WaitEndAnimation finishes on its Animator.
        /// </summary>
        public IObservable<Unit> InitializeDestructionEffect()
        {
            this.utilityManager.SeSource.clip = this.soundEffects["enemy_break"];
            this.utilityManager.SeSource.Play();
            this.destroyedEffect.SetActive(true);
            return Observable.FromCoroutine(() => SukimaFunctions.WaitEndAnimation(this.destroyedEffect.GetComponent<Animator>(), 1f), false)
                .Do(_ => this.destroyedEffect.SetActive(false));
        }

        /// <summary>
        /// Cast to int for the completion request, so ONE is sent as 0 and DOUBLE as 1.
        /// </summary>
        private enum EPointMulipliedState
        {
            ONE,DOUBLE
        }
    }
}
