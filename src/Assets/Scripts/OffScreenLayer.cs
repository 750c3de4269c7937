/*
 * Manages the player skin and two Kawa spine objects, plus an uncurse effect, for an off-screen
 * sequence. Initialize must run first: it stores the UtilityManager, creates the effect and builds
 * the three spine objects synchronously. The Activate methods start a spin timer or DOTween moves
 * and keep their disposables. ResetPlayer disposes those disposables and, unless disposing is set,
 * restores every object's visibility, scale, position and idle animation.
 */
using Assets.Scenes.EntryPoint;
using DG.Tweening;
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;

public class OffScreenLayer : MonoBehaviour
{
    /// <summary>
    /// Filled by InitializePlayerSpine from the selected skin. Calling Initialize twice would add
    /// the same keys again and throw.
    /// </summary>
    public Dictionary<AnimationStates, string> PlayerAnimations = new Dictionary<AnimationStates, string>();

    /// <summary>
    /// The player and kawa both start here, so kawa appears exactly where the player stood.
    /// </summary>
    private readonly Vector3 PlayerPosition = new Vector3(-11f, -2.5f, 0f);

    private Skin player;
    private GameObject kawa;
    private GameObject kawaNormal;
    private GameObject uncursedEffect;
    private IDisposable spinDisposable;
    private IDisposable runDisposable;
    private IDisposable runBackDisposable;
    private UtilityManager utilityManager;

    /// <summary>
    /// The component is looked up again on every access. It is null-unsafe before Initialize
    /// because player is unset.
    /// </summary>
    public Spine.Unity.SkeletonAnimation PlayerSpine => player.GetComponent<Spine.Unity.SkeletonAnimation>();

    public Animator UncursedEffect => this.uncursedEffect.GetComponent<Animator>();

    public enum AnimationStates
    {
        Idle, Attack, Run, Lose
    }

    public IObservable<Unit> Initialize(Transform playerCanvasTransform, UtilityManager um)
    {
        Debug.Log("Started off screen initialization");
        this.utilityManager = um;

        uncursedEffect = Instantiate(Resources.Load<GameObject>("GameAssets/uncurse"), playerCanvasTransform);
        uncursedEffect.GetComponent<Transform>().localPosition = new Vector3(-80f, -15f, 0f);
        uncursedEffect.GetComponent<Transform>().localScale = Vector3.one;
        uncursedEffect.SetActive(false);

        // All three loaders run while the arguments are evaluated, left to right, and each returns
        // a completed ReturnUnit. WhenAll only signals that the setup has finished. utilityManager
        // is set above because InitializePlayerSpine reads it.
        return Observable.WhenAll(InitializePlayerSpine(), LoadKawaNormalSpine(), LoadKawaSpine());
    }

    public void ActivatePlayerSpin()
    {
        this.uncursedEffect.SetActive(true);

        // The timer fires at once and then every 50 ms, flipping the sign of the x scale of both
        // player and kawa. That is 20 flips per second, so they appear to spin.
        this.spinDisposable = Observable
            .Timer(TimeSpan.Zero, TimeSpan.FromMilliseconds(50))
            .Do(_ =>
            {
                // Only player is checked. kawa is read without a check, so Initialize must have
                // run.
                if (player == null)
                {
                    return;
                }

                var scale = player.GetComponent<Transform>().localScale;
                scale.x *= -1f;
                player.GetComponent<Transform>().localScale = scale;

                scale = this.kawa.GetComponent<Transform>().localScale;
                scale.x *= -1f;
                this.kawa.GetComponent<Transform>().localScale = scale;
            })
            .Subscribe();
    }

    public void DeactivatePlayerSpin()
    {
        // This stops the flipping. Player is hidden and kawa shown, both reset to scale 2, so kawa
        // faces right whatever the last flip was.
        if (this.spinDisposable != null)
        {
            this.spinDisposable.Dispose();
        }

        if (kawa != null)
        {
            kawa.SetActive(true);
            kawa.GetComponent<Transform>().localScale = new Vector3(2, 2, 2);
        }

        if (player != null)
        {
            player.gameObject.SetActive(false);
            player.GetComponent<Transform>().localScale = new Vector3(2, 2, 2);
        }
    }

    public void ActivateKawaRunAway()
    {
        if (kawa == null)
        {
            return;
        }

        // Kawa tweens to local (50, 0, 0) over 3 seconds. The handle is kept so ResetPlayer can
        // dispose it.
        this.runDisposable = this.kawa.transform
            .DOLocalMoveObservable(new Vector3(50f, 0f, 0f), 3f)
            .Subscribe();
    }

    public void ActivateKawaRunBack()
    {
        if (this.kawaNormal == null)
        {
            return;
        }

        this.kawaNormal.SetActive(true);
        // The negative x scale mirrors kawaNormal. It then moves from its start at (30, -8) to
        // (10, -8) over 1.5 seconds.
        this.kawaNormal.transform.localScale = new Vector3(-2f, 2f, 2f);

        this.runBackDisposable = this.kawaNormal.transform
            .DOLocalMoveObservable(new Vector3(10f, -8f, 0f), 1.5f)
            .Subscribe();
    }

    public void ResetPlayer(bool disposing)
    {
        if (this.runBackDisposable != null)
        {
            this.runBackDisposable.Dispose();
        }

        if (this.runDisposable != null)
        {
            this.runDisposable.Dispose();
        }

        if (this.spinDisposable != null)
        {
            this.spinDisposable.Dispose();
        }

        // With disposing true, only the three handles are disposed and no GameObject is touched.
        if (disposing)
        {
            return;
        }

        player.gameObject.SetActive(true);
        this.kawa.SetActive(false);
        this.uncursedEffect.SetActive(false);
        // Multiplying by SpineDirection restores the skin's facing from InitializePlayerSpine.
        // DeactivatePlayerSpin set it to plain 2.
        player.GetComponent<Transform>().localScale = new Vector3(2f * player.SpineDirection, 2f, 2f);
        this.kawa.GetComponent<Transform>().localScale = new Vector3(2f, 2f, 2f);
        this.kawa.GetComponent<Transform>().localPosition = this.PlayerPosition;
        this.kawaNormal.GetComponent<Transform>().localScale = new Vector3(2f, 2f, 2f);
        // This is the same start position LoadKawaNormalSpine uses, so ActivateKawaRunBack can
        // replay its move from the start.
        this.kawaNormal.GetComponent<Transform>().localPosition = new Vector3(30f, -8f, 0f);
        kawaNormal.SetActive(false);
        // The idle animation loops on track 0.
        this.PlayerSpine.AnimationState.SetAnimation(0, this.PlayerAnimations[AnimationStates.Idle], true);
    }

    private IObservable<Unit> InitializePlayerSpine()
    {
        // Instantiates the skin selected in the UtilityManager's skin collection, as a child of
        // this layer.
        this.player = Instantiate<Skin>(utilityManager.SkinCollection.Skins[utilityManager.SkinCollection.SelectedSkinIndex], this.transform);
        this.player.name = "Player";

        this.player.GetComponent<Transform>().localPosition = this.PlayerPosition;
        this.player.GetComponent<Transform>().localScale = new Vector3(2f * player.SpineDirection, 2f, 2f);

        this.PlayerAnimations.Add(AnimationStates.Idle, player.IdleName);
        this.PlayerAnimations.Add(AnimationStates.Attack, player.AttackName);
        // Run maps to the skin's VictoryName.
        this.PlayerAnimations.Add(AnimationStates.Run, player.VictoryName);
        this.PlayerAnimations.Add(AnimationStates.Lose, player.DeathName);

        // A timeScale of 3 plays the player's spine animations at three times normal speed.
        this.PlayerSpine.timeScale = 3f;
        this.PlayerSpine.AnimationState.SetAnimation(0, this.PlayerAnimations[AnimationStates.Idle], true);

        return Observable.ReturnUnit();
    }

    private IObservable<Unit> LoadKawaSpine()
    {
        // kawa and kawaNormal are two separate instances of the same prefab. Both start hidden.
        this.kawa = Instantiate(Resources.Load<GameObject>("GameAssets/KawaSpine"), this.transform);
        this.kawa.name = "Kawa";
        this.kawa.GetComponent<Transform>().localPosition = this.PlayerPosition;
        this.kawa.GetComponent<Transform>().localScale = new Vector3(2f, 2f, 2f);
        this.kawa.SetActive(false);

        return Observable.ReturnUnit();
    }

    public IObservable<Unit> LoadKawaNormalSpine()
    {
        this.kawaNormal = Instantiate(Resources.Load<GameObject>("GameAssets/KawaSpine"), this.transform);
        this.kawaNormal.name = "KawaNormal";
        this.kawaNormal.GetComponent<Transform>().localPosition = new Vector3(30f, -8f, 0f);
        this.kawaNormal.GetComponent<Transform>().localScale = new Vector3(2f, 2f, 2f);
        this.kawaNormal.SetActive(false);

        return Observable.ReturnUnit();
    }
}
