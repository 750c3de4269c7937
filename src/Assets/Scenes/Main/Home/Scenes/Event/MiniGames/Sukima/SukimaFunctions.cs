using System.Collections;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    /// <summary>
    /// Helpers shared by the scripts of the Sukima mini game.
    /// </summary>
    public static class SukimaFunctions
    {
        /// <summary>
        /// Picks an index at random, each with a chance proportional to its rate.
        /// </summary>
        /// <returns>the picked index</returns>
        public static int SelectByProbability(int[] rates)
        {
            int total = 0;
            foreach (int rate in rates)
            {
                total += rate;
            }

            int roll = Random.Range(0, total);
            int index = 0;
            while (roll >= rates[index])
            {
                roll -= rates[index];
                index++;
            }

            return index;
        }

        /// <summary>
        /// Waits a frame, then until the animator's normalized time passes <paramref name="time"/>
        /// (1 = one whole play). Ends at once without an animator or when it is destroyed.
        /// </summary>
        public static IEnumerator WaitEndAnimation(Animator animator, float time)
        {
            if (animator == null)
            {
                yield break;
            }

            yield return null;

            while (animator != null && animator.GetCurrentAnimatorStateInfo(0).normalizedTime <= time)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Scrolls the repeating texture of the image to the left (uvRect.x grows), smoothly each frame.
        /// (1, 0.08, 0.1) scrolls one texture width in 0.8 s, about the time of the 0.5 s level slide.
        /// </summary>
        /// <param name="image">image with a repeating texture</param>
        /// <param name="distance">uv units to scroll (1 = one texture width)</param>
        /// <param name="interval">seconds in which <paramref name="step"/> uv units are scrolled</param>
        /// <param name="step">uv units scrolled every <paramref name="interval"/> seconds</param>
        /// <returns>emits once and completes when the scroll has ended</returns>
        public static IObservable<Unit> ShiftTexture(RawImage image, float distance, float interval, float step)
        {
            return Observable.FromCoroutine(() => SukimaFunctions.ShiftTextureCoroutine(image, distance, interval, step), false);
        }

        private static IEnumerator ShiftTextureCoroutine(RawImage image, float distance, float interval, float step)
        {
            float speed = interval > 0f ? step / interval : float.PositiveInfinity;
            float shifted = 0f;
            while (shifted < distance && image != null)
            {
                yield return null;
                if (image == null)
                {
                    yield break;
                }

                float delta = Mathf.Min(speed * Time.deltaTime, distance - shifted);
                shifted += delta;
                Rect uv = image.uvRect;
                float x = uv.x + delta;
                image.uvRect = new Rect(x - Mathf.FloorToInt(x), uv.y, uv.width, uv.height);
            }
        }
    }
}
