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
        /// Skin whose price is shown (-1 before any).
        /// </summary>
        public int SkinIndex { get; private set; } = -1;

        /// <summary>
        /// Shows the price label of the skin.
        /// </summary>
        /// <param name="skinIndex">index of the skin (as in the skin collection)</param>
        public void SetTexture(int skinIndex)
        {
            this.SkinIndex = skinIndex;
            bool known = this.priceTextures != null && skinIndex >= 0 && skinIndex < this.priceTextures.Length;
            this.priceImage.texture = known ? this.priceTextures[skinIndex] : null;
        }
    }
}
