/*
 * Holds the inspector-assigned skins and the chosen index, which Awake resets to 0 on each load.
 */
using UnityEngine;

namespace Assets.Scenes.EntryPoint
{
    public class SkinCollection : MonoBehaviour
    {
        [SerializeField]
        private Skin[] avaibleSkins;

        public Skin[] Skins
        {
            get
            {
                return avaibleSkins;
            }
        }

        public int SelectedSkinIndex { get; set; }

        void Awake()
        {
            SelectedSkinIndex = 0;
        }
    }
}
