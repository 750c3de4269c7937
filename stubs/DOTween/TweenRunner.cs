// Stand-in for DOTween's hidden update component: a "~DOTween" object (DontDestroyOnLoad, made when the first
// tween starts and made again after it was destroyed) whose Update advances every running tween by Time.deltaTime.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>Advances the running tweens once a frame.</summary>
    internal sealed class TweenRunner : MonoBehaviour
    {
        private static TweenRunner instance;

        [NonSerialized]
        private readonly List<Tween> tweens = new List<Tween>();

        /// <summary>Hands a new tween to the runner, making the runner first if there is none.</summary>
        internal static void Add(Tween tween)
        {
            if (instance == null)
            {
                var host = new GameObject("~DOTween");
                instance = host.AddComponent<TweenRunner>();
                DontDestroyOnLoad(host);
            }

            instance.tweens.Add(tween);
        }

        private void Update()
        {
            float deltaTime = Time.deltaTime;
            foreach (var tween in this.tweens.ToArray())
            {
                if (!tween.IsActive)
                {
                    continue;
                }

                if (tween.TargetLost)
                {
                    tween.Kill();
                    continue;
                }

                try
                {
                    tween.Advance(deltaTime);
                }
                catch (Exception e)
                {
                    tween.Kill();
                    Debug.LogException(e);
                }
            }

            this.tweens.RemoveAll(tween => !tween.IsActive);
        }
    }
}
