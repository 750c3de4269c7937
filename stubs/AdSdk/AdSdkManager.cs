// Stand-in for the ByteDance (TikTok) ad SDK's manager: a local ad service that "plays" a rewarded video at once
// once it has been initialised with an app id, answers whether it played, and logs what it shows.
using UniRx;
using UnityEngine;

/// <summary>Rewarded video ads.</summary>
public class AdSdkManager : Singleton<AdSdkManager>
{
    /// <summary>The app id given to Init (null before).</summary>
    public string AppId { get; private set; }

    /// <summary>Connects the SDK to the ad account of <paramref name="appId"/>.</summary>
    public void Init(string appId)
    {
        this.AppId = appId;
        Debug.Log("AdSdk: initialised with app id '" + appId + "'");
    }

    /// <summary>
    /// Shows the rewarded video of slot <paramref name="rewardId"/> when subscribed; emits true when it played to
    /// the end (the reward <paramref name="rewardNum"/> x <paramref name="rewardName"/> is earned), false when the
    /// SDK has no app id, then completes.
    /// </summary>
    public IObservable<bool> LoadAndPlayRewardAdStream(string rewardId, string rewardName, int rewardNum)
    {
        return Observable.Create<bool>(observer =>
        {
            bool played = !string.IsNullOrEmpty(this.AppId);
            if (played)
            {
                Debug.Log("AdSdk: played rewarded ad '" + rewardId + "', reward " + rewardNum + " x " + rewardName);
            }
            else
            {
                Debug.LogWarning("AdSdk: no app id (Init not called), ad '" + rewardId + "' not played");
            }

            observer.OnNext(played);
            observer.OnCompleted();
            return Disposable.Empty;
        });
    }
}
