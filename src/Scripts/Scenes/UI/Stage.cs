/*
 * Shows one stage's level, score and chain count as textured numbers, with a filter object whose
 * visibility is the Lock flag.
 */
using UnityEngine;
using UnityEngine.UI;
using Albevio.Battle;

namespace Assets.Scenes
{
    public class Stage : MonoBehaviour
    {
        [SerializeField] private Image stage;
        [SerializeField] private TexturedNumber scoreNumber;
        [SerializeField] private TexturedNumber chainNumber;
        [SerializeField] private TexturedNumber stageNumber;
        [SerializeField] private Texture2D scoreTexture;
        [SerializeField] private Texture2D stageTexture;
        [SerializeField] private GameObject filter;

        public bool Lock
        {
            get => filter.activeSelf;
            set => filter.SetActive(value);
        }

        /// <summary>
        /// Each call reinitializes all three numbers before setting their values; score and chain
        /// share the score texture, and the level uses the stage texture.
        /// </summary>
        public void SetStageLevel(int level, int score, int chain)
        {
            scoreNumber.Initialize(scoreTexture, null);
            chainNumber.Initialize(scoreTexture, null);
            stageNumber.Initialize(stageTexture, null);
            scoreNumber.Value = score;
            chainNumber.Value = chain;
            stageNumber.Value = level;
        }
    }
}
