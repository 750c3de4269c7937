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
        /// <param name="rates">weights of the indices (zero or less never picked)</param>
        /// <returns>the picked index; 0 when no rate is positive</returns>
        public static int SelectByProbability(int[] rates)
        {
            if (rates == null)
            {
                return 0;
            }

            int total = 0;
            foreach (int rate in rates)
            {
                if (rate > 0)
                {
                    total += rate;
                }
            }

            if (total <= 0)
            {
                return 0;
            }

            int roll = Random.Range(0, total);
            for (int i = 0; i < rates.Length; i++)
            {
                if (rates[i] <= 0)
                {
                    continue;
                }

                if (roll < rates[i])
                {
                    return i;
                }

                roll -= rates[i];
            }

            return rates.Length - 1;
        }

        /// <summary>
        /// Coroutine that waits a frame, then until the current state of the animator has played past
        /// <paramref name="time"/> (normalized time, 1 = one whole play). Ends at once without an animator,
        /// and as soon as the animator is destroyed.
        /// </summary>
        /// <param name="animator">animator to watch</param>
        /// <param name="time">normalized time to wait for</param>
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
        /// Scrolls the repeating texture of the image by <paramref name="distance"/> uv units to the left
        /// (its uvRect.x grows), at a pace of <paramref name="step"/> uv units every <paramref name="interval"/>
        /// seconds of engine time, moved smoothly every frame. With (1, 0.08, 0.1) the background scrolls one whole
        /// texture width (it ends looking as it started) in 0.8 seconds, just after the 0.5 second level slide.
        /// </summary>
        /// <param name="image">image with a repeating texture</param>
        /// <param name="distance">uv units to scroll (1 = one texture width)</param>
        /// <param name="interval">seconds in which <paramref name="step"/> uv units are scrolled</param>
        /// <param name="step">uv units scrolled every <paramref name="interval"/> seconds</param>
        /// <returns>emits once and completes when the scroll has ended (at once for a missing image)</returns>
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
