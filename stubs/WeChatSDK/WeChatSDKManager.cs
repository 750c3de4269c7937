// Stand-in for the WeChat SDK's manager (WeChatSDK.WeChatSDKManager): a plain local service that logs what the
// real SDK would do (initialise, share a screenshot).
using UnityEngine;

namespace WeChatSDK
{
    /// <summary>Entry point of the WeChat service.</summary>
    public class WeChatSDKManager
    {
        private static WeChatSDKManager instance;

        /// <summary>The one manager, made on first use.</summary>
        public static WeChatSDKManager Instance => instance ?? (instance = new WeChatSDKManager());

        /// <summary>True after Init.</summary>
        public bool IsInitialized { get; private set; }

        /// <summary>Connects to the WeChat service.</summary>
        public void Init()
        {
            this.IsInitialized = true;
            Debug.Log("WeChatSDK: initialised");
        }

        /// <summary>Shares a screenshot of the game; refused before Init.</summary>
        public void ShareImage()
        {
            if (!this.IsInitialized)
            {
                Debug.LogWarning("WeChatSDK: ShareImage called before Init, nothing shared");
                return;
            }

            Debug.Log("WeChatSDK: shared a screenshot");
        }
    }
}
