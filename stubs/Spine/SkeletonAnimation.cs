// Stand-in for spine-unity's SkeletonAnimation component: holds the skeleton's AnimationState, advances it by
// Time.deltaTime * timeScale and keeps the material overrides. The renderer is not rebuilt.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Spine.Unity
{
    /// <summary>A Spine skeleton in the scene.</summary>
    public class SkeletonAnimation : MonoBehaviour
    {
        /// <summary>Speed of the animations (1 = normal).</summary>
        public float timeScale = 1f;

        [NonSerialized]
        private readonly Spine.AnimationState animationState = new Spine.AnimationState();

        [NonSerialized]
        private readonly Dictionary<Material, Material> customMaterialOverride = new Dictionary<Material, Material>();

        /// <summary>The animations on the skeleton's tracks.</summary>
        public Spine.AnimationState AnimationState => this.animationState;

        /// <summary>Materials drawn in place of others (original, replacement).</summary>
        public Dictionary<Material, Material> CustomMaterialOverride => this.customMaterialOverride;

        /// <summary>The animation playing on track 0 (empty when none).</summary>
        public string AnimationName
        {
            get
            {
                TrackEntry entry = this.animationState.GetCurrent(0);
                return entry == null ? string.Empty : entry.AnimationName;
            }
        }

        private void Update()
        {
            this.animationState.Update(Time.deltaTime * this.timeScale);
        }
    }
}
