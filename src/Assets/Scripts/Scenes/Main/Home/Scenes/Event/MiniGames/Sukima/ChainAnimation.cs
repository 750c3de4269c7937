/*
 * Drives a chain counter made of a label texture and a textured number. Initialize loads both
 * textures, sets the count to zero and records the starting local position. Animation later
 * returns to that position and plays a scale-in, then a move to the target while shrinking away,
 * so Initialize must run first.
 */
using System;
using DG.Tweening;
using Albevio.Battle;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public class ChainAnimation : MonoBehaviour
    {
        [SerializeField] private RawImage label;
        [SerializeField] private TexturedNumber count;
        public TexturedNumber Count => count;

        private Vector3 initialPosition;
        
        public void Initialize()
        {
            
            count.Initialize(Resources.Load<Texture>("GameAssets/OrangeNumbers"), null);
            count.Value = 0;
            label.texture = Resources.Load<Texture>("GameAssets/Chain");
            initialPosition = GetComponent<RectTransform>().localPosition;
        }
    
        public IObservable<Unit> Animation(Vector3 position)
        {
            GetComponent<RectTransform>().localPosition = initialPosition;
            // Scales up to 1 over 0.3s, then after a 0.1s delay moves and shrinks in parallel; the
            // returned stream finishes only when both of those tweens have finished.
            return this.transform.DOScaleObservable(1, 0.3f).Delay(TimeSpan.FromSeconds(0.1)).SelectMany(_ =>
            {
                return Observable.WhenAll
                (
                    this.transform.DOLocalMoveObservable(position, 0.3f),
                    this.transform.DOScaleObservable(0, 0.2f)
                );

            });
        }


        
        
    }
}
