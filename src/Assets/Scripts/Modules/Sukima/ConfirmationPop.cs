using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    /// <summary>
    /// Pop-up of the result panel that shows the coins the cleared stage gives
    /// and lets the player go on to the next stage or return to the title.
    /// </summary>
    public class ConfirmationPop : MonoBehaviour
    {
        [SerializeField]
        private Button nextButton;

        [SerializeField]
        private Button returnButton;

        [SerializeField]
        private Text coinsText;

        /// <summary>
        /// Clicks of the next stage button (usable before this pop-up has awoken).
        /// </summary>
        public IObservable<Unit> OnNext => this.nextButton.OnClickAsObservable();

        /// <summary>
        /// Clicks of the return button (usable before this pop-up has awoken).
        /// </summary>
        public IObservable<Unit> OnReturn => this.returnButton.OnClickAsObservable();

        /// <summary>
        /// Shows the pop-up with the coins to be gained.
        /// </summary>
        /// <param name="coins">coins the player gets</param>
        public void Show(int coins)
        {
            this.coinsText.text = coins.ToString();
            this.gameObject.SetActive(true);
        }

        /// <summary>
        /// Hides the pop-up.
        /// </summary>
        public void Hide()
        {
            this.gameObject.SetActive(false);
        }
    }
}
