/*
 * Represents one carousel slot: Locked is the active state of its lock sign, LockedScale reads and
 * writes that sign's scale, and SkinSkeleton holds the skin shown in it.
 */
using Assets.Scenes.EntryPoint;
using UnityEngine;

namespace Assets.Scenes
{
    public class SkinSelectionSlot: MonoBehaviour
    {
        [SerializeField] private GameObject lockedSign;
        public Skin SkinSkeleton { get; set; }
        public bool Locked
        {
            get => lockedSign.activeSelf;
            set => lockedSign.SetActive(value);
        }
        
        public Vector3 LockedScale
        {
            get => lockedSign.GetComponent<RectTransform>().localScale;
            set => lockedSign.GetComponent<RectTransform>().localScale = value;
        }
    }
}
