/*
 * Shows the mini-game's end-of-stage result panel and exposes its buttons as click streams for an
 * owning controller to subscribe to. Initialize loads the number and label textures and wires the
 * get-points button to the confirmation popup. Open then builds either a stage-clear layout or a
 * game-over layout. On a clear, Open stores the score, chain and stage, previews the coin reward,
 * and starts an animation that drains the caller's points counter into gamePoints. Most On*
 * streams stop that drain before acting, and the stored values are read later by the coin
 * calculation.
 */
using System;
using Assets.Scenes.SyleRo;
using Assets.Scenes.SyleRo.Models;
using DG.Tweening;
using Albevio.Battle;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Observable = UniRx.Observable;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    /// <summary>
    /// Actually UI panel itself with some of the actions that can occur in game's panel
    /// such as continue button etc.
    /// </summary>
    public class ResultPanel : MonoBehaviour
    {
        [SerializeField]
        private GameObject background;
        [SerializeField]
        private GameObject gameOverLabel;

        [SerializeField]
        private Button continueButton;
        [SerializeField]
        private Button videoButton;
        [SerializeField]
        private Button actionButton;
        [SerializeField]
        private Button weChatShareButton;
        [SerializeField]
        private TexturedNumber gamePoints;
        [SerializeField]
        private TexturedNumber chainCount;
        [SerializeField]
        private RawImage resultPanelLabel;
        [SerializeField]
        private RawImage pointsLabel;
        [SerializeField]
        private RawImage chainLabel;
        [SerializeField]
        private Transform spineLayer;
        [SerializeField]
        private GameObject gameCoinImage;
        [SerializeField]
        private TexturedNumber gameCoinsCounter;
        [SerializeField]
        private GameObject coinOrbPrefab;
        [SerializeField]
        private Texture coinsTexture;
        [SerializeField]
        private Button getDoublePoints;

        [SerializeField]
        private Button getPoints;

        [SerializeField] private ConfirmationPop confirmationPop;

        [SerializeField]
        private Button returnButton;

        /// <summary>
        /// Subscription of the running points drain started by Open. Continue, return, action and
        /// next-stage handlers dispose it so the counters stop changing before the remainder is
        /// applied.
        /// </summary>
        private IDisposable transferPointsAnimation;

        public Transform SpineLayer => spineLayer;

        /// <summary>
        /// Points not yet moved by the drain. It is set to the full amount when a drain starts and
        /// reduced by each step, so OnAction and OnNextStage can add whatever is left in one go.
        /// </summary>
        private int pointsLeft;

        /// <summary>
        /// Zero-based stage as passed to Open. It is passed as currentStage + 1 to CalcGainCoin and
        /// compared against StageManager.StageCount to decide whether a next stage exists.
        /// </summary>
        private int currentStage;

        private int trueScore;
        private int chain;

        private UtilityManager utilityManager;

        private GameObject[] coins;

        /// <summary>
        /// Must run before RecieveGameCoins, which uses the stored UtilityManager. It completes
        /// synchronously with a single unit.
        /// </summary>
        public IObservable<Unit> Initialize(UtilityManager um)
        {
            utilityManager = um;

            Debug.Log("Started initializing result panel");
            gamePoints.Initialize(Resources.Load<Texture>("GameAssets/OrangeNumbers"), null);
            gamePoints.Value = 0;

            chainCount.Initialize(Resources.Load<Texture>("GameAssets/OrangeNumbers"), null);
            chainCount.Value = 0;

            resultPanelLabel.texture = Resources.Load<Texture>("GameAssets/Result");

            pointsLabel.texture = Resources.Load<Texture>("GameAssets/YellowPoints");
            chainLabel.texture = Resources.Load<Texture>("GameAssets/YellowChain");

            // AddTo ties the subscription to this component, so it ends when the panel is
            // destroyed.
            getPoints.OnClickAsObservable()
                .Subscribe(_ =>
                {
                    // Shows the non-doubled reward computed from the values stored by the last
                    // stage-clear Open.
                    confirmationPop.Show(CalcGainCoin(trueScore, chain, currentStage+1, false));
                })
                .AddTo(this);

            InitializeCoins(coinsTexture);

            return Observable.ReturnUnit();
        }

        /// <summary>
        /// Each click hides the double-points button before passing the click on. Only a
        /// stage-clear Open shows it again.
        /// </summary>
        public IObservable<Unit> OnMultiplyCoins()
        {
            return getDoublePoints.OnClickAsObservable()
                .Do(_ =>
                {
                    getDoublePoints.gameObject.SetActive(false);
                });

        }

        public IObservable<Unit> OnContinue()
        {
            // SelectMany waits for the 0.2 s scale-down tween, so the drain is stopped and the
            // video button shown only after the panel has shrunk.
            return continueButton.OnClickAsObservable()
                .SelectMany(_ => transform.DOScaleObservable(0f, 0.2f)).Do(_ =>
                {
                    if (transferPointsAnimation != null)
                    {
                        transferPointsAnimation.Dispose();
                    }

                    videoButton.gameObject.SetActive(true);
                });
        }

        public IObservable<Unit> OnReturn()
        {
            // Merges the popup's return event with the return button, so both paths stop the drain
            // the same way.
            return Observable.Merge(confirmationPop.OnReturn, returnButton.OnClickAsObservable()).Do(_ =>
            {
                if (transferPointsAnimation != null)
                {
                    transferPointsAnimation.Dispose();
                }
            });
        }

        public IObservable<Unit> OnAction()
        {
            return actionButton.OnClickAsObservable().Do(_ =>
            {
                if (transferPointsAnimation != null)
                {
                    transferPointsAnimation.Dispose();
                }

                // Adds the undrained remainder at once, so gamePoints ends with the full
                // transferred amount even if the drain was cut short.
                gamePoints.AddValue(pointsLeft);
                actionButton.gameObject.SetActive(false);
            });
        }

        public IObservable<Unit> OnNextStage()
        {
            // Emits only while another stage exists. For example, with 5 stages and currentStage
            // 4, 5 < 5 fails, the event is dropped and the popup stays open.
            return confirmationPop.OnNext.Where(_ => (currentStage + 1) < StageManager.StageCount).Do(_ =>
            {
                if (transferPointsAnimation != null)
                {
                    transferPointsAnimation.Dispose();
                }

                gamePoints.AddValue(pointsLeft);
                actionButton.gameObject.SetActive(false);
                confirmationPop.Hide();

            });
        }

        public IObservable<Unit> OnVideo()
        {
            return videoButton.OnClickAsObservable().Do(_ =>
            {
                returnButton.gameObject.SetActive(false);
            });
        }

        public IObservable<Unit> OnWeChatShare()
        {
            return weChatShareButton.OnClickAsObservable();
        }

        /// <summary>
        /// Swaps the video and get-points buttons for the continue button.
        /// </summary>
        public void ShowContinueButton()
        {
            videoButton.gameObject.SetActive(false);
            getPoints.gameObject.SetActive(false);
            continueButton.gameObject.SetActive(true);
        }

        /// <summary>
        /// With stageClear true, it shows the score, chain, coin and action widgets, stores
        /// trueScore, chain and currentStage for later coin calculations, and starts the points
        /// drain. Otherwise it shows the game-over label with the video and return buttons. Both
        /// paths return a 0.2 s scale-up tween of the panel.
        /// </summary>
        public IObservable<Unit> Open(TexturedNumber points, int trueScore, int chain, bool stageClear, int currentStage)
        {
            if (stageClear)
            {
                gamePoints.gameObject.SetActive(true);
                chainCount.gameObject.SetActive(true);
                actionButton.gameObject.SetActive(true);

                resultPanelLabel.gameObject.SetActive(true);
                background.SetActive(true);

                gameCoinsCounter.gameObject.SetActive(true);
                gameCoinImage.gameObject.SetActive(true);
                getDoublePoints.gameObject.SetActive(true);

                continueButton.gameObject.SetActive(false);
                videoButton.gameObject.SetActive(false);
                gameOverLabel.SetActive(false);

                pointsLabel.gameObject.SetActive(true);
                chainLabel.gameObject.SetActive(true);
                getPoints.gameObject.SetActive(true);
                returnButton.gameObject.SetActive(false);

                // Reset to zero because the drain adds each step on top of the current value.
                gamePoints.Value = 0;
                chainCount.Value = chain;

                this.currentStage = currentStage;
                this.trueScore = trueScore;
                this.chain = chain;

                Debug.LogError(trueScore + " / " + chain + " / " + currentStage);
                gameCoinsCounter.Value = CalcGainCoin(trueScore, chain, currentStage + 1, false);

                // A drain from an earlier Open that is still running keeps its own subscription,
                // since this line only replaces the reference.
                transferPointsAnimation = TransferGamePointsAnimation(points, 100).Subscribe().AddTo(this);
                return transform.DOScaleObservable(1f, 0.2f);
            }

            gamePoints.gameObject.SetActive(false);
            chainCount.gameObject.SetActive(false);
            actionButton.gameObject.SetActive(false);
            continueButton.gameObject.SetActive(false);

            resultPanelLabel.gameObject.SetActive(false);
            background.SetActive(false);

            gameCoinsCounter.gameObject.SetActive(false);
            gameCoinImage.gameObject.SetActive(false);
            getDoublePoints.gameObject.SetActive(false);

            videoButton.gameObject.SetActive(true);
            gameOverLabel.SetActive(true);
            returnButton.gameObject.SetActive(true);

            pointsLabel.gameObject.SetActive(false);
            chainLabel.gameObject.SetActive(false);
            getPoints.gameObject.SetActive(false);


            return transform.DOScaleObservable(1f, 0.2f);
        }

        /// <summary>
        /// Smoothly mixes given value to presented points.
        /// </summary>
        /// <param name="points"></param>
        /// <param name="timeInMiliseconds">animation duration in miliseconds</param>
        private IObservable<int> TransferGamePointsAnimation(TexturedNumber points, int timeInMiliseconds)
        {
            // Integer division sets the step size. For example, 250 points gives 2, so 125 steps
            // of 2 are emitted. 50 points gives 0, which is raised to 1, so 50 steps of 1 are
            // emitted.
            var slowdownRate = points.Value / timeInMiliseconds;
            if (slowdownRate < 1)
            {
                slowdownRate = 1;
            }
            // Emits all steps synchronously on subscription, and their sum always equals
            // points.Value. With 0 points the loop is skipped and a single 0 is emitted.
            var slowedDownIterations = Observable.Create<int>(observer =>
            {
                int remappedValue = points.Value;
                while (remappedValue - slowdownRate > 0)
                {
                    remappedValue -= slowdownRate;
                    observer.OnNext(slowdownRate);
                }
                observer.OnNext(remappedValue);
                observer.OnCompleted();

                return Disposable.Empty;
            });

            var timer = Observable.Timer(TimeSpan.Zero, TimeSpan.FromMilliseconds(1));

            this.pointsLeft = points.Value;

            // Zip pairs each step with one tick of the 1 ms timer, so steps are released one per
            // tick. The stream completes when the steps run out.
            return Observable.Zip(slowedDownIterations, timer.Delay(TimeSpan.Zero), (n, t) => n)
               .Do((number) =>
               {
                   // Each step is taken from the caller's counter and added to gamePoints, so the
                   // two totals stay constant.
                   this.pointsLeft -= number;
                   points.SubstractValue(number);
                   gamePoints.AddValue(number);
               });
        }


        private void InitializeCoins(Texture texture)
        {
            gameCoinsCounter.Initialize(texture, null, 0, 0, true);
        }

        /// <summary>
        /// Completes at once with a single unit.
        /// </summary>
        public IObservable<Unit> CoinAnimation(Assets.Scenes.SyleRo.ApiResponse<StageResultModel> response)
        {
            return Observable.ReturnUnit();
        }

        /// <summary>
        /// Credits the full amount to utilityManager.GameCoins immediately, then only animates the
        /// on-screen counter. For example, 90 gives steps of 3 (30 steps), while 20 gives 90 / 30 =
        /// 0, replaced by 11, so the steps are 11 then 9.
        /// </summary>
        public void RecieveGameCoins(int valueToRecieve)
        {
            var substructionRate = valueToRecieve / 30;
            if (substructionRate <= 0)
            {
                substructionRate = 11;
            }

            utilityManager.GameCoins += valueToRecieve;

            var slowedDownIterations = Observable.Create<int>(observer =>
            {
                int remappedValue = valueToRecieve;
                while (remappedValue - substructionRate > 0)
                {
                    remappedValue -= substructionRate;
                    observer.OnNext(substructionRate);
                }
                observer.OnNext(remappedValue);
                observer.OnCompleted();

                return Disposable.Empty;
            });

            var timer = Observable.Timer(TimeSpan.Zero, TimeSpan.FromMilliseconds(1));

            slowedDownIterations.Zip(timer.Delay(TimeSpan.Zero), (n, t) => n)
               .Do((number) =>
               {
                   gameCoinsCounter.AddValue(number);

               }).Subscribe();
        }

        /// <summary>
        /// Opens the popup with the doubled reward for the stored stage result.
        /// </summary>
        public void GetDoubleCoins()
        {
            confirmationPop.Show(CalcGainCoin(trueScore, chain, currentStage + 1, true));
        }

        /// <summary>
        /// The reward is the truncated square root of trueScore / 25, plus five coins per chain.
        /// For example, trueScore 2500 and chain 3 give sqrt(100) = 10, and 15 + 10 = 25, or 50
        /// when doubled. stageID does not affect the result.
        /// </summary>
        private int CalcGainCoin(int trueScore, int chain, int stageID, bool isDoubleGold)
        {
            var score = (int)UnityEngine.Mathf.Sqrt(trueScore / 25f);
            var gain = 5 * chain + score;

            if (isDoubleGold)
            {
                gain *= 2;
            }

            return gain;
        }
    }


}
