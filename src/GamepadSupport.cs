/*
 * Controller support for the config panel. The static GamepadSupport class wraps the game's input
 * queries, selection, explicit navigation links and position lookups, and picks the rename key
 * from the settings footer's glyphs. The MonoBehaviours are attached to panel objects and read
 * that shared state every frame. ScrollToSelection keeps the selected control in view.
 * GamepadFocusKeeper pulls focus back into the panel and fires a control's RightClickRelay on the
 * rename key. SelectedRenameGlyph draws the rename key on the selected control. SliderValueLink,
 * SliderValueAnchor and SliderStep pair sliders with their value boxes and step them by rounded
 * amounts.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TorsaZo;

/// <summary>
/// Controller input helpers for the config panel: selection, explicit
/// navigation links, position lookups and choosing a rename button that
/// does not collide with the settings footer.
/// </summary>
internal static class GamepadSupport
{
    private const string ButtonY = "JoyButtonY";

    private const string ButtonX = "JoyButtonX";

    /// <summary>
    /// Any exception from the input query is treated as "no gamepad", so components polling every
    /// frame never throw from here.
    /// </summary>
    internal static bool IsActive
    {
        get
        {
            try { return ZInput.IsGamepadActive(); }
            catch { return false; }
        }
    }

    internal static bool GetButtonDown(string name)
    {
        try { return ZInput.GetButtonDown(name); }
        catch { return false; }
    }

    internal static void Select(Selectable selectable)
    {
        // Unity's implicit bool check also rejects destroyed controls. Inactive or disabled
        // controls are skipped rather than selected.
        if (!selectable || !selectable.isActiveAndEnabled
            || EventSystem.current == null) return;
        EventSystem.current.SetSelectedGameObject(selectable.gameObject);
    }

    internal static bool IsSelectedUnder(Transform root)
    {
        var selected = EventSystem.current != null
            ? EventSystem.current.currentSelectedGameObject : null;
        // IsChildOf also returns true for root itself, so selecting the root counts as being under
        // it.
        return selected != null && root != null
            && selected.transform.IsChildOf(root);
    }

    /// <summary>
    /// Links interactable members into a single vertical chain — north/south
    /// order is the list order. The head keeps no upward link and the tail
    /// none downward.
    /// </summary>
    internal static void LinkVertical(IList<Selectable> items)
    {
        if (items == null) return;
        var chain = new List<Selectable>(items.Count);
        for (int i = 0; i < items.Count; i++)
        {
            // Inactive or non-interactable items are dropped before linking, so the chain bridges
            // gaps. For example, A, B (disabled), C links A down to C and C up to A, and B's
            // navigation is left untouched.
            if (items[i] != null && items[i].gameObject.activeInHierarchy
                && items[i].interactable) chain.Add(items[i]);
        }
        for (int i = 0; i < chain.Count; i++)
        {
            // A fresh Navigation value is built, so any left/right links a chained item had are
            // cleared.
            var navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = i > 0 ? chain[i - 1] : null,
                selectOnDown = i < chain.Count - 1 ? chain[i + 1] : null
            };
            chain[i].navigation = navigation;
        }
    }

    /// <summary>Excludes a control from navigation in both directions.</summary>
    internal static void SetNavigationNone(Selectable selectable)
    {
        if (selectable == null) return;
        // Navigation is a struct returned by value, so it is copied, changed and assigned back.
        var navigation = selectable.navigation;
        navigation.mode = Navigation.Mode.None;
        selectable.navigation = navigation;
    }

    internal static void SetExplicit(Selectable selectable,
        Selectable up, Selectable down, Selectable left, Selectable right)
    {
        if (selectable == null) return;
        // Under explicit mode a null direction means no move that way.
        selectable.navigation = new Navigation
        {
            mode = Navigation.Mode.Explicit,
            selectOnUp = up,
            selectOnDown = down,
            selectOnLeft = left,
            selectOnRight = right
        };
    }

    internal static Vector2 Center(Selectable selectable)
    {
        if (selectable == null) return Vector2.zero;
        var rect = selectable.transform as RectTransform;
        // Objects without a RectTransform fall back to their pivot position.
        if (rect == null) return selectable.transform.position;
        // World corners come back as bottom-left, top-left, top-right, bottom-right. Averaging
        // corners 0 and 2 gives the world-space center. The static buffer is reused so no array is
        // allocated per call.
        rect.GetWorldCorners(CornerBuffer);
        return (CornerBuffer[0] + CornerBuffer[2]) * 0.5f;
    }

    /// <summary>
    /// Candidate whose center is nearest to <paramref name="from"/>'s center
    /// on the y axis when <paramref name="matchVertical"/> is true, otherwise
    /// on the x axis.
    /// </summary>
    internal static Selectable Closest(IList<Selectable> options,
        Selectable from, bool matchVertical)
    {
        if (from == null || options == null || options.Count == 0) return null;
        var origin = Center(from);
        Selectable best = null;
        float bestDelta = float.MaxValue;
        for (int i = 0; i < options.Count; i++)
        {
            var candidate = options[i];
            // The origin itself is never a candidate.
            if (candidate == null || candidate == from) continue;
            var candidatePosition = Center(candidate);
            float delta = matchVertical
                ? Mathf.Abs(candidatePosition.y - origin.y)
                : Mathf.Abs(candidatePosition.x - origin.x);
            // Strict less-than means ties keep the earlier option. With the origin center at y=100
            // and candidates at y=90 and y=112, the deltas are 10 and 12, so the first wins.
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// Picks the rename button from the keys the settings footer's back and
    /// OK buttons use: Y unless the footer already uses it, then X. The
    /// result is logged once.
    /// </summary>
    internal static void ConfigureFromFooter(Settings settings)
    {
        if (settings == null) return;

        var back = FooterKey(settings.m_backButton);
        var confirm = FooterKey(settings.m_okButton);

        // The choice is recomputed on every call; only the log line is limited. A footer using Y
        // on either button yields X, and otherwise Y is kept.
        RenameButton = confirm == ButtonY || back == ButtonY
            ? ButtonX : ButtonY;

        // The static flag limits this to one log line for the life of the process.
        if (_footerLogged) return;
        _footerLogged = true;
        TorsaZoPlugin.Log.LogInfo($"Gamepad footer keys: back='{back ?? "-"}', ok='{confirm ?? "-"}'; rename uses {RenameButton}.");
    }

    internal static string RenameButton { get; private set; } = ButtonY;

    private static string FooterKey(Button button)
    {
        if (button == null) return null;
        // The true argument includes inactive children, so a hidden footer glyph still reports its
        // key.
        var glyph = button.GetComponentInChildren<UIGamePad>(true);
        if (glyph == null || string.IsNullOrEmpty(glyph.m_zinputKey)) return null;
        return glyph.m_zinputKey;
    }

    private static bool _footerLogged;

    private static readonly Vector3[] CornerBuffer = new Vector3[4];
}

/// <summary>
/// While a controller drives selection, scrolls the content so the
/// selected control stays inside the viewport with some padding.
/// </summary>
internal sealed class ScrollToSelection : MonoBehaviour
{
    /// <summary>
    /// Extra margin, in viewport local units, kept between the selection and the viewport edges.
    /// </summary>
    private const float Padding = 12f;

    internal static void Attach(ScrollRect scroll)
    {
        if (scroll == null) return;
        var component = scroll.GetComponent<ScrollToSelection>()
            ?? scroll.gameObject.AddComponent<ScrollToSelection>();
        component._scroll = scroll;
    }

    private ScrollRect _scroll;

    private void LateUpdate()
    {
        // Only runs while a gamepad is active, so mouse-wheel or drag scrolling is not overridden.
        if (_scroll == null || _scroll.content == null
            || EventSystem.current == null || !GamepadSupport.IsActive) return;

        var selected = EventSystem.current.currentSelectedGameObject;
        if (selected == null || !selected.activeInHierarchy
            || !selected.transform.IsChildOf(_scroll.content)) return;

        var viewport = _scroll.viewport != null
            ? _scroll.viewport : (RectTransform)_scroll.transform;
        var target = selected.transform as RectTransform;
        if (target == null) return;

        // The selected control's bounds are measured in the viewport's local space, so they
        // compare directly with viewport.rect.
        var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
            viewport, target);
        var view = viewport.rect;

        float delta;
        // Example: with view.yMax at 200 and the control's top at 195, delta is 195+12-200=7.
        // Content anchoredPosition.y goes from 50 to 43, moving the content down to reveal the
        // control.
        if (bounds.max.y + Padding > view.yMax)
            delta = bounds.max.y + Padding - view.yMax;
        else if (bounds.min.y - Padding < view.yMin)
            delta = bounds.min.y - Padding - view.yMin;
        else return;

        var content = _scroll.content;
        // maxY is the scrollable distance. Content shorter than the view gives 0, which pins it at
        // the top.
        float maxY = Mathf.Max(0f, content.rect.height - view.height);
        var position = content.anchoredPosition;
        position.y = Mathf.Clamp(position.y - delta, 0f, maxY);
        content.anchoredPosition = position;
        // Zeroing velocity stops ScrollRect inertia from carrying the content past the new
        // position.
        _scroll.velocity = Vector2.zero;
    }
}

/// <summary>
/// Keeps controller focus inside the config panel, falling back to a
/// chosen control when the selection leaves it. The rename button on a
/// selected control triggers its right-click action.
/// </summary>
internal sealed class GamepadFocusKeeper : MonoBehaviour
{
    internal static void Attach(GameObject host, Transform panelRoot,
        System.Func<Selectable> fallback)
    {
        if (host == null) return;
        // An existing keeper is reused, so attaching again only replaces the panel root and the
        // fallback.
        var keeper = host.GetComponent<GamepadFocusKeeper>()
            ?? host.AddComponent<GamepadFocusKeeper>();
        keeper._panelRoot = panelRoot;
        keeper._fallback = fallback;
    }

    internal void FocusFallback()
    {
        // A null fallback or a null result is ignored by Select.
        GamepadSupport.Select(_fallback != null ? _fallback() : null);
    }

    private Transform _panelRoot;
    private System.Func<Selectable> _fallback;

    private void Update()
    {
        if (EventSystem.current == null || !GamepadSupport.IsActive) return;
        // Focus is left alone while a key is being captured, just after one is committed, or while
        // a picker or preset dialog is open. This way neither the selection nor the rename key is
        // taken from them.
        if (KeybindCapture.IsListening || KeybindCapture.CommittedThisFrame
            || ModPicker.IsAnyOpen || PresetEditDialog.IsOpen) return;
        var selected = EventSystem.current.currentSelectedGameObject;
        if (selected != null && selected.activeInHierarchy
            && _panelRoot != null
            && selected.transform.IsChildOf(_panelRoot))
        {
            // The rename key only acts on controls that carry a RightClickRelay; other controls
            // ignore it.
            if (GamepadSupport.GetButtonDown(GamepadSupport.RenameButton))
            {
                var relay = selected.GetComponent<RightClickRelay>();
                if (relay != null) relay.Invoke();
            }
            return;
        }
        // Reached when nothing is selected, the selection is inactive, or it lies outside the
        // panel. The fallback is then reselected on every such frame.
        FocusFallback();
    }
}

/// <summary>
/// A text element that shows the sprite glyph currently bound to one
/// controller input key.
/// </summary>
internal sealed class ControllerGlyph : MonoBehaviour
{
    private TMP_Text _text;
    private string _key;
    /// <summary>
    /// The last glyph text written, so unchanged text is not reassigned every frame.
    /// </summary>
    private string _shown;

    internal static ControllerGlyph Create(Transform parent, string key, TMP_Text fontSource)
    {
        if (parent == null) return null;
        var go = new GameObject("ControllerGlyph_" + key,
            typeof(RectTransform), typeof(LayoutElement));
        go.transform.SetParent(parent, false);

        var layout = go.GetComponent<LayoutElement>();
        layout.minWidth = 30f;
        layout.preferredWidth = 30f;
        layout.flexibleWidth = 0f;
        layout.minHeight = 30f;

        var imageText = go.AddComponent<TextMeshProUGUI>();
        imageText.richText = true;
        imageText.raycastTarget = false;
        imageText.alignment = TextAlignmentOptions.Center;
        imageText.fontSize = 22f;
        imageText.enableAutoSizing = false;
        imageText.overflowMode = TextOverflowModes.Overflow;
        imageText.textWrappingMode = TextWrappingModes.NoWrap;
        // Copies the font, material and sprite asset from the source so the glyph's sprite tag
        // renders in matching style. The sprite asset is only replaced when the source has one.
        if (fontSource != null)
        {
            imageText.font = fontSource.font;
            imageText.fontSharedMaterial = fontSource.fontSharedMaterial;
            if (fontSource.spriteAsset != null)
                imageText.spriteAsset = fontSource.spriteAsset;
        }

        var component = go.AddComponent<ControllerGlyph>();
        component._text = imageText;
        component._key = key;
        // Starts hidden until SetVisible finds a bound glyph.
        go.SetActive(false);
        return component;
    }

    /// <summary>
    /// Overlay glyph pinned to <paramref name="parent"/>'s top-right,
    /// taken out of the parent's layout and placed last among its siblings.
    /// </summary>
    internal static ControllerGlyph CreateCorner(Transform parent, string key,
        TMP_Text fontSource)
    {
        var glyph = Create(parent, key, fontSource);
        if (glyph == null) return null;
        var rect = glyph.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(1f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 1f);
        // Top-right anchor and pivot with a one-unit inset from the corner.
        rect.anchoredPosition = new Vector2(-1f, -1f);
        rect.sizeDelta = new Vector2(22f, 22f);
        // ignoreLayout keeps a parent layout group from positioning it, and the last sibling draws
        // above its siblings.
        glyph.GetComponent<LayoutElement>().ignoreLayout = true;
        glyph._text.fontSize = 18f;
        glyph.transform.SetAsLastSibling();
        return glyph;
    }

    internal void UseKey(string key)
    {
        // Comparison is ordinal. Changing the key clears the cache, so the next visible call
        // rewrites the text.
        if (string.Equals(_key, key, System.StringComparison.Ordinal)) return;
        _key = key;
        _shown = null;
    }

    internal void SetVisible(bool visible)
    {
        // Hidden when asked, or when no glyph is bound. The old text stays in place while the
        // object is hidden.
        var glyph = visible ? Lookup(_key) : null;
        bool show = !string.IsNullOrEmpty(glyph);
        if (show && glyph != _shown)
        {
            _shown = glyph;
            _text.text = glyph;
        }
        if (gameObject.activeSelf != show) gameObject.SetActive(show);
    }

    private static string Lookup(string key)
    {
        try
        {
            var input = ZInput.instance;
            if (input == null) return null;
            // Only results carrying a <sprite> tag are shown.
            var glyph = input.GetBoundKeyString(key, true);
            // A result without '<' is plain key text rather than a sprite, so it counts as no
            // glyph.
            return string.IsNullOrEmpty(glyph) || glyph.IndexOf('<') < 0 ? null : glyph;
        }
        catch { return null; }
    }
}

/// <summary>
/// Submit on a slider activates its value box for editing.
/// </summary>
internal sealed class SliderValueLink : MonoBehaviour, ISubmitHandler
{
    internal static void Attach(Slider slider,
        GUIFramework.GuiInputField value)
    {
        if (slider == null || value == null) return;

        var link = slider.GetComponent<SliderValueLink>();
        if (link == null) link = slider.gameObject.AddComponent<SliderValueLink>();
        link._value = value;

        // The value box gets a back-reference to its slider, so SliderFor can recover the slider
        // from the field alone.
        var anchor = value.GetComponent<SliderValueAnchor>();
        if (anchor == null) anchor = value.gameObject.AddComponent<SliderValueAnchor>();
        anchor.Slider = slider;
    }

    internal static Slider SliderFor(GUIFramework.GuiInputField field)
    {
        if (field == null) return null;
        var anchor = field.GetComponent<SliderValueAnchor>();
        return anchor != null ? anchor.Slider : null;
    }

    public void OnSubmit(BaseEventData eventData)
    {
        // Read-only, inactive or non-interactable value boxes are never opened for editing.
        if (_value == null || !_value.isActiveAndEnabled
            || !_value.interactable || _value.readOnly) return;
        if (KeybindCapture.IsListening || KeybindCapture.CommittedThisFrame
            || ModPicker.IsAnyOpen || PresetEditDialog.IsOpen) return;
        // The field is selected first so the event system's selection matches the field being
        // edited.
        GamepadSupport.Select(_value);
        _value.ActivateInputField();
    }

    private GUIFramework.GuiInputField _value;
}

/// <summary>
/// Shows the rename glyph in the target's top-right corner while the
/// target is selected with a controller.
/// </summary>
internal sealed class SelectedRenameGlyph : MonoBehaviour
{
    internal static void Attach(GameObject target, TMP_Text fontSource)
    {
        if (target == null) return;
        var holder = target.GetComponent<SelectedRenameGlyph>()
            ?? target.AddComponent<SelectedRenameGlyph>();
        // The glyph is created once per target. Its key is refreshed each LateUpdate, so later
        // RenameButton changes still apply.
        if (holder._glyph == null)
            holder._glyph = ControllerGlyph.CreateCorner(target.transform,
                GamepadSupport.RenameButton, fontSource);
    }

    private ControllerGlyph _glyph;

    private void LateUpdate()
    {
        if (_glyph == null) return;
        var selected = EventSystem.current != null
            ? EventSystem.current.currentSelectedGameObject : null;
        _glyph.UseKey(GamepadSupport.RenameButton);
        _glyph.SetVisible(GamepadSupport.IsActive && selected == gameObject);
    }
}

/// <summary>
/// Marks a slider's value box so controller submit can recover the pair
/// from either side without relying on private layout structure.
/// </summary>
internal sealed class SliderValueAnchor : MonoBehaviour
{
    internal Slider Slider;
}

/// <summary>
/// Steps a slider by a rounded fraction of its range on left/right moves,
/// keeping the slider as its own left/right navigation target.
/// </summary>
internal sealed class SliderStep : MonoBehaviour, IMoveHandler
{
    internal static void Attach(Slider slider)
    {
        if (slider == null) return;
        var component = slider.GetComponent<SliderStep>()
            ?? slider.gameObject.AddComponent<SliderStep>();
        component._slider = slider;
        // With explicit left/right links pointing at the slider itself, a horizontal move resolves
        // to the same control. Focus stays put while OnMove steps the value.
        PointNavigationAtSelf(slider);
    }

    private Slider _slider;

    public void OnMove(AxisEventData eventData)
    {
        if (_slider == null || !_slider.IsActive()
            || !_slider.IsInteractable()) return;
        if (eventData.moveDir != MoveDirection.Left
            && eventData.moveDir != MoveDirection.Right) return;

        // Reapplied on every move because other linking, such as LinkVertical building a fresh
        // Navigation, clears the self links.
        PointNavigationAtSelf(_slider);
        Step(eventData.moveDir == MoveDirection.Right ? 1 : -1);
    }

    private void Step(int direction)
    {
        // Reversed sliders negate the direction so the value moves with the stick's visual
        // direction.
        if (_slider.direction == Slider.Direction.RightToLeft
            || _slider.direction == Slider.Direction.TopToBottom)
            direction = -direction;

        float min = _slider.minValue;
        float max = _slider.maxValue;
        float step = NiceStep(min, max, _slider.wholeNumbers);
        if (step <= 0f) return;

        // Example: range 0..10 gives step 1. At 3.4, right gives floor(3.4)+1=4 and left gives
        // ceil(3.4)-1=3. At exactly 3.0, the 0.0001 nudge makes right give 4 and left give 2, so
        // an on-grid value always moves a full step.
        float index = _slider.value / step;
        float next = direction > 0
            ? (Mathf.Floor(index + 0.0001f) + 1f) * step
            : (Mathf.Ceil(index - 0.0001f) - 1f) * step;
        // Whole-number sliders round to integers. Others snap to the step grid to strip float
        // noise such as 0.30000001.
        next = _slider.wholeNumbers ? Mathf.Round(next) : RoundToStep(next, step);
        next = Mathf.Clamp(next, min, max);

        // Skips assigning when clamping at a bound leaves the value unchanged.
        if (Mathf.Approximately(next, _slider.value)) return;
        _slider.value = next;
    }

    private static void PointNavigationAtSelf(Slider slider)
    {
        var navigation = slider.navigation;
        if (navigation.mode == Navigation.Mode.Explicit
            && navigation.selectOnLeft == slider
            && navigation.selectOnRight == slider) return;
        navigation.mode = Navigation.Mode.Explicit;
        navigation.selectOnLeft = slider;
        navigation.selectOnRight = slider;
        slider.navigation = navigation;
    }

    internal static float NiceStep(float min, float max, bool wholeNumbers)
    {
        if (wholeNumbers) return 1f;
        float range = Mathf.Abs(max - min);
        // A range below 0.0001 falls back to 0.01, and any step is floored at 0.01.
        if (range < 0.0001f) return 0.01f;
        float step = NiceNumber(range * 0.1f);
        return step >= 0.01f ? step : 0.01f;
    }

    private static float NiceNumber(float value)
    {
        if (value <= 0f || float.IsNaN(value) || float.IsInfinity(value)) return 0.01f;
        // Rounds a tenth of the range to 1, 2 or 5 times a power of ten. A range of 3 gives 0.3:
        // exponent -1, scale 0.1, fraction 3, so the step is 0.2. A range of 250 gives 25: scale
        // 10, fraction 2.5, so the step is 20.
        float exponent = Mathf.Floor(Mathf.Log10(value));
        float scale = Mathf.Pow(10f, exponent);
        float fraction = value / scale;
        float nice = fraction <= 1.5f ? 1f
            : fraction <= 3.5f ? 2f
            : fraction <= 7.5f ? 5f : 10f;
        return nice * scale;
    }

    private static float RoundToStep(float value, float step)
    {
        float rounded = Mathf.Round(value / step) * step;
        int decimals = 0;
        // Counts the step's decimal places, up to 4, by scaling until it is whole. Step 0.2 gives
        // 1 and step 0.05 gives 2, which sets the final rounding precision.
        for (float scaled = Mathf.Abs(step);
             decimals < 4 && Mathf.Abs(scaled - Mathf.Round(scaled)) > 0.0001f;
             scaled *= 10f, decimals++) { }
        return (float)System.Math.Round(rounded, decimals,
            System.MidpointRounding.AwayFromZero);
    }
}
