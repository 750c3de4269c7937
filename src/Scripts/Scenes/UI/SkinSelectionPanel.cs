/*
 * Runs a carousel skin picker: four slots (center, left, right and a hidden back slot) sit over a
 * ring of skin objects, with buy and set flows through the API. Initialize clones every skin into
 * an off-screen layer once and must come before Open. Open fetches the owned skins, unlocks them
 * and rebuilds the layout around the selected skin. Scrolling rotates the four slot references,
 * loads the skin two steps ahead into the recycled slot, and tweens each slot to its new
 * parameters. Buying shows a confirmation, calls the purchase API and then plays an unlock effect.
 */
using System;
using Assets.Scenes.EntryPoint;
using Assets.Scenes.SyleRo.Models;
using DG.Tweening;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scenes
{
    /// <summary>
    /// Back is the off-stage position a skin passes through when it enters or leaves the visible
    /// three.
    /// </summary>
    public enum SlotPosition
    {
        Center,
        Left,
        Right,
        Back
    }

    /// <summary>
    /// slotPosition and slotScale apply to the slot frame, while spinePosition and spineScale apply
    /// to the skin object inside it; GetSlotParameters picks one set for each SlotPosition.
    /// </summary>
    [Serializable]
    public struct SlotParameters
    {
        public Vector3 slotPosition;
        public Vector3 spinePosition;
        public Vector3 slotScale;
        public Vector3 spineScale;
    }

    public class SkinSelectionPanel : MonoBehaviour
    {
        [Header("OffScreen")]
        [SerializeField]
        private Transform offScreenLayer;

        [SerializeField] private Camera offScreenCamera;

        [Header("SkinSelectionPanel")]
        [SerializeField]
        private SkinSelectionSlot leftSlot;

        [SerializeField] private SkinSelectionSlot centerSlot;
        [SerializeField] private SkinSelectionSlot rightSlot;
        [SerializeField] private SkinSelectionSlot backSlot;
        [SerializeField] private GameObject confirmationPanel;
        [SerializeField] private GameObject leftArrow;
        [SerializeField] private GameObject rightArrow;
        [SerializeField] private GameObject mainLight;
        [SerializeField] private GameObject backLight;
        [SerializeField] private GameObject frontLight;


        [Header("Buttons")]
        [SerializeField]
        private Button leftScrollButton;

        [SerializeField] private Button rightScrollButton;
        [SerializeField] private Button buyButton;
        [SerializeField] private Button setButton;
        [SerializeField] private Button yesButton;
        [SerializeField] private Button noButton;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button closeBackButton;

        [Header("Effects")]
        [SerializeField]
        private GameObject unlockingEffect;

        [Header("SkinScrollValues")]
        [SerializeField]
        private SlotParameters centerSlotParameters;

        [SerializeField] private SlotParameters leftSlotParameters;
        [SerializeField] private SlotParameters rightSlotParameters;
        [SerializeField] private SlotParameters backSlotParameters;
        private UtilityManager utilityManager;
        private GameTop gameTop;

        /// <summary>
        /// Clones of the collection's skins, index-aligned with SkinCollection.Skins;
        /// scrollEndIndex is the last index and scrollCenterIndex is the skin in the center slot.
        /// </summary>
        private Skin[] skinObjects;
        private int scrollEndIndex;
        private int scrollCenterIndex;
        /// <summary>
        /// Holds the running scroll animation so that a new scroll can drop the previous one before
        /// starting its own.
        /// </summary>
        private CompositeDisposable scrollAnimationDisposable;

        private void Awake()
        {
            scrollAnimationDisposable = new CompositeDisposable();

            closeButton
                .OnClickAsObservable()
                .Subscribe(_ => { Close(); })
                .AddTo(this);

            closeBackButton
                .OnClickAsObservable()
                .Subscribe(_ => { Close(); })
                .AddTo(this);

            // The left button calls ScrollRight and the right button calls ScrollLeft, so pressing
            // left brings the previous skin to the center.
            leftScrollButton
                .OnClickAsObservable()
                .Subscribe(_ => { ScrollRight(); })
                .AddTo(this);

            rightScrollButton
                .OnClickAsObservable()
                .Subscribe(_ => { ScrollLeft(); })
                .AddTo(this);

            // Sends the center skin's id; the local selection changes only when the response
            // reports success.
            setButton
                .OnClickAsObservable()
                .SelectMany(_ => { return utilityManager.Api.SetSkinObservable(SkinIndexToId(scrollCenterIndex), false); })
                .Where(response => response.Success)
                .Subscribe(_ =>
                {
                    utilityManager.SkinCollection.SelectedSkinIndex = scrollCenterIndex;
                    selectionEffect();
                })
                .AddTo(this);

            // Scrolling is disabled while the confirmation is open, so the center skin cannot
            // change under a pending purchase.
            buyButton
                .OnClickAsObservable()
                .Subscribe(_ =>
                {
                    yesButton.gameObject.SetActive(true);
                    noButton.gameObject.SetActive(true);
                    confirmationPanel.SetActive(true);
                    buyButton.gameObject.SetActive(false);
                    rightScrollButton.interactable = false;
                    leftScrollButton.interactable = false;
                })
                .AddTo(this);

            yesButton
                .OnClickAsObservable()
                .SelectMany(_ => { return utilityManager.Api.PurchaseSkinObservable(SkinIndexToId(scrollCenterIndex), false); })
                .SelectMany(response =>
                {
                    // On a failed purchase this emits one unit and changes nothing, leaving the
                    // confirmation as it was.
                    if (!response.Success)
                    {
                        return Observable.ReturnUnit();
                    }
                    utilityManager.SkinCollection.Skins[scrollCenterIndex].Locked = false;
                    utilityManager.SkinCollection.SelectedSkinIndex = scrollCenterIndex;

                    // Gold is deducted using the cost the server returned.
                    gameTop.ConsumeGamePoints(response.Data.CostGold);
                    yesButton.gameObject.SetActive(false);
                    noButton.gameObject.SetActive(false);
                    confirmationPanel.SetActive(false);
                    buyButton.gameObject.SetActive(false);
                    setButton.gameObject.SetActive(true);

                    // The scroll buttons come back only after the unlock animation reports that it
                    // has finished.
                    return UnlockSkinAnimation()
                        .Do(__ =>
                        {
                            rightScrollButton.interactable = true;
                            leftScrollButton.interactable = true;
                        });
                })
                .Subscribe()
                .AddTo(this);

            noButton
                .OnClickAsObservable()
                .Subscribe(_ =>
                {
                    yesButton.gameObject.SetActive(false);
                    noButton.gameObject.SetActive(false);
                    confirmationPanel.SetActive(false);
                    buyButton.gameObject.SetActive(true);
                    rightScrollButton.interactable = true;
                    leftScrollButton.interactable = true;
                })
                .AddTo(this);
        }

        /// <summary>
        /// Must be called before Open or any button press, since the handlers read utilityManager
        /// and the skin clones built here.
        /// </summary>
        public void Initialize(UtilityManager um, GameTop gt)
        {
            utilityManager = um;
            gameTop = gt;
            InitializeScroll();
        }

        /// <summary>
        /// Skin ids are 1-based and indices are 0-based: id 3 maps to index 2, and SkinIndexToId
        /// reverses this.
        /// </summary>
        private int SkinIdToIndex(int id)
        {
            return id - 1;
        }

        private int SkinIndexToId(int index)
        {
            return index + 1;
        }

        /// <summary>
        /// Nothing is shown until the user-skin request succeeds; on failure the panel is not
        /// activated.
        /// </summary>
        public void Open()
        {
            utilityManager.Api.GetUserSkinsObservable(false)
                .Subscribe(response =>
                {
                    if (!response.Success)
                    {
                        return;
                    }
                    // Each owned id unlocks both the shared collection entry and its clone, and
                    // must lie between 1 and the number of skins.
                    foreach (var skinId in response.Data.SkinList)
                    {
                        var index = SkinIdToIndex(skinId);
                        utilityManager.SkinCollection.Skins[index].Locked = false;
                        skinObjects[index].Locked = false;
                    }
                    yesButton.gameObject.SetActive(false);
                    noButton.gameObject.SetActive(false);
                    confirmationPanel.SetActive(false);
                    buyButton.gameObject.SetActive(false);
                    setButton.gameObject.SetActive(true);
                    rightScrollButton.interactable = true;
                    leftScrollButton.interactable = true;
                    // The layout is rebuilt around the stored selection, so reopening starts at
                    // the last selected skin.
                    scrollCenterIndex = utilityManager.SkinCollection.SelectedSkinIndex;
                    InitializeSkinPositions();
                    gameObject.SetActive(true);
                })
                .AddTo(this);
        }

        /// <summary>
        /// Hides every clone; Open later reactivates only the center and side skins it places.
        /// </summary>
        public void Close()
        {
            gameObject.SetActive(false);
            unlockingEffect.SetActive(false);
            foreach (var skinObject in skinObjects)
            {
                skinObject.gameObject.SetActive(false);
            }
        }

        private void InitializeScroll()
        {
            var skinCollection = utilityManager.SkinCollection;

            scrollCenterIndex = skinCollection.SelectedSkinIndex;
            scrollEndIndex = skinCollection.Skins.Length - 1;

            skinObjects = new Skin[skinCollection.Skins.Length];
            // Create and arrange skin objects 

            for (int i = 0; i < skinObjects.Length; i++)
            {
                skinObjects[i] = Instantiate(skinCollection.Skins[i]);
                // Every collection entry is marked locked here, and Open later unlocks the ones
                // the server lists as owned.
                skinCollection.Skins[i].Locked = true;
                skinObjects[i].Locked = skinCollection.Skins[i].Locked;
                skinObjects[i].Initialize();
                skinObjects[i].transform.SetParent(offScreenLayer);
                skinObjects[i].PlayIdleAnimation();
                skinObjects[i].gameObject.SetActive(false);
            }
            InitializeSkinPositions();
        }

        /// <summary>
        /// Places the center skin, its two neighbours, and the skin two steps right in the back
        /// slot. For example, with five skins (0..4) and center 4: left is 3, right is 0 and back
        /// is 1.
        /// </summary>
        private void InitializeSkinPositions()
        {
            int leftScrollIndex = GetLeftScrollIndex(scrollCenterIndex);
            int rightScrollIndex = GetRightScrollIndex(scrollCenterIndex);
            int backScrollIndex = GetBackScrollIndex(scrollCenterIndex, false);
            
            SetSlotParameters(skinObjects[scrollCenterIndex].gameObject, SlotPosition.Center);
            skinObjects[scrollCenterIndex].gameObject.SetActive(true);
            centerSlot.Locked = skinObjects[scrollCenterIndex].Locked;
            centerSlot.SkinSkeleton = skinObjects[scrollCenterIndex];

            SetSlotParameters(skinObjects[leftScrollIndex].gameObject, SlotPosition.Left);
            skinObjects[leftScrollIndex].gameObject.SetActive(true);
            leftSlot.Locked = skinObjects[leftScrollIndex].Locked;
            leftSlot.SkinSkeleton = skinObjects[leftScrollIndex];

            SetSlotParameters(skinObjects[rightScrollIndex].gameObject, SlotPosition.Right);
            skinObjects[rightScrollIndex].gameObject.SetActive(true);
            rightSlot.Locked = skinObjects[rightScrollIndex].Locked;
            rightSlot.SkinSkeleton = skinObjects[rightScrollIndex];
            
            SetSlotParameters(skinObjects[backScrollIndex].gameObject, SlotPosition.Back);
            // The back skin is placed but hidden, and the back slot's frame is scaled to zero
            // until a scroll brings it forward.
            skinObjects[backScrollIndex].gameObject.SetActive(false);
            backSlot.Locked = skinObjects[backScrollIndex].Locked;
            backSlot.SkinSkeleton = skinObjects[backScrollIndex];
            backSlot.GetComponent<RectTransform>().localScale= Vector3.zero;

        }

        /// <summary>
        /// Wraps around, so a center of 0 gives scrollEndIndex as the left neighbour.
        /// </summary>
        private int GetLeftScrollIndex(int centerIndex)
        {
            var leftIndex = centerIndex - 1;
            if (leftIndex < 0)
            {
                leftIndex = scrollEndIndex;
            }
            return leftIndex;
        }

        private int GetRightScrollIndex(int centerIndex)
        {
            var righttIndex = centerIndex + 1;
            if (righttIndex > scrollEndIndex)
            {
                righttIndex = 0;
            }
            return righttIndex;
        }

        /// <summary>
        /// Returns the index two steps from the center, forward when reversed is false and backward
        /// when it is true, wrapping at each step. With indices 0..4, center 3 forward gives 0, and
        /// center 1 backward gives 4.
        /// </summary>
        private int GetBackScrollIndex(int centerIndex, bool reversed)
        {
            int backIndex = 0;
            if (!reversed)
            {
                backIndex = centerIndex + 1;
                if (backIndex > scrollEndIndex)
                {
                    backIndex = 0;
                }
                backIndex++;
                if (backIndex > scrollEndIndex)
                {
                    backIndex = 0;
                }
                return backIndex;
            }
            else
            {
                backIndex = centerIndex - 1;
                if (backIndex < 0)
                {
                    backIndex = scrollEndIndex;
                }
                backIndex--;
                if (backIndex < 0)
                {
                    backIndex = scrollEndIndex;
                }

                return backIndex;
            }
        }

        /// <summary>
        /// Only the skin object's transform is set here; the slot frame itself is moved by
        /// SlotTransition.
        /// </summary>
        private void SetSlotParameters(GameObject spineObject, SlotPosition position)
        {
            var slotParameters = GetSlotParameters(position);
            var rectTransform = spineObject.GetComponent<RectTransform>();
            rectTransform.localPosition = slotParameters.spinePosition;
            rectTransform.localScale = slotParameters.spineScale;
        }

        /// <summary>
        /// Advances to the next skin: center becomes left, right becomes center, back becomes right
        /// and the old left becomes back, then each slot tweens to its new position.
        /// </summary>
        private void ScrollLeft()
        {
            scrollAnimationDisposable.Clear();

            var currentLeft = leftSlot;
            var currentCenter = centerSlot;
            var currentRight = rightSlot;
            var currentBack = backSlot;

            leftSlot = currentCenter;
            centerSlot = currentRight;
            rightSlot = currentBack;
            backSlot = currentLeft;

            // Runs after the rotation but before scrollCenterIndex moves. Two steps past the old
            // center is the new right neighbour, so that skin is bound to the new right slot at
            // zero scale and grows in.
            PrepareBackToRightSlotTransition();

            scrollCenterIndex++;
            if (scrollCenterIndex > scrollEndIndex)
            {
                scrollCenterIndex = 0;
            }

            rightArrow.transform.localScale = Vector3.one;
            // From() tweens from scale 2 down to the current scale of 1, giving a short pulse on
            // the arrow.
            rightArrow.transform.DOScale(2,0.3f).From();

            // Runs after scrollCenterIndex changes, so the buy button's texture matches the new
            // center.
            UpdateCenterSlotData();

            scrollEffect();

            Observable.WhenAll(
                    SlotTransition(leftSlot, SlotPosition.Left),
                    SlotTransition(rightSlot, SlotPosition.Right),
                    SlotTransition(centerSlot, SlotPosition.Center),
                    SlotTransition(backSlot, SlotPosition.Back))
                .Subscribe()
                .AddTo(scrollAnimationDisposable);
        }

        private void ScrollRight()
        {
            scrollAnimationDisposable.Clear();

            var currentLeft = leftSlot;
            var currentCenter = centerSlot;
            var currentRight = rightSlot;
            var currentBack = backSlot;

            rightSlot = currentCenter;
            centerSlot = currentLeft;
            leftSlot = currentBack;
            backSlot = currentRight;

            // Uses the old center before the decrement: two steps back from it is the new left
            // neighbour, which starts at zero scale.
            PrepareBackToLeftSlotTransition();

            scrollCenterIndex--;
            if (scrollCenterIndex < 0)
            {
                scrollCenterIndex = scrollEndIndex;
            }

            leftArrow.transform.localScale = Vector3.one;
            leftArrow.transform.DOScale(2,0.3f).From();

            UpdateCenterSlotData();

            scrollEffect();

            Observable.WhenAll(
                    SlotTransition(leftSlot, SlotPosition.Left),
                    SlotTransition(rightSlot, SlotPosition.Right),
                    SlotTransition(centerSlot, SlotPosition.Center),
                    SlotTransition(backSlot, SlotPosition.Back))
                .Subscribe()
                .AddTo(scrollAnimationDisposable);
        }

        private void PrepareBackToRightSlotTransition()
        {
            int backScrollIndex = GetBackScrollIndex(scrollCenterIndex, false);
            SetSlotParameters(skinObjects[backScrollIndex].gameObject, SlotPosition.Back);
            rightSlot.Locked = skinObjects[backScrollIndex].Locked;
            rightSlot.SkinSkeleton = skinObjects[backScrollIndex];
            rightSlot.SkinSkeleton.gameObject.GetComponent<RectTransform>().localScale = Vector3.zero;
            rightSlot.SkinSkeleton.gameObject.SetActive(true);
        }

        private void PrepareBackToLeftSlotTransition()
        {
            int backScrollIndex = GetBackScrollIndex(scrollCenterIndex, true);
            SetSlotParameters(skinObjects[backScrollIndex].gameObject, SlotPosition.Back);
            leftSlot.Locked = skinObjects[backScrollIndex].Locked;
            leftSlot.SkinSkeleton = skinObjects[backScrollIndex];
            leftSlot.SkinSkeleton.gameObject.GetComponent<RectTransform>().localScale = Vector3.zero;

            leftSlot.SkinSkeleton.gameObject.SetActive(true);
        }

        /// <summary>
        /// Moves and scales both the slot frame and its skin to the destination's parameters over
        /// 0.3s, finishing when all four tweens finish.
        /// </summary>
        private IObservable<Unit> SlotTransition(SkinSelectionSlot currentSlot, SlotPosition destination)
        {
            var slotParameters = GetSlotParameters(destination);

            // Slot transition
            var slotPositionObservable =
                currentSlot.transform
                    .DOLocalMoveObservable(slotParameters.slotPosition, 0.3f);


            var slotScaleObservable =
                currentSlot.transform
                    .DOScaleObservable(slotParameters.slotScale, 0.3f);

            // Object position
            var spinePositionObservable =
                currentSlot.SkinSkeleton.transform
                    .DOLocalMoveObservable(slotParameters.spinePosition, 0.3f);

            var spineScaleObservable =
                currentSlot.SkinSkeleton.transform
                    .DOScaleObservable(slotParameters.spineScale, 0.3f);

            return Observable.WhenAll(
                slotPositionObservable,
                slotScaleObservable,
                spinePositionObservable,
                spineScaleObservable);
        }

        private SlotParameters GetSlotParameters(SlotPosition position)
        {
            switch (position)
            {
                case SlotPosition.Center: return centerSlotParameters;
                case SlotPosition.Left: return leftSlotParameters;
                case SlotPosition.Right: return rightSlotParameters;
                case SlotPosition.Back: return backSlotParameters;
                default: throw new ArgumentOutOfRangeException();
            }
        }


        /// <summary>
        /// Chooses buy or set from the new center slot's Locked flag, which was copied from its
        /// skin; SetTexture receives the 0-based index.
        /// </summary>
        private void UpdateCenterSlotData()
        {
            if (centerSlot.Locked)
            {
                setButton.gameObject.SetActive(false);
                buyButton.gameObject.SetActive(true);
                buyButton.GetComponent<SkinBuyButton>().SetTexture(scrollCenterIndex);

            }
            else
            {
                setButton.gameObject.SetActive(true);
                buyButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Reparents the effect to the current center slot at a fixed local offset, then turns it
        /// off and on again so it restarts even if it was already showing.
        /// </summary>
        private IObservable<Unit> UnlockSkinAnimation()
        {
            unlockingEffect.transform.SetParent(centerSlot.transform);
            unlockingEffect.gameObject.GetComponent<Transform>().localPosition = new Vector3(0,77,0);
            unlockingEffect.gameObject.SetActive(false);
            unlockingEffect.gameObject.SetActive(true);
            selectionEffect();

            return utilityManager
                .WaitUntilAnimationAsObservable(
                    unlockingEffect.GetComponent<Animator>())
                .Do(_ =>
                {
                    // The lock sign clears only after the animation, while the collection data was
                    // unlocked earlier in the purchase handler.
                    centerSlot.Locked = false;
                    centerSlot.SkinSkeleton.Locked = false;
                });
        }
        
        /// <summary>
        /// Each light is reset to scale 1 and then tweened from a larger scale back to 1, so
        /// repeated calls restart the pulse instead of compounding it.
        /// </summary>
        private void scrollEffect()
        {
            mainLight.transform.localScale = Vector3.one;
            mainLight.transform.DOScale(1.2f, 0.3f).From();
            
            frontLight.transform.localScale = Vector3.one;
            frontLight.transform.DOScale(1.5f, 0.3f).From();
        }
        
        private void selectionEffect()
        {
            backLight.transform.localScale = Vector3.one;
            backLight.transform.DOScale(1.5f, 0.3f).From();
            
            frontLight.transform.localScale = Vector3.one;
            frontLight.transform.DOScale(2, 0.3f).From();
        }
    }
}
