/*
 * Keeps shared game state alive across scene loads: audio sources, coins, stage progress, user
 * info and the skin collection on its GameObject. Awake restores the last cleared stage from
 * PlayerPrefs, starts the WeChat SDK, then requests the ad config. A successful, non-empty reply
 * is stored, and its first entry's app ID starts the ad SDK. GameTop loads once the request emits,
 * whether or not the config was usable. A coroutine wrapped as an observable waits for an
 * Animator's state to pass a normalized time.
 */
using System;
using System.Collections;
using Assets.Scenes.EntryPoint;
using Assets.Scenes.SyleRo;
using Assets.Scenes.SyleRo.Models;
using UniRx;
using UnityEngine;

public class UtilityManager : MonoBehaviour
{
    public string BgmId { get; set; }

    [SerializeField]
    private ApiManager apiManager;

    public ApiManager Api => apiManager;

    /// <summary>
    /// スキン
    /// </summary>
    public SkinCollection SkinCollection
    {
        get
        {
            // The component is looked up on each access, not cached; this returns null if no
            // SkinCollection is on this GameObject.
            return gameObject.GetComponent<SkinCollection>();
        }
    }

    /// <summary>
    /// ゲームコイン
    /// </summary>
    public int GameCoins { get; set; }

    public AudioSource BgmSource;
    public AudioSource VoiceSource;
    public AudioSource SeSource;

    public int LastClearedStage { get; set; }

    public bool StagedLevel { get; set; }

    public int StagedLevelIndex { get; set; }


    public SIWAUserInfo SIWAUserInfo { get; set; }

    /// <summary>
    /// Awake
    /// call by Unity
    /// </summary>
    private void Awake()
    {
        // Keeps this object alive across the LoadScene call below.
        DontDestroyOnLoad(this);

        if (PlayerPrefs.HasKey("LastClearedStage"))
        {
            LastClearedStage = PlayerPrefs.GetInt("LastClearedStage");
        }
        else
        {
            LastClearedStage = 0;
        }

        WeChatSDK.WeChatSDKManager.Instance.Init();

        this.Api.GetByteDanceAdConfigObservable()
            .Do(response =>
            {
                // Returning here only ends this Do step, so the scene below still loads.
                if (!response.Success || response.Data.TiktokInfoList.Count == 0)
                {
                    return;
                }

                byteDanceAdConfigModel.TiktokInfoList = response.Data.TiktokInfoList;
                AdSdkManager.Instance.Init(byteDanceAdConfigModel.TiktokInfoList[0].AppID);

            })
            .Subscribe(_ =>
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene("GameTop");
            });
    }
    public ByteDanceAdConfigModel byteDanceAdConfigModel = new ByteDanceAdConfigModel();

    /// <summary>
    /// アニメーションが指定した時間まで再生させるコルーチン
    /// </summary>
    /// <param name="animator"></param>
    /// <param name="time"></param>
    /// <returns></returns>
    private IEnumerator WaitUntilAnimation(Animator animator, float time, Action<float> callBack)
    {
        if (animator == null)
        {
            // A null animator reports completion as 1 at once.
            callBack?.Invoke(1.0f);
            yield break;
        }

        yield return null;

        AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);
        // For example, with time 1 the loop runs until normalizedTime exceeds 1, the end of the
        // first play-through. callBack gets each frame's value, and a destroyed animator ends the
        // wait early.
        while (info.normalizedTime <= time)
        {
            if (animator)
            {
                info = animator.GetCurrentAnimatorStateInfo(0);
                callBack?.Invoke(info.normalizedTime);
            }
            else
            {
                break;
            }

            yield return null;
        }
    }

    /// <summary>
    /// アニメーションが指定した時間まで再生させるObservableを返す
    /// </summary>
    /// <param name="animator"></param>
    /// <param name="time"></param>
    /// <param name="callBack"></param>
    /// <returns></returns>
    public UniRx.IObservable<Unit> WaitUntilAnimationAsObservable(Animator animator, float time = 1f, Action<float> callBack = null)
    {
        return Observable.FromCoroutine(() => WaitUntilAnimation(animator, time, callBack)).AsObservable();
    }
}
