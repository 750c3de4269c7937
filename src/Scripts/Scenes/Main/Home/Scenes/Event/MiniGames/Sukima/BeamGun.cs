/*
 * Fires a single reusable bullet. Initialize must run first: it creates the bullet under this
 * transform, routes the bullet's 2D trigger to DestroyBullet, and returns a stream that fires each
 * time a bullet ends. Shoot launches the bullet only when none is in flight, pushing it with an
 * impulse toward the destination. Update counts down its lifetime and ends it on timeout. A hit or
 * a timeout both end in DestroyBullet, which spawns a hit effect and hides the bullet.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UniRx;
using UnityEngine;

namespace Assets.Scenes.Main.Home.Scenes.Event.MiniGames.Sukima
{
    public class BeamGun : MonoBehaviour
    {
        [SerializeField] private float bulletLifeTime;
        [SerializeField] private float decaySpeed;
        [SerializeField] private float bulletVelocity = 40;
        
        private GameObject bullet;
        private GameObject bulletDestroyAnimation;
        private float lifeTime;
        private bool bulletInUse;
        private Subject<Unit> bulletHitSubject = new Subject<Unit>();

        public int ShotCount { get; set; }

        /// <summary>
        /// Emits false when a shot starts and true when the bullet ends, whether it hit something
        /// or timed out.
        /// </summary>
        public IObservable<bool> OnBulletDestroyed { get; set; }
        private Subject<bool> onBulletDestroyedSubject { get; set; }

        public IObservable<Unit> Initialize(Dictionary<string, AudioClip> soundEffects )
        {
            onBulletDestroyedSubject = new Subject<bool>();
            OnBulletDestroyed = onBulletDestroyedSubject.AsObservable();
            
            bullet = Instantiate(Resources.Load<GameObject>("GameAssets/Bullet"), transform);
            bulletDestroyAnimation = Resources.Load<GameObject>("GameAssets/fire_hit");
            bullet.GetComponent<Transform>().localPosition = Vector3.zero;
            bullet.GetComponent<Transform>().localScale = Vector3.one;

            var colliderTrigger = bullet.AddComponent<ColliderTrigger2D>();
            colliderTrigger.OnTriggerEnter.Subscribe(_ =>
            {
                DestroyBullet();
            }).AddTo(this);
            
            bullet.gameObject.SetActive(false);
            return bulletHitSubject.AsObservable();
        }

        void Update()
        {
            if (!bulletInUse)
            {
                return;
            }
            
            // lifeTime starts at bulletLifeTime and falls by decaySpeed per second; for example, 2
            // and 1 give about two seconds of flight.
            if (lifeTime > 0)
            {
                lifeTime -= decaySpeed * Time.deltaTime;
            }
            else
            {
                DestroyBullet();
            }
        }

        private void DestroyBullet()
        {
            // Both streams fire before the bullet is hidden and before bulletInUse is cleared, so
            // subscribers still see the bullet at its last position.
            bulletHitSubject.OnNext(Unit.Default);
            onBulletDestroyedSubject.OnNext(true);

            var hitAnim = Instantiate(bulletDestroyAnimation, transform);
            // The effect is parented to the gun, so copying the bullet's local position, which is
            // also relative to the gun, places it where the bullet ended.
            hitAnim.GetComponent<Transform>().localPosition = bullet.GetComponent<Transform>().localPosition;
            hitAnim.GetComponent<Transform>().localScale = Vector3.one;
            hitAnim.AddComponent<EffectAutoDestroyable>();
                                       
            bulletInUse = false;
            bullet.gameObject.SetActive(false);
        }
        
        public bool Shoot(Vector3 destination)
        {
            // Only one bullet flies at a time: a refused shot returns false and leaves ShotCount
            // unchanged.
            if (bulletInUse)
            {
                return false;
            }
            onBulletDestroyedSubject.OnNext(false);

            lifeTime = bulletLifeTime;
            bulletInUse = true;
            
            bullet.gameObject.SetActive(true);
            
            bullet.gameObject.GetComponent<Transform>().localPosition = Vector3.zero;
            Vector3 start = bullet.GetComponent<RectTransform>().localPosition;
            Vector3 direction = Vector3.Normalize(destination - start);
            // The factor 20 scales the serialized velocity, so with the default of 40 the impulse
            // is 800 along the unit direction.
            Vector3 normalizedVelocity = direction * bulletVelocity * 20;
            
            Rigidbody2D rigidbody2D = bullet.GetComponent<Rigidbody2D>();
            
            // Clearing leftover velocity first means the impulse alone sets the new speed, which
            // is the impulse divided by the body's mass.
            rigidbody2D.velocity = Vector2.zero;
            rigidbody2D.AddForce(new Vector2(normalizedVelocity.x, normalizedVelocity.y), ForceMode2D.Impulse);
            ShotCount++;
            return true;
        }
    }
}
