/*
 * Destroys its GameObject once WaitEndAnimation completes on the object's Animator. It starts in
 * Awake, so adding the component is enough.
 */
using UniRx;
using UnityEngine;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public class EffectAutoDestroyable : MonoBehaviour
    {
        private void Awake()
        {
            Observable
                .FromCoroutine(() => SukimaFunctions.WaitEndAnimation(GetComponent<Animator>(), 1f), false)
                .Subscribe(_ =>
                {
                    Destroy(this.gameObject);
                })
                .AddTo(this);
        }
    }
}
