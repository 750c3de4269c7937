/*
 * Picks one of the assigned textures and shows it on this object's RawImage. The pick is either
 * weighted by the serialized rates or uniform at random.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public class TextureRandomizer : MonoBehaviour
    {
        [SerializeField]
        private bool isChanceBased;

        [SerializeField]
        private int[] rates;

        public Texture2D[] Textures { get; set; }

        public void Initialize()
        {
            int number = 0;
            if (Textures != null && Textures.Length > 0)
            {
                if (isChanceBased)
                {
                    // The returned index is used directly to index Textures.
                    number = SukimaFunctions.SelectByProbability(rates);
                }
                else
                {
                    // The upper bound is exclusive for int, so the result runs from 0 to
                    // Textures.Length - 1.
                    number = Random.Range(0, Textures.Length);
                }
               
                transform.GetComponent<RawImage>().texture = Textures[number]; ;
            }
        }
    }
}
