using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scenes
{
    /// <summary>
    /// Buy button of the skin shop; its label shows the price of the skin in the center slot.
    /// </summary>
    public class SkinBuyButton : MonoBehaviour
    {
        [SerializeField]
        private RawImage priceImage;

        [SerializeField]
        private Texture[] priceTextures;

        /// <summary>
        /// Shows the price label of the skin.
        /// </summary>
        /// <param name="skinIndex">index of the skin (as in the skin collection)</param>
        public void SetTexture(int skinIndex)
        {
            this.priceImage.texture = this.priceTextures[skinIndex];
        }
    }
}
