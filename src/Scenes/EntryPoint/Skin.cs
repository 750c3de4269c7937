/*
 * Represents one selectable Spine skin: serialized skin and animation names are exposed read-only,
 * and a lock flag switches the skeleton's rendered material. Setting Locked stores the flag and
 * reapplies the material at once, while Initialize reapplies the current flag. SetLock and
 * PlayIdleAnimation look up the SkeletonAnimation on this GameObject at each call, so that
 * component must be present.
 */
using Spine.Unity;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.Events;

namespace Assets.Scenes.EntryPoint
{
    public class Skin : MonoBehaviour
    {
        [SerializeField]
        private Material originalMaterial;
        [SerializeField]
        private Material lockedMaterial;

        [SerializeField]
        private string skinName;
        [SerializeField]
        private string idleAnimationName;
        [SerializeField]
        private string deathAnimationName;
        [SerializeField]
        private string victoryAnimationName;
        [SerializeField]
        private string attackAnimationName;

        /// <summary>
        /// This flag is not serialized, so it starts false; Initialize shows the unlocked material
        /// until Locked is set.
        /// </summary>
        private bool isLocked = false;

        /// <summary>
        /// Defaults to -1 and is only read back through SpineDirection; nothing in this class uses
        /// it.
        /// </summary>
        [SerializeField]
        private int spineDirection = -1;

        public string Name
        {
            get
            {
                return skinName;
            }
        }

        public string IdleName
        {
            get
            {
                return idleAnimationName;
            }
        }

        public string DeathName
        {
            get
            {
                return deathAnimationName;
            }
        }

        public string VictoryName
        {
            get
            {
                return victoryAnimationName;
            }
        }

        public string AttackName
        {
            get
            {
                return attackAnimationName;
            }
        }

        public int SpineDirection
        {
            get
            {
                return spineDirection;
            }
        }

        public bool Locked
        {
            get
            {
                return isLocked;
            }
            set
            {
                isLocked = value;
                SetLock(value);
            }
        }

        public void Initialize()
        {
            SetLock(Locked);
        }

        /// <summary>
        /// マテリアル切り替えでスケルトンのLock表示
        /// </summary>
        public void SetLock(bool locked)
        {
            SkeletonAnimation skeletonAnimation = gameObject.GetComponent<SkeletonAnimation>();
            // CustomMaterialOverride is keyed by the original material, and Add throws on a key
            // that is already present. Removing the key first lets SetLock run repeatedly.
            skeletonAnimation.CustomMaterialOverride.Remove(originalMaterial);
            if (locked)
            {
                skeletonAnimation.CustomMaterialOverride.Add(originalMaterial, lockedMaterial);
            }
            else
            {
                // When unlocked, the material maps to itself, so the original is drawn.
                skeletonAnimation.CustomMaterialOverride.Add(originalMaterial, originalMaterial);
            }
        }

        /// <summary>
        /// Idleアニメーションを再生
        /// </summary>
        public void PlayIdleAnimation()
        {
            SkeletonAnimation skeletonAnimation = gameObject.GetComponent<SkeletonAnimation>();
            // The timeScale stays on the component, so later animations also play at double speed.
            skeletonAnimation.timeScale = 2f;
            // Loops on track 0 and replaces whatever is playing there.
            skeletonAnimation.AnimationState.SetAnimation(0, idleAnimationName, true);
        }
    }
}
