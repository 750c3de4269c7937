/*
 * Drives the title screen. Awake wires the buttons and toggles that start the game scene, switch
 * between the description and audio panels, open the skin and stage panels, and run debug actions.
 * Start chains server calls in order: user data, then stage data to build the stage list, then
 * player information. Only after the player information succeeds does it set the skin and coins,
 * fade out the filter and hook up the audio sliders and mute toggles. Sliders and mute toggles
 * share the UtilityManager's audio sources, and ConsumeGamePoints counts the displayed points and
 * coins down in timed steps.
 */
using Assets.Scenes;
using Assets.Scenes.SyleRo.Models;
using Albevio.Battle;
using System;
using System.Collections;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class GameTop : MonoBehaviour
{
    /// <summary>
    /// Start visual filter disappearing animation
    /// </summary>
    IEnumerator FadeOut()
    {
        // Alpha drops by 0.02 per frame, so the fade lasts about 50 frames, and its length in
        // seconds depends on the frame rate; the loop ends once alpha falls below zero.
        float alpha = 1f;

        while (alpha >= 0f)
        {
            alpha -= 0.02f;
            Filter.GetComponent<Image>().color = new Color(1f, 1f, 1f, alpha);
            yield return null;
        }

        // Once it is transparent the filter is deactivated as well, so it no longer sits over the
        // screen.
        Filter.SetActive(false);
    }

    /// <summary>
    /// Initialize the slider values from the audio volumes.
    /// </summary>
    private void InitializedVolume()
    {
        // Runs in Start before SetSliderChange adds the listeners, so these assignments copy the
        // current volumes into the sliders without calling SetVolume.
        BgmSlider.GetComponent<Slider>().value = utilityManager.BgmSource.volume;
        SeSlider.GetComponent<Slider>().value = utilityManager.SeSource.volume;
        VoiceSlider.GetComponent<Slider>().value = utilityManager.VoiceSource.volume;
    }

    /// <summary>
    /// Method for Set volume
    /// </summary>
    private void SetVolume(GameObject obj, AudioSource audioSource, float volume)
    {
        // Writes the volume to both the source and its slider, which keeps the two in step whether
        // a change comes from a slider or a mute toggle.
        audioSource.volume = volume;
        obj.GetComponent<Slider>().value = volume;
    }

    /// <summary>
    /// Set audio volume to 0 or 1 on toggle action
    /// </summary>
    private void SetVolumeButtonAction(GameObject obj, GameObject sliderObj, AudioSource audioSource)
    {
        // Mute does not remember the earlier level. A slider at 0.4 goes to 0 when the toggle
        // turns on, and to 1 when it turns off.
        obj.GetComponent<Toggle>().onValueChanged.AddListener((bool isOn) =>
        {
            if (isOn)
            {
                SetVolume(sliderObj, audioSource, 0);
            }
            else
            {
                SetVolume(sliderObj, audioSource, 1);
            }
        });
    }

    /// <summary>
    /// Change audio on slider value change. You can choose to set action sound on or off here
    /// </summary>
    private void SetSliderChange(GameObject obj, AudioSource audioSource, bool isEvent = false)
    {
        // With isEvent, releasing the pointer on the slider plays its source once, which previews
        // the new volume.
        Slider slider = obj.GetComponent<Slider>();

        //add pointer action to play audio if you want to
        if (isEvent == true)
        {
            // Start passes true only for the voice and SE sliders, so the BGM slider gives no
            // preview sound.
            SetClickEvent(obj, audioSource);
        }

        // slider value change
        slider.onValueChanged.AddListener((value) =>
        {
            SetVolume(obj, audioSource, value);
        });
    }

    /// <summary>
    /// Set pointer action for slider
    /// </summary>
    private void SetClickEvent(GameObject obj, AudioSource audioSource)
    {
        // An object that already has an EventTrigger is skipped entirely, so repeated calls add no
        // second play entry.
        if (obj.gameObject.GetComponent<EventTrigger>())
        {
            return;
        }

        //Generate event trigger
        var trigger = obj.gameObject.AddComponent<EventTrigger>();
        //Generate trigger action list
        var triggers = trigger.triggers;
        EventTriggerAddListener(EventTriggerType.PointerUp, triggers, () =>
        {
            audioSource.Play();
        }
        );
    }

    // Add a pointer action listener
    private void EventTriggerAddListener(EventTriggerType type, List<EventTrigger.Entry> list, Action callBack)
    {
        // Entry (EventId / Callback)
        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = type;
        // The event data is dropped so that callers can pass a plain parameterless Action.
        entry.callback.AddListener((eventData) =>
        {
            callBack();
        });
        list.Add(entry);
    }

    /// <summary>
    /// Opened by skinSelectionButton and given the manager and this screen in Start.
    /// </summary>
    [SerializeField]
    private SkinSelectionPanel skinSelectionWindow;
    [SerializeField]
    private Button skinSelectionButton;

    /// <summary>
    /// Shows the player's coins and is counted down by ConsumeGamePoints.
    /// </summary>
    [SerializeField]
    private TexturedNumber gamePoints;
    [SerializeField]
    private Texture gamePointsTexture;

    [SerializeField]
    private GameObject stagePanel;
    /// <summary>
    /// Parent under which InitializeStagePanel instantiates one stagePrefab per stage.
    /// </summary>
    [SerializeField]
    private GameObject stageContent;
    [SerializeField]
    private GameObject stagePrefab;
    [SerializeField]
    private Button stageSelectionButton;
    [SerializeField]
    private Button stageCloseButton;

    [Header("Debug")]
    [SerializeField]
    private Button debugButton1;
    [SerializeField]
    private Button debugButton2;
    [SerializeField]
    private Text debugText;

    /// <summary>
    /// Looked up by tag in Awake; every later handler and the Start chain depend on it.
    /// </summary>
    private UtilityManager utilityManager;

    /// <summary>
    /// UI object variable
    /// </summary>

    //visual filter that fades out when the screen starts
    public GameObject Filter;

    // play game button
    public GameObject StartButton;

    // game description toggle
    public GameObject Description;

    // game description panel
    public GameObject DescriptionPanel;

    // audio toggle
    public GameObject AudioButton;

    // save settings button
    public GameObject SaveButton;

    // music audio setting toggle
    public GameObject BgmVolumeButton;

    // action audio setting toggle
    public GameObject SeVolumeButton;

    // voice audio setting toggle
    public GameObject VoiceVolumeButton;

    // audio slider setting panel
    public GameObject AudioSetting;

    // sign in siwa button
    public GameObject SIWAButton;

    // audio setting sliders
    // slider value refer to audio componment attribute volume
    [Header("Slider")]
    public GameObject BgmSlider;

    public GameObject VoiceSlider;

    public GameObject SeSlider;

    private void Awake()
    {
        // Must be set here, before Start uses utilityManager.Api.
        utilityManager = GameObject.FindGameObjectWithTag("GameController").GetComponent<UtilityManager>();

        // play game button click event
        StartButton.GetComponent<Button>().onClick.AddListener(() =>
        {
            SceneManager.LoadScene("SukimaGame");
        });

        //Save setting and close the audio setting panel
        SaveButton.GetComponent<Button>().onClick.AddListener(() =>
        {
            // Save only closes the panel, because the slider listeners already apply each volume
            // as it changes.
            AudioButton.GetComponent<Toggle>().isOn = false;
        });

        // The audio and description toggles exclude each other: turning one on turns the other
        // off. A panel is shown by moving it to last sibling, which draws it above the others, and
        // hidden by moving it to first sibling.
        AudioButton.GetComponent<Toggle>().onValueChanged.AddListener((bool isOn) =>
        {
            if (isOn)
            {
                Description.GetComponent<Toggle>().isOn = false;
                AudioSetting.transform.SetAsLastSibling();
            }
            else
            {
                AudioSetting.transform.SetAsFirstSibling();
            }
        });

        // click event when game description toggle change
        Description.GetComponent<Toggle>().onValueChanged.AddListener((bool isOn) =>
        {
            if (isOn)
            {
                AudioButton.GetComponent<Toggle>().isOn = false;
                DescriptionPanel.transform.SetAsLastSibling();
            }
            else
            {
                DescriptionPanel.transform.SetAsFirstSibling();
            }
        });

        // The sign-in button is hidden on every load.
        SIWAButton.SetActive(false);

        // AddTo(this) disposes each subscription when this component is destroyed.
        this.skinSelectionButton.OnClickAsObservable()
            .Subscribe(_ => this.skinSelectionWindow.Open())
            .AddTo(this);

        stageSelectionButton.
            OnClickAsObservable().
            Subscribe(_ => stagePanel.SetActive(true)).
            AddTo(this);

        this.stageCloseButton.
            OnClickAsObservable().
            Subscribe(_ => this.stagePanel.SetActive(false)).
            AddTo(this);

        debugButton1.
            OnClickAsObservable().
            Subscribe(_ =>
            {
                // The three calls run one after another: SelectMany starts each only after the
                // previous response, and a line is added to the log after each. Only the fourth
                // argument differs, false for the first call and true for the later two.
                this.utilityManager.Api.CompleteStageObservable(1, 222, 3, false, false, 0)
                .Do(response => this.debugText.text += "\n Failed 1 stage")
                .SelectMany(__ => this.utilityManager.Api.CompleteStageObservable(2, 222, 3, true, false, 0))
                .Do(response => this.debugText.text += "\n Finished 2 stage")
                .SelectMany(__ => this.utilityManager.Api.CompleteStageObservable(3, 222, 3, true, false, 0))
                .Do(response => this.debugText.text += "\n Finished 3 stage")
                .Subscribe();
            }).
            AddTo(this);

        debugButton2.
            OnClickAsObservable().
            Subscribe(_ =>
            {
                // Whichever branch runs, the key ends up present with the same value. When the key
                // already exists, it is logged, deleted and written again.
                if (!PlayerPrefs.HasKey("Neko"))
                {
                    PlayerPrefs.SetString("Neko", "Nyaaaaaaa");
                    debugText.text += "\n Added new key .Neko. to user preferences";
                    debugText.text += $"\n key .Neko. in user preferences: {PlayerPrefs.GetString("Neko")}";
                }
                else
                {

                    debugText.text += "\n Key .Neko. already in user preferences";
                    debugText.text += $"\n key .Neko. in user preferences: {PlayerPrefs.GetString("Neko")}";
                    PlayerPrefs.DeleteKey("Neko");
                    debugText.text += "\n Key .Neko. deleted from user preferences";
                    PlayerPrefs.SetString("Neko", "Nyaaaaaaa");
                    debugText.text += "\n Added new key .Neko. to user preferences";
                    debugText.text += $"\n key .Neko. in user preferences: {PlayerPrefs.GetString("Neko")}";
                }
            }).
            AddTo(this);

        // Cleared so that the start button launches the normal game; only a stage entry's click
        // sets it back to true.
        utilityManager.StagedLevel = false;
    }
    /// <summary>
    /// Builds StageManager.StageCount entries whatever the length of stageList. With 10 stages and
    /// 3 records, stages 4 to 10 show 0 score and 0 chain.
    /// </summary>
    public void InitializeStagePanel(StageData[] stageList)
    {
        for (int i = 0; i < StageManager.StageCount; ++i)
        {
            GameObject stage = Instantiate(stagePrefab, stageContent.transform);
            // Copied per iteration so that each click handler captures its own one-based stage
            // number.
            int index = i + 1;
            // Sets each new entry to zero local position and unit scale under the content.
            stage.GetComponent<RectTransform>().localPosition = Vector3.zero;
            stage.GetComponent<RectTransform>().localScale = Vector3.one;
            if (i < stageList.Length)
            {
                stage.GetComponent<Stage>().SetStageLevel(index, stageList[i].HighScore, stageList[i].HighChain);
            }
            else
            {
                stage.GetComponent<Stage>().SetStageLevel(index, 0, 0);
            }

            // Zero-based i is compared with LastClearedStage. With LastClearedStage 2, entries 0
            // to 2 (stages 1 to 3) are playable and the rest are locked with no click handler.
            if (i > utilityManager.LastClearedStage)
            {
                stage.GetComponent<Stage>().Lock = true;
            }
            else
            {
                stage.GetComponent<Button>()
                    .OnClickAsObservable()
                    .Do(_ =>
                    {
                        // Stored zero-based, so stage 3 gives index 2.
                        this.utilityManager.StagedLevelIndex = index - 1;
                        this.utilityManager.StagedLevel = true;
                        SceneManager.LoadScene("SukimaGame");
                    })
                    .Subscribe()
                    .AddTo(stage);
            }
        }
    }

    private void Start()
    {
        // A failed stage response skips only the panel build, and the chain still goes on to the
        // user information request. A failed user information response skips everything below, so
        // the filter stays up and no slider or mute handler is attached.
        utilityManager.Api.InitializeUserData()
            .SelectMany(_ => this.utilityManager.Api.GetStagesDataObservable(false))
            .Do(response =>
            {
                if (!response.Success)
                {
                    return;
                }
                InitializeStagePanel(response.Data.StageList);
            })
            .SelectMany(_ => this.utilityManager.Api.GetUserInformationObservable())
            .Subscribe(response =>
            {
                if (!response.Success)
                {
                    return;
                }

                // An InUseSkinID of 0 means no skin is in use, so index 0 is selected and the
                // server is told to use skin 1. Any other ID is one-based: ID 3 selects index 2.
                if (response.Data.Player.InUseSkinID == 0)
                {
                    this.utilityManager.SkinCollection.SelectedSkinIndex = 0;
                    this.utilityManager.Api.SetSkinObservable(1, false)
                        .Subscribe()
                        .AddTo(this);
                }
                else
                {
                    this.utilityManager.SkinCollection.SelectedSkinIndex = response.Data.Player.InUseSkinID - 1;
                }

                // The coins are set before the skin window is initialized with the manager.
                this.utilityManager.GameCoins = response.Data.Player.Gold;
                this.skinSelectionWindow.Initialize(this.utilityManager, this);

                StartCoroutine(FadeOut());

                InitializedVolume();

                //Audio setting slider initial
                SetSliderChange(BgmSlider, utilityManager.BgmSource);
                // The voice and SE sliders get the pointer-up preview; BGM does not.
                SetSliderChange(VoiceSlider, utilityManager.VoiceSource, true);
                SetSliderChange(SeSlider, utilityManager.SeSource, true);

                //Set Bgm、Se、Voice Mute action
                SetVolumeButtonAction(BgmVolumeButton, BgmSlider, utilityManager.BgmSource);
                SetVolumeButtonAction(SeVolumeButton, SeSlider, utilityManager.SeSource);
                SetVolumeButtonAction(VoiceVolumeButton, VoiceSlider, utilityManager.VoiceSource);

                // Initialize game points
                gamePoints.Initialize(gamePointsTexture, null, 0f, 0f, true);
                // The display starts from the coin count just taken from the player information.
                gamePoints.Value = utilityManager.GameCoins;
            })
            .AddTo(this);
    }

    /// <summary>
    /// The step is valueToConsume divided by 30 in whole numbers, or 11 when that gives 0 or less,
    /// which covers any value under 30. The step is emitted while more than one step remains, and
    /// then the remainder is emitted. For 100 the step is 3, giving 33 threes and then 1, which
    /// adds up to 100. For 10 the step is 11, so 10 is emitted once.
    /// </summary>
    public void ConsumeGamePoints(int valueToConsume)
    {
        int substructionRate = valueToConsume / 30;
        if (substructionRate <= 0)
        {
            substructionRate = 11;
        }

        // Every chunk is pushed at once when the observable is subscribed.
        UniRx.IObservable<int> substractor = Observable.Create<int>(
            observer =>
            {
                int number = valueToConsume;
                while (number - substructionRate > 0)
                {
                    number -= substructionRate;
                    observer.OnNext(substructionRate);
                }
                observer.OnNext(number);
                observer.OnCompleted();

                return Disposable.Empty;
            }
        );

        // Ticks every millisecond from the start.
        UniRx.IObservable<long> timer = Observable.Timer(TimeSpan.Zero, TimeSpan.FromMilliseconds(1.0));

        // Zip holds the chunks and releases one per timer tick, so the count visibly runs down. It
        // completes once the chunks run out. Each chunk is taken from both the display and
        // GameCoins.
        substractor.Zip(timer.Delay(TimeSpan.Zero), (n, t) => n)
            .Do(number =>
            {
                this.gamePoints.SubstractValue(number);
                this.utilityManager.GameCoins -= number;
            })
            .Subscribe();
    }
}
