/*
 * Wraps each web call the game makes in a UniRx observable. A public wrapper passes a private
 * coroutine to Observable.FromCoroutine; that coroutine builds a UnityWebRequest, and SendRequest
 * runs it, shows the loading overlay, then emits one ApiResponse and completes. InitializeUserData
 * must finish first: it loads or registers the account through PlayerPrefs, confirms the access
 * token, and stores the result in userData, whose OneTimeToken every game-API request puts in its
 * query string. On success, a game-API response carries the next one-time token, which
 * UpdateUserOneTimeTokenData writes to PlayerPrefs and userData. Most game-API wrappers answer a
 * first 401 by fetching a fresh token once and repeating the call.
 */
using System;
using System.Collections;
using Assets.Scenes.SyleRo.Models;
using Newtonsoft.Json;
using UniRx;
using UnityEngine;
using UnityEngine.Networking;

namespace Assets.Scenes.SyleRo
{
    /// <summary>
    /// Holds one user session in userData. Requests built with GetRequestStringWithToken
    /// dereference userData.OneTimeToken.Token when their observable is subscribed, so they cannot
    /// start until InitializeUserData has assigned userData and a token.
    /// </summary>
    public class ApiManager : MonoBehaviour
    {
        /// <summary>
        /// SendRequest shows this window, with a null argument, when a failing request was sent
        /// with handleError true.
        /// </summary>
        [SerializeField]
        private ApiErrorWindow errorWindow;

        /// <summary>
        /// Activated at the start of each SendRequest and deactivated on both its failure and
        /// success paths. Concurrent requests share this one object, so the first request to finish
        /// turns it off.
        /// </summary>
        [SerializeField]
        private GameObject loadingFilter;

        /// <summary>
        /// 用户数据
        /// </summary>
        private UserData userData;

        /// <summary>
        /// Runs before any request can be made, so the error window starts closed.
        /// </summary>
        private void Awake()
        {
            this.errorWindow.Hide();
        }

        /// <summary>
        /// 初始化用户数据
        /// </summary>
        public IObservable<UserData> InitializeUserData()
        {
            // The confirmation request is sent only when the login data is non-null. A failed
            // registration (null) or an unsuccessful confirmation makes the flow complete without
            // emitting, so the subscriber gets no UserData rather than an error.
            var flow =
                from data in GetUserLoginData()
                where data != null
                from confirmation in this.ConfirmUserTokenObservable(data.AccessToken)
                where confirmation.Success
                select new { data, confirmation };

            return flow.SelectMany(d =>
            {
                // 比对用户ID
                if (d.confirmation.Data.RentevanId.RentevanId == d.data.RentevanId)
                {
                    // The stored RentevanId matches the one the server returned, so the permission
                    // from the confirmation becomes the level used for one-time token requests.
                    d.data.PermissionLevel = d.confirmation.Data.RentevanId.Permission;
                }
                else
                {
                    // Throwing inside SelectMany ends the observable with OnError instead of
                    // emitting. The saved PlayerPrefs keys are left untouched.
                    throw new AccessViolationException("データが破損している");
                }

                // Assigned before the token request because the cached path of
                // GetOneTimeTokenObservable writes to this.userData.OneTimeToken, which would
                // throw on a null userData.
                this.userData = d.data;
                // renew is false, so a token saved in PlayerPrefs is reused without a request. A
                // failed fetch is filtered out. A successful one emits this same userData object,
                // which by then holds the token, because both token paths store it in userData.
                return this.GetOneTimeTokenObservable(d.data.AccessToken, d.data.PermissionLevel, false).Where(tokenData => tokenData.Success).Select(tokenData =>
                {
                    return this.userData;
                });
            });
        }

        /// <summary>
        /// 获取用户登录数据
        /// </summary>
        public IObservable<UserData> GetUserLoginData()
        {
            // 没保存过用户信息
            if (!PlayerPrefs.HasKey("AccessToken"))
            {
                // 新建
                return this.RegisterNewUserObservable().Select(response =>
                {
                    // A failed registration maps to null, which the where clause in
                    // InitializeUserData drops; nothing is written to PlayerPrefs in that case.
                    if (!response.Success)
                    {
                        return null;
                    }

                    // 存储
                    PlayerPrefs.SetString("AccessToken", response.Data.AccessToken);
                    // Both keys are written together, so the next launch takes the stored-data
                    // path below instead of registering again.
                    PlayerPrefs.SetString("RentevanId", response.Data.RentevanId);

                    // Only AccessToken and RentevanId are filled here; PermissionLevel and
                    // OneTimeToken are added later by InitializeUserData.
                    var userData = new UserData
                    {
                        AccessToken = response.Data.AccessToken,
                        RentevanId = response.Data.RentevanId,
                    };

                    return userData;
                });
            }

            // PlayerPrefs.GetString returns an empty string for a missing key, so the check below
            // treats a missing key the same as a blank value.
            var data = new UserData
            {
                AccessToken = PlayerPrefs.GetString("AccessToken"),
                RentevanId = PlayerPrefs.GetString("RentevanId"),
            };

            // 数据有缺失就删掉重建
            if (string.IsNullOrEmpty(data.RentevanId) || string.IsNullOrEmpty(data.AccessToken))
            {
                // LastClearedStage is removed as well, so no local progress survives for the
                // account that is about to be replaced.
                PlayerPrefs.DeleteKey("AccessToken");
                PlayerPrefs.DeleteKey("RentevanId");
                PlayerPrefs.DeleteKey("LastClearedStage");
                // The recursion goes only one level deep: AccessToken was just deleted, so the
                // call takes the registration branch. Example: AccessToken saved but RentevanId
                // empty, then all three keys are deleted and a new user is registered.
                return this.GetUserLoginData();
            }

            // Stored data is emitted at once without a request; InitializeUserData checks it
            // afterwards through ConfirmUserTokenObservable.
            return Observable.Return(data);
        }

        #region 基础信息设置

        private string GetProtocol()
        {
            return "https";
        }

        private string GetRequestString(string request)
        {
            return string.Format("{0}://id.example/v1/{1}", this.GetProtocol(), request);
        }

        private string GetRequestStringWithToken(string request, string token, string customParameters = "")
        {
            return string.Format("{0}://api.games.example/kaba-cn/v1/{1}?onetime_token={2}{3}", this.GetProtocol(), request, token, customParameters);
        }

        #endregion

        #region 核心工具

        /// <summary>
        /// 发送请求
        /// </summary>
        /// <typeparam name="T">解析的目标类型</typeparam>
        /// <param name="request">请求</param>
        /// <param name="observer">回调委托</param>
        /// <returns>协程</returns>
        private IEnumerator SendRequest<T>(UnityWebRequest request, IObserver<ApiResponse<T>> observer, bool handleError, bool isReiteration)
        {
            // The overlay goes up before the request is sent and is lowered on both exit paths
            // below.
            this.loadingFilter.SetActive(true);

            // Polling isDone once per frame keeps the coroutine suspended until the request has
            // finished.
            AsyncOperation operation = request.Send();
            while (!operation.isDone)
            {
                yield return null;
            }

            // 查看请求是否成功返回
            if (request.responseCode != 200L && request.responseCode != 201L)
            {
                // 错误处理，可以选择不处理直接回调
                if (handleError)
                {
                    // Only requests sent with handleError true open the window. The game-API calls
                    // that have their own 401 retry pass false, so their failures never open it,
                    // including a 401 that is then retried.
                    this.errorWindow.Show(null);
                }

                Debug.LogError(request.responseCode);

                // A failure still goes through OnNext, not OnError, so callers must check Success.
                // IsReiteration is copied so the wrappers can tell a retried call from a first
                // attempt.
                observer.OnNext(new ApiResponse<T>
                {
                    Success = false,
                    ErrorCode = request.responseCode,
                    Data = default(T),
                    IsReiteration = isReiteration,
                });
                observer.OnCompleted();
                this.loadingFilter.SetActive(false);
                yield break;
            }

            // Only codes 200 and 201 reach this point. The body is deserialized with Json.NET.
            // ErrorCode and IsReiteration keep their defaults of 0 and false, which the wrappers
            // read only when Success is false.
            observer.OnNext(new ApiResponse<T>
            {
                Data = JsonConvert.DeserializeObject<T>(request.downloadHandler.text),
                Success = true,
            });
            observer.OnCompleted();
            this.loadingFilter.SetActive(false);
        }

        #endregion

        #region 快六接口

        /// <summary>
        /// 完成关卡并获得准确评分
        /// </summary>
        /// <param name="stageId">关卡ID</param>
        /// <param name="score">评分</param>
        /// <param name="chain">最大连锁数</param>
        /// <param name="cleared">是否通关</param>
        /// <param name="isReiteration">是否重复请求</param>
        public IObservable<ApiResponse<StageResultModel>> CompleteStageObservable(int stageId, int score, int chain, bool cleared, bool isReiteration, int isDoubleGold)
        {
            Debug.LogError($"!!! {score} / {chain} / {stageId}");
            // cleared is sent as 1 or 0. FromCoroutine runs the coroutine factory when the
            // observable is subscribed, so the token is read then, and nothing is sent until there
            // is a subscriber.
            return Observable.FromCoroutine<ApiResponse<StageResultModel>>(observer => this.CompleteStage(observer, stageId, score, chain, cleared ? 1 : 0, isReiteration, isDoubleGold)).SelectMany(response =>
            {
                if (!response.Success)
                {
                    // A 401 on a first attempt fetches a new token with renew true, which skips
                    // the PlayerPrefs copy, and then repeats the call with isReiteration true. The
                    // retry's failure carries IsReiteration true, so a second 401 goes back to the
                    // caller instead of looping.
                    if (response.ErrorCode == 401 && !response.IsReiteration)
                    {
                        return this.GetOneTimeTokenObservable(
                            this.userData.AccessToken,
                            this.userData.PermissionLevel,
                            true)
                            .SelectMany(tokenData =>
                            {
                                // Calling the wrapper again builds a new request after
                                // UpdateUserPrefsOneTimeTokenData has run, so CompleteStage reads
                                // the renewed token from userData.
                                return this.CompleteStageObservable(stageId, score, chain, cleared, true, isDoubleGold);
                            });
                    }
                    // Any other failure, and a failed retry, is passed through unchanged.
                    return Observable.Return(response);
                }

                // 通信成功后储存的OneTimeToken会使前一个失效。
                this.UpdateUserOneTimeTokenData(response.Data.OneTimeToken);
                // The response is emitted after the new token is stored, so a call the subscriber
                // makes next already uses it.
                return Observable.Return(response);
            });
        }

        /// <summary>
        /// 通知服务器关卡结果
        /// </summary>
        /// <param name="observer">返回值</param>
        /// <param name="stageId">关卡ID</param>
        /// <param name="score">评分</param>
        /// <param name="chain">最大连锁数</param>
        /// <param name="cleared">1 / 0，是否通关</param>
        /// <param name="isReiteration">是否重复请求</param>
        private IEnumerator CompleteStage(IObserver<ApiResponse<StageResultModel>> observer, int stageId, int score, int chain, int cleared, bool isReiteration, int isDoubleGold)
        {
            // The result fields go in the form body, while stage_id travels in the query string.
            WWWForm form = new WWWForm();
            form.AddField("is_win", cleared);
            form.AddField("score", score);
            form.AddField("chain", chain);
            form.AddField("is_double_gold", isDoubleGold);

            string sourceText = this.GetRequestStringWithToken("stages/play", this.userData.OneTimeToken.Token, $"&stage_id={stageId}");

            UnityWebRequest request = UnityWebRequest.Post(sourceText, form);
            return this.SendRequest(request, observer, false, isReiteration);
        }

        /// <summary>
        /// 获取所有关卡的完成度与单项评分
        /// </summary>
        /// <param name="isReiteration">是否重复请求</param>
        public IObservable<ApiResponse<StageDataModel>> GetStagesDataObservable(bool isReiteration)
        {
            // Uses the same retry scheme as CompleteStageObservable: at most one token renewal and
            // one repeat for each call.
            return Observable.FromCoroutine<ApiResponse<StageDataModel>>(observer => this.GetStagesData(observer, isReiteration)).SelectMany(response =>
            {
                if (!response.Success)
                {
                    if (response.ErrorCode == 401 && !response.IsReiteration)
                    {
                        return this.GetOneTimeTokenObservable(
                            this.userData.AccessToken,
                            this.userData.PermissionLevel,
                            true)
                            .SelectMany(tokenData =>
                            {
                                return this.GetStagesDataObservable(true);
                            });
                    }
                    return Observable.Return(response);
                }

                // 通信成功后储存的OneTimeToken会使前一个失效。
                this.UpdateUserOneTimeTokenData(response.Data.OneTimeToken);
                return Observable.Return(response);
            });
        }

        /// <summary>
        /// 获取所有关卡的完成度与单项评分
        /// </summary>
        /// <param name="observer">返回值</param>
        /// <param name="isReiteration">是否重复请求</param>
        private IEnumerator GetStagesData(IObserver<ApiResponse<StageDataModel>> observer, bool isReiteration)
        {
            // A GET with no body; the one-time token in the query string is the only player data
            // sent.
            UnityWebRequest request = UnityWebRequest.Get(this.GetRequestStringWithToken("stages", this.userData.OneTimeToken.Token));
            return this.SendRequest(request, observer, false, isReiteration);
        }
        #endregion

        #region 快六：皮肤服务

        /// <summary>
        /// 设置皮肤
        /// </summary>
        /// <param name="skinId">皮肤ID</param>
        /// <param name="isReiteration">是否重复请求</param>
        public IObservable<ApiResponse<UserInformationModel>> SetSkinObservable(int skinId, bool isReiteration)
        {
            // Retries once after a 401 like the other game-API wrappers. On success, the returned
            // player data supplies the next one-time token.
            return Observable.FromCoroutine<ApiResponse<UserInformationModel>>(observer => this.SetSkin(observer, skinId, isReiteration)).SelectMany(response =>
            {
                if (!response.Success)
                {
                    if (response.ErrorCode == 401 && !response.IsReiteration)
                    {
                        return this.GetOneTimeTokenObservable(
                            this.userData.AccessToken,
                            this.userData.PermissionLevel,
                            true)
                            .SelectMany(tokenData =>
                            {
                                return this.SetSkinObservable(skinId, true);
                            });
                    }
                    return Observable.Return(response);
                }

                // 通信成功后储存的OneTimeToken会使前一个失效。
                this.UpdateUserOneTimeTokenData(response.Data.OneTimeToken);
                return Observable.Return(response);
            });
        }

        /// <summary>
        /// 设置皮肤
        /// </summary>
        /// <param name="observer">返回值</param>
        /// <param name="skinId">皮肤ID</param>
        /// <param name="isReiteration">是否重复请求</param>
        private IEnumerator SetSkin(IObserver<ApiResponse<UserInformationModel>> observer, int skinId, bool isReiteration)
        {
            WWWForm form = new WWWForm();
            form.AddField("in_use_skin_id", skinId);

            UnityWebRequest request = UnityWebRequest.Post(this.GetRequestStringWithToken("players/in-use-skin", this.userData.OneTimeToken.Token), form);
            // UnityWebRequest.Post encodes the form, and switching the verb afterwards sends that
            // same body with PUT.
            request.method = "PUT";
            return this.SendRequest(request, observer, false, isReiteration);
        }

        /// <summary>
        /// 购买皮肤
        /// </summary>
        /// <param name="skinId">皮肤ID</param>
        /// <param name="isReiteration">是否重复请求</param>
        public IObservable<ApiResponse<PurchaseSkinModel>> PurchaseSkinObservable(int skinId, bool isReiteration)
        {
            // Same single-retry pattern. On success, response.Data.OneTimeToken is dereferenced
            // and stored, so a purchase response must carry one.
            return Observable.FromCoroutine<ApiResponse<PurchaseSkinModel>>(observer => this.PurchaseSkin(observer, skinId, isReiteration)).SelectMany(response =>
            {
                if (!response.Success)
                {
                    if (response.ErrorCode == 401 && !response.IsReiteration)
                    {
                        return this.GetOneTimeTokenObservable(
                            this.userData.AccessToken,
                            this.userData.PermissionLevel,
                            true)
                            .SelectMany(tokenData =>
                            {
                                return this.PurchaseSkinObservable(skinId, true);
                            });
                    }
                    return Observable.Return(response);
                }

                // 通信成功后储存的OneTimeToken会使前一个失效。
                this.UpdateUserOneTimeTokenData(response.Data.OneTimeToken);
                return Observable.Return(response);
            });
        }

        /// <summary>
        /// 购买皮肤
        /// </summary>
        /// <param name="observer">返回值</param>
        /// <param name="skinId">皮肤ID</param>
        /// <param name="isReiteration">是否重复请求</param>
        private IEnumerator PurchaseSkin(IObserver<ApiResponse<PurchaseSkinModel>> observer, int skinId, bool isReiteration)
        {
            WWWForm form = new WWWForm();
            form.AddField("skin_id", skinId);

            // The skins path serves both a purchase (POST with skin_id) and the listing in
            // GetUserSkins (GET).
            UnityWebRequest request = UnityWebRequest.Post(this.GetRequestStringWithToken("skins", this.userData.OneTimeToken.Token), form);
            return this.SendRequest(request, observer, false, isReiteration);
        }

        /// <summary>
        /// 获取玩家拥有的皮肤
        /// </summary>
        /// <param name="isReiteration">是否重复请求</param>
        public IObservable<ApiResponse<UserSkinsModel>> GetUserSkinsObservable(bool isReiteration)
        {
            // Here the token is read in the lambda and passed in. That still happens at
            // subscription, so a retry picks up the renewed token.
            return Observable.FromCoroutine<ApiResponse<UserSkinsModel>>(observer => this.GetUserSkins(observer, this.userData.OneTimeToken.Token, isReiteration)).SelectMany(response =>
            {
                if (!response.Success)
                {
                    if (response.ErrorCode == 401 && !response.IsReiteration)
                    {
                        return this.GetOneTimeTokenObservable(
                            this.userData.AccessToken,
                            this.userData.PermissionLevel,
                            true)
                            .SelectMany(tokenData =>
                            {
                                return this.GetUserSkinsObservable(true);
                            });
                    }
                    return Observable.Return(response);
                }

                // 通信成功后储存的OneTimeToken会使前一个失效。
                this.UpdateUserOneTimeTokenData(response.Data.OneTimeToken);
                return Observable.Return(response);
            });
        }

        /// <summary>
        /// 获取玩家拥有的皮肤
        /// </summary>
        /// <param name="observer">返回值</param>
        /// <param name="oneTimeToken">过程令牌</param>
        /// <param name="isReiteration">是否重复请求</param>
        private IEnumerator GetUserSkins(IObserver<ApiResponse<UserSkinsModel>> observer, string oneTimeToken, bool isReiteration)
        {
            UnityWebRequest request = UnityWebRequest.Get(this.GetRequestStringWithToken("skins", oneTimeToken));
            return this.SendRequest(request, observer, false, isReiteration);
        }
        #endregion

        #region 快六：个人信息

        /// <summary>
        /// 获取玩家当前金币和当前皮肤
        /// </summary>
        public IObservable<ApiResponse<UserInformationModel>> GetUserInformationObservable()
        {
            // No 401 retry here. Do only observes, so the response, success or failure, reaches
            // the subscriber unchanged; on success the new token, gold and skin are first copied
            // into userData.
            return Observable.FromCoroutine<ApiResponse<UserInformationModel>>(observer => this.GetUserInformation(observer, this.userData.OneTimeToken.Token)).Do(response =>
            {
                if (!response.Success)
                {
                    return;
                }

                // 通信成功后储存的OneTimeToken会使前一个失效。
                this.UpdateUserOneTimeTokenData(response.Data.OneTimeToken);
                this.userData.Gold = response.Data.Player.Gold;
                this.userData.Skin = response.Data.Player.InUseSkinID;
            });
        }

        /// <summary>
        /// 获取玩家当前金币和当前皮肤
        /// </summary>
        /// <param name="observer">返回值</param>
        /// <param name="oneTimeToken">过程令牌</param>
        private IEnumerator GetUserInformation(IObserver<ApiResponse<UserInformationModel>> observer, string oneTimeToken)
        {
            // handleError is true, so any failure here opens the error window.
            UnityWebRequest request = UnityWebRequest.Get(this.GetRequestStringWithToken("players", oneTimeToken));
            return this.SendRequest(request, observer, true, false);
        }
        #endregion

        #region 快六：验证一次性令牌

        /// <summary>
        /// 验证一次性令牌
        /// </summary>
        /// <param name="oneTimeToken">一次性令牌</param>
        public IObservable<ApiResponse<OneTimeTokenModel>> TestOneTimeTokenObservable(string oneTimeToken)
        {
            // The result is passed back as is; neither PlayerPrefs nor userData is updated.
            return Observable.FromCoroutine<ApiResponse<OneTimeTokenModel>>(observer => this.TestOneTimeToken(observer, oneTimeToken));
        }

        /// <summary>
        /// 验证一次性令牌
        /// </summary>
        /// <param name="observer">返回值</param>
        /// <param name="oneTimeToken">一次性令牌</param>
        private IEnumerator TestOneTimeToken(IObserver<ApiResponse<OneTimeTokenModel>> observer, string oneTimeToken)
        {
            // Built from its own fixed URL rather than GetRequestStringWithToken, with the token
            // as the only query parameter.
            UnityWebRequest request = UnityWebRequest.Get(string.Format("http://api.dev.games.example/kaba-cn/v1?onetime_token={0}", oneTimeToken));
            return this.SendRequest(request, observer, true, false);
        }
        #endregion

        #region 砂西服务：Token服务：令牌验证

        /// <summary>
        /// 保存一次性令牌
        /// </summary>
        private void UpdateUserOneTimeTokenData(OneTimeToken oneTimeToken)
        {
            // Keeping the token in PlayerPrefs lets GetOneTimeTokenObservable reuse it on a later
            // launch without a request. ExpireUntil is stored as the string the server sent.
            PlayerPrefs.SetString("OneTimeToken", oneTimeToken.Token);
            PlayerPrefs.SetString("OneTimeTokenExpireDate", oneTimeToken.ExpireUntil);
            // userData is null until InitializeUserData assigns it; the prefs are written in
            // either case.
            if (this.userData != null)
            {
                this.userData.OneTimeToken = oneTimeToken;
            }
        }

        /// <summary>
        /// Converts a token-endpoint response into ApiResponse&lt;OneTimeToken&gt;: it copies
        /// Success, ErrorCode and IsReiteration, unwraps Data, and stores the token only on
        /// success.
        /// </summary>
        private ApiResponse<OneTimeToken> UpdateUserPrefsOneTimeTokenData(ApiResponse<OneTimeTokenModel> response)
        {
            if (!response.Success)
            {
                // A failure keeps Data null, so callers must check Success before Data.
                return new ApiResponse<OneTimeToken>
                {
                    Success = response.Success,
                    Data = null,
                    ErrorCode = response.ErrorCode,
                    IsReiteration = response.IsReiteration,
                };
            }

            this.UpdateUserOneTimeTokenData(response.Data.OneTimeToken);
            return new ApiResponse<OneTimeToken>
            {
                Success = response.Success,
                Data = response.Data.OneTimeToken,
                ErrorCode = response.ErrorCode,
                IsReiteration = response.IsReiteration,
            };
        }

        /// <summary>
        /// 获取一次性令牌
        /// </summary>
        private IObservable<ApiResponse<OneTimeToken>> GetOneTimeTokenObservable(string accessToken, int permissionLevel, bool renew)
        {
            // 有保存过Token
            if (PlayerPrefs.HasKey("OneTimeToken") && !renew)
            {
                // The saved expiry string is not compared with the clock here, so a stale token
                // shows up only when a call returns 401. The wrappers answer that by calling this
                // method again with renew true.
                var tokenValue = PlayerPrefs.GetString("OneTimeToken");
                var tokenExpireDate = PlayerPrefs.GetString("OneTimeTokenExpireDate");

                // 数据有缺失就重新获取
                if (string.IsNullOrEmpty(tokenValue) || string.IsNullOrEmpty(tokenExpireDate))
                {
                    // A saved key with an empty value falls back to a network fetch, and the
                    // fetched token overwrites both saved values.
                    return Observable.FromCoroutine<ApiResponse<OneTimeTokenModel>>(observer => this.GetOneTimeToken(observer, accessToken, permissionLevel)).Select(response =>
                    {
                        return this.UpdateUserPrefsOneTimeTokenData(response);
                    });
                }

                // This direct write to userData is why InitializeUserData must assign userData
                // before calling this method.
                this.userData.OneTimeToken = new OneTimeToken
                {
                    Token = tokenValue,
                    ExpireUntil = tokenExpireDate,
                };
                // The built response looks like a server success (code 200, IsReiteration false),
                // so callers handle a cached token and a fetched one the same way.
                return Observable.Return(new ApiResponse<OneTimeToken>
                {
                    Success = true,
                    Data = new OneTimeToken
                    {
                        Token = tokenValue,
                        ExpireUntil = tokenExpireDate,
                    },
                    ErrorCode = 200L,
                    IsReiteration = false,
                });
            }

            // Reached with renew true or when no token is saved. A successful fetch replaces both
            // the PlayerPrefs and the userData copies.
            return Observable.FromCoroutine<ApiResponse<OneTimeTokenModel>>(observer => this.GetOneTimeToken(observer, accessToken, permissionLevel)).Select(response =>
            {
                return this.UpdateUserPrefsOneTimeTokenData(response);
            });
        }

        /// <summary>
        /// 获取一次性令牌
        /// </summary>
        /// <param name="observer">返回值</param>
        /// <param name="accessToken">访问令牌</param>
        /// <param name="permissionLevel">权限等级</param>
        /// <returns></returns>
        private IEnumerator GetOneTimeToken(IObserver<ApiResponse<OneTimeTokenModel>> observer, string accessToken, int permissionLevel)
        {
            // The form sends the app name, the server id and the requested permission; the
            // permission is the level InitializeUserData took from the confirmation.
            WWWForm form = new WWWForm();
            form.AddField("app_name", "kaba-cn");
            form.AddField("server_id", "pro");
            form.AddField("permission", permissionLevel);

            UnityWebRequest request = UnityWebRequest.Post(this.GetRequestString("onetime_token"), form);
            // The access token goes in a Bearer header. The one-time token this returns is the one
            // the game-API URLs carry in their query string.
            request.SetRequestHeader("Authorization", $"Bearer {accessToken}");
            return this.SendRequest(request, observer, true, false);
        }
        #endregion

        #region 砂西服务：用户令牌创建

        /// <summary>
        /// 验证用户令牌对应数据
        /// </summary>
        /// <param name="accessToken">访问令牌</param>
        public IObservable<ApiResponse<UserConfirmationModel>> ConfirmUserTokenObservable(string accessToken)
        {
            // Emits the response even on failure; InitializeUserData drops any confirmation whose
            // Success is false.
            return Observable.FromCoroutine<ApiResponse<UserConfirmationModel>>(observer => this.ConfirmUserToken(observer, accessToken));
        }

        /// <summary>
        /// 验证用户令牌对应数据
        /// </summary>
        /// <param name="observer">返回值</param>
        /// <param name="accessToken">访问令牌</param>
        /// <returns></returns>
        private IEnumerator ConfirmUserToken(IObserver<ApiResponse<UserConfirmationModel>> observer, string accessToken)
        {
            // Shares the rentevan_ids path with RegisterNewUser. This GET sends the Bearer token
            // and returns the RentevanId and permission that InitializeUserData checks.
            UnityWebRequest request = UnityWebRequest.Get(this.GetRequestString("rentevan_ids"));
            request.SetRequestHeader("Authorization", $"Bearer {accessToken}");
            return this.SendRequest(request, observer, true, false);
        }
        #endregion

        #region 砂西服务：用户令牌创建

        /// <summary>
        /// 创造新用户
        /// </summary>
        public IObservable<ApiResponse<NewUserModel>> RegisterNewUserObservable()
        {
            return Observable.FromCoroutine<ApiResponse<NewUserModel>>(observer => this.RegisterNewUser(observer));
        }

        /// <summary>
        /// 创造新用户
        /// </summary>
        /// <param name="observer">返回值</param>
        /// <returns></returns>
        private IEnumerator RegisterNewUser(IObserver<ApiResponse<NewUserModel>> observer)
        {
            // This constructor attaches no download handler, so a DownloadHandlerBuffer is added
            // for SendRequest to read downloadHandler.text. No upload handler or header is set, so
            // the POST carries no body.
            UnityWebRequest request = new UnityWebRequest(this.GetRequestString("rentevan_ids"), UnityWebRequest.kHttpVerbPOST)
            {
                downloadHandler = new DownloadHandlerBuffer(),
            };
            return this.SendRequest(request, observer, true, false);
        }
        #endregion

        #region その他

        /// <summary>
        /// 获取平台配置数据
        /// </summary>
        public IObservable<ApiResponse<SystemViewModel>> GetServerInfoObservable()
        {
            // Needs neither userData nor a token, so it can be called before InitializeUserData.
            return Observable.FromCoroutine<ApiResponse<SystemViewModel>>(observer => this.GetServerInfo(observer));
        }

        /// <summary>
        /// 获取平台配置数据
        /// </summary>
        /// <param name="observer">返回值</param>
        private IEnumerator GetServerInfo(IObserver<ApiResponse<SystemViewModel>> observer)
        {
            UnityWebRequest request = UnityWebRequest.Get(this.GetRequestString("system"));
            return this.SendRequest(request, observer, true, false);
        }

        /// <summary>
        /// 获取広告Mat服务器设置
        /// </summary>
        public IObservable<ApiResponse<ByteDanceAdConfigModel>> GetByteDanceAdConfigObservable()
        {
            return Observable.FromCoroutine<ApiResponse<ByteDanceAdConfigModel>>(observer => this.GetByteDanceAdConfig(observer));
        }

        /// <summary>
        /// 获取広告Mat服务器设置
        /// </summary>
        /// <param name="observer">返回值</param>
        private IEnumerator GetByteDanceAdConfig(IObserver<ApiResponse<ByteDanceAdConfigModel>> observer)
        {
            // The platform value is a fixed string, so every call sends the same one.
            var platform = "Android-CN-Taptap";
            var path = $"tiktok-info/kaba-cn?platform={platform}";

            // GetRequestString only adds the id-service base in front, so the query string inside
            // path reaches the server intact.
            UnityWebRequest request = UnityWebRequest.Get(this.GetRequestString(path));
            return this.SendRequest(request, observer, true, false);
        }
        #endregion
    }
}
