using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scenes.SyleRo
{
    /// <summary>
    /// Window telling the player that a request to the server failed.
    /// </summary>
    public class ApiErrorWindow : MonoBehaviour
    {
        private const string DefaultMessage = "网络错误，请稍后再试。\nA network error occurred. Please try again later.";

        [SerializeField]
        private Text messageText;

        [SerializeField]
        private Button closeButton;

        private void Awake()
        {
            this.closeButton.OnClickAsObservable()
                .Subscribe(_ => this.Hide())
                .AddTo(this);
        }

        /// <summary>
        /// Shows the window with the message.
        /// </summary>
        /// <param name="message">message to show; null for the default one</param>
        public void Show(string message)
        {
            this.messageText.text = message ?? ApiErrorWindow.DefaultMessage;
            this.gameObject.SetActive(true);
        }

        /// <summary>
        /// Hides the window.
        /// </summary>
        public void Hide()
        {
            this.gameObject.SetActive(false);
        }
    }
}
