/*
 * Persistent behaviour that drives the checkpoint feature every frame and owns two lobby buttons.
 * A patch queues the loadout page, and after a short delay the controller finds or clones a
 * hold-to-click resume button and a click-only create button, then refreshes their visibility and
 * state each frame. Update runs the UI step, then coordinator slot observation, button refresh,
 * pending recall, player resync and bridge recall, in that order. Quitting flushes the checkpoint
 * store with a three-second limit.
 */
using System.Linq;
using UnityEngine;
using CellMenu;
using GTFO.PersistentCheckpoint.Persistence;

namespace GTFO.PersistentCheckpoint.Core;

internal sealed class PersistentCheckpointController : MonoBehaviour
{
    /// <summary>
    /// The single live instance; Awake destroys any later duplicate, so queued pages reach only
    /// this one.
    /// </summary>
    private static PersistentCheckpointController? _instance;
    private CM_PageLoadout? _queuedPage;
    private int _uiDelayFrames;
    private CM_TimedButton? _resumeButton;
    private CM_TimedButton? _createButton;

    public PersistentCheckpointController(System.IntPtr pointer) : base(pointer) { }

    private void Awake()
    {
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }
        _instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void Update()
    {
        UpdateQueuedUi();
        ResumeCoordinator.ObserveCurrentSlots();
        UpdateCheckpointButtons();
        ResumeCoordinator.TryRecallPending();
        ResumeCoordinator.UpdatePlayerResync();
        ResumeCoordinator.UpdateBridgeRecall();
    }

    internal static void QueueLoadoutUi(CM_PageLoadout page)
    {
        // Calls made before Awake has set the instance are dropped, not buffered.
        if (_instance == null)
            return;
        _instance._queuedPage = page;
        // UpdateQueuedUi decrements before it tests, so the buttons are built on the second Update
        // after queueing: 2 becomes 1 and returns, then 1 becomes 0 and builds.
        _instance._uiDelayFrames = 2;
    }

    private void UpdateQueuedUi()
    {
        if (_queuedPage == null || --_uiDelayFrames > 0)
            return;
        var page = _queuedPage;
        _queuedPage = null;
        try
        {
            _resumeButton = GetOrCreateButton(page, "PersistentCheckpointResumeButton", eTimedButtonClickType.HOLD_TO_CLICK,
                _ => ResumeCoordinator.ToggleResume());
            _createButton = GetOrCreateButton(page, "PersistentCheckpointCreateButton", eTimedButtonClickType.CLICK_ONLY,
                _ => ResumeCoordinator.CreateManualCheckpoint());
            _createButton.SetText("CREATE CHECKPOINT");
            UpdateCheckpointButtons();
        }
        catch (System.Exception exception)
        {
            Log.Error($"Failed to create checkpoint UI: {exception}");
        }
    }

    private static CM_TimedButton GetOrCreateButton(CM_PageLoadout page, string name,
        eTimedButtonClickType clickType, System.Action<int> onPress)
    {
        // The lookup by name includes inactive children, so a repeated Setup reuses the existing
        // button and only rebinds its callback instead of adding a duplicate.
        var existing = page.GetComponentsInChildren<CM_TimedButton>(true)
            .FirstOrDefault(item => item.gameObject.name == name);
        if (existing != null)
        {
            existing.OnBtnPressCallback = onPress;
            return existing;
        }
        // New buttons are clones of the page's ready button, parented to its alignment transform
        // and offset beside it.
        var gameObject = Instantiate(page.m_readyButtonPrefab, page.m_readyButtonAlign);
        gameObject.name = name;
        gameObject.transform.localPosition = new UnityEngine.Vector3(430f, 100f, 0f);
        gameObject.transform.localScale = new UnityEngine.Vector3(0.75f, 0.75f, 1f);
        var button = gameObject.GetComponent<CM_TimedButton>();
        button.TextMeshRoot = page.transform;
        button.m_clickType = clickType;
        button.SetSize(new UnityEngine.Vector2(520f, 80f));
        button.Setup();
        button.SetupCMItem();
        ShiftButtonTextRight(button, 40f);
        button.OnBtnPressCallback = onPress;
        // Starts hidden, and UpdateCheckpointButtons sets the real visibility on its next pass.
        button.SetVisible(false);
        return button;
    }

    private static void ShiftButtonTextRight(CM_TimedButton button, float offset)
    {
        foreach (var text in button.GetComponentsInChildren<TMPro.TextMeshPro>(true))
            text.transform.localPosition += new UnityEngine.Vector3(offset, 0f, 0f);
    }

    private void UpdateCheckpointButtons()
    {
        if (_resumeButton != null)
        {
            // The resume control appears only for the host, only in the lobby state, and only when
            // the coordinator wants it shown.
            var visible = SNetwork.SNet.IsMaster
                && GameStateManager.CurrentStateName == eGameStateName.Lobby
                && ResumeCoordinator.ShouldShowControl;
            // Visibility and text are written only when they change, because this runs every
            // frame.
            if (_resumeButton.IsVisible != visible)
                _resumeButton.SetVisible(visible);
            if (visible)
            {
                _resumeButton.SetButtonEnabled(ResumeCoordinator.HasResumeChoice);
                var text = ResumeCoordinator.GetButtonText();
                if (_resumeButton.m_btnText.text != text)
                    _resumeButton.SetText(text);
            }
        }
        if (_createButton != null)
        {
            var visible = ResumeCoordinator.ShouldShowCreateControl;
            if (_createButton.IsVisible != visible)
                _createButton.SetVisible(visible);
            if (visible)
                _createButton.SetButtonEnabled(ResumeCoordinator.CanCreateManualCheckpoint);
        }
    }

    private void OnApplicationQuit()
    {
        CheckpointStore.Flush(System.TimeSpan.FromSeconds(3));
    }
}
