// The host's part: prints the active UI and finds controls by name or caption to act on them like a player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Every lookup walks only active objects under Engine.SceneRoots, so inactive windows are
    /// neither printed nor acted on.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Plain applies Sprites before Tags, so a glyph tag becomes its bracketed name instead of
        /// being stripped with the rest; a line break turns into a slash between spaces, so two
        /// lines Yes and No read Yes / No.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]*>");
        private static readonly Regex Sprites = new Regex("<sprite name=\"?([^\">]*)\"?>");

        internal static void Show(string name)
        {
            var output = new StringBuilder();
            if (name == null)
            {
                foreach (var root in Engine.SceneRoots()) Print(root, 0, output);
            }
            else
            {
                // An unknown name prints nothing more here, since Resolve has already reported it;
                // a found object prints its subtree starting at depth 0.
                var target = Resolve(name);
                if (target != null) Print(target, 0, output);
            }
            System.Console.Write(output.ToString());
        }

        internal static void Click(string name, KeyCode button)
        {
            var target = Resolve(name);
            // Nothing is pressed when the target has no visible point; a covered target is still
            // clicked, so the press lands on whatever PointAt reported on top.
            if (target == null || !PointAt(target, name)) return;
            var selectable = target.GetComponentInParent<Selectable>();
            // A disabled control is only reported: the press still goes out, as a player's click
            // would.
            if (selectable != null && !selectable.IsInteractable()) System.Console.WriteLine(name + " is disabled.");
            Engine.Press(button);
        }

        internal static void Hover(string name)
        {
            var target = Resolve(name);
            if (target != null) PointAt(target, name);
        }

        // Focuses the field, enters the text and submits it, as typing and Enter would.
        internal static void Type(string name, string text)
        {
            var target = Resolve(name);
            if (target == null) return;
            // Looking upward as well lets the name or caption of the field's text or placeholder
            // child find the field itself.
            var field = target.GetComponent<TMP_InputField>() ?? target.GetComponentInParent<TMP_InputField>();
            if (field == null) { System.Console.WriteLine(name + " is not a text field."); return; }
            if (!field.IsInteractable() || field.readOnly) { System.Console.WriteLine(name + " is disabled."); return; }
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.ActivateInputField();
            field.text = text;
            field.onSubmit.Invoke(field.text);
            field.DeactivateInputField(false);
        }

        internal static void Slide(string name, float value)
        {
            var target = Resolve(name);
            if (target == null) return;
            var slider = target.GetComponent<Slider>() ?? target.GetComponentInParent<Slider>();
            if (slider == null) { System.Console.WriteLine(name + " is not a slider."); return; }
            if (!slider.IsInteractable()) { System.Console.WriteLine(name + " is disabled."); return; }
            slider.value = value;
        }

        // Moves the pointer to the visible middle of the target; false when it is scrolled out of view.
        private static bool PointAt(GameObject target, string name)
        {
            var point = VisiblePoint(target);
            if (point == null)
            {
                System.Console.WriteLine(name + " is out of view; scroll to it first.");
                return false;
            }
            var top = TopHit(point.Value);
            // A hit on the target or anything under it counts as reaching it; otherwise the cover
            // is only reported, and the pointer still moves there.
            if (top != null && !top.transform.IsChildOf(target.transform))
            {
                System.Console.WriteLine(name + " is covered by " + top.name + ".");
            }
            Engine.MovePointer(point.Value);
            return true;
        }

        private static Vector2? VisiblePoint(GameObject go)
        {
            // Only a RectTransform has a point. Its rect is cut to the screen and to each enabled
            // RectMask2D above it: a button spanning x 100..300 inside a mask spanning 0..200
            // keeps 100..200 and gets x 150. When no area is left, even a zero-width one, the
            // result is null.
            if (!(go.transform is RectTransform rt)) return null;
            var r = rt.WorldRect;
            float xMin = Math.Max(r.xMin, 0f), yMin = Math.Max(r.yMin, 0f);
            float xMax = Math.Min(r.xMax, Engine.ScreenSize.x), yMax = Math.Min(r.yMax, Engine.ScreenSize.y);
            for (var t = rt.parent; t != null; t = t.parent)
            {
                var mask = t.GetComponent<RectMask2D>();
                if (mask == null || !mask.enabled || !(t is RectTransform mrt)) continue;
                var m = mrt.WorldRect;
                xMin = Math.Max(xMin, m.xMin); yMin = Math.Max(yMin, m.yMin);
                xMax = Math.Min(xMax, m.xMax); yMax = Math.Min(yMax, m.yMax);
            }
            if (xMax <= xMin || yMax <= yMin) return null;
            return new Vector2((xMin + xMax) * 0.5f, (yMin + yMax) * 0.5f);
        }

        private static GameObject TopHit(Vector2 point)
        {
            var results = new List<RaycastResult>();
            // RaycastAll's first result is taken as the topmost object; without an EventSystem the
            // list stays empty and null is returned.
            EventSystem.current?.RaycastAll(new PointerEventData(EventSystem.current) { position = point }, results);
            return results.Count > 0 ? results[0].gameObject : null;
        }

        // The active object with that name, caption or Parent/Child path: topmost window first, then hierarchy order;
        // one the pointer can reach is preferred.
        internal static GameObject Resolve(string name)
        {
            // Each match keeps the EffectiveOrder of its canvas (0 outside any canvas) and its
            // place in the walk. The place is counted over every visited transform, so index gives
            // hierarchy order across all roots.
            var matches = new List<(GameObject go, int order, int index)>();
            int index = 0;
            foreach (var root in Engine.SceneRoots())
            {
                foreach (var t in root.GetComponentsInChildren<Transform>(false))
                {
                    if (Matches(t.gameObject, name))
                    {
                        var canvas = t.GetComponentInParent<Canvas>();
                        matches.Add((t.gameObject, canvas != null ? canvas.EffectiveOrder : 0, index));
                    }
                    index++;
                }
            }
            if (matches.Count == 0)
            {
                System.Console.WriteLine("Nothing active is named or captioned \"" + name + "\".");
                return null;
            }
            // Higher order comes first and ties go to the lower index: a Back on a popup at order
            // 10 comes before a Back on the menu at order 0.
            matches.Sort((a, b) => a.order != b.order ? b.order.CompareTo(a.order) : a.index.CompareTo(b.index));
            foreach (var m in matches)
            {
                var point = VisiblePoint(m.go);
                var top = point != null ? TopHit(point.Value) : null;
                // The first match whose visible middle raycasts to itself or a child wins; when
                // none can be reached, the top-sorted match is returned anyway.
                if (top != null && top.transform.IsChildOf(m.go.transform)) return m.go;
            }
            return matches[0].go;
        }

        // "A/B" is a B under an A.
        private static bool Matches(GameObject go, string name)
        {
            int slash = name.LastIndexOf('/');
            // A slash at the start or the end, as in /A or A/, is not a separator, so the whole
            // name is matched as it stands.
            if (slash <= 0 || slash == name.Length - 1) return IsNamed(go, name);
            if (!IsNamed(go, name.Substring(slash + 1))) return false;
            // For A/B/C the object must be named C, and some ancestor at any depth must match A/B
            // in the same way, so levels in between may be skipped.
            for (var t = go.transform.parent; t != null; t = t.parent)
            {
                if (Matches(t.gameObject, name.Substring(0, slash))) return true;
            }
            return false;
        }

        /// <summary>
        /// Object names are compared as given, ignoring case; captions are tried only for objects
        /// with a Kind, against the name with its outer spaces trimmed.
        /// </summary>
        private static bool IsNamed(GameObject go, string name) =>
            string.Equals(go.name, name, StringComparison.OrdinalIgnoreCase)
            || Kind(go) != null && string.Equals(Caption(go), name.Trim(), StringComparison.OrdinalIgnoreCase);

        private static string Kind(GameObject go)
        {
            // The first component found decides, so an object with both a Button and a text
            // reports Button.
            if (go.GetComponent<TMP_InputField>() != null) return "Input";
            if (go.GetComponent<TMP_Dropdown>() != null) return "Dropdown";
            if (go.GetComponent<Toggle>() != null) return "Toggle";
            if (go.GetComponent<Slider>() != null) return "Slider";
            if (go.GetComponent<Button>() != null) return "Button";
            if (go.GetComponent<ScrollRect>() != null) return "Scroll";
            if (go.GetComponent<TMP_Text>() != null || go.GetComponent<Text>() != null) return "Text";
            return null;
        }

        /// <summary>
        /// Text and Scroll are not controls, so OwningControl passes over them and no inner texts
        /// are folded into them.
        /// </summary>
        private static bool IsControl(string kind) => kind != null && kind != "Text" && kind != "Scroll";

        // Text of the object itself, or for a control the texts inside it (an input shows its text or placeholder).
        private static string Caption(GameObject go)
        {
            var input = go.GetComponent<TMP_InputField>();
            if (input != null)
            {
                // Typed text is returned raw, without Plain; a placeholder whose object is
                // inactive gives an empty caption.
                if (input.text.Length > 0) return input.text;
                var placeholder = input.placeholder as TMP_Text;
                return placeholder != null && placeholder.gameObject.activeInHierarchy ? Plain(placeholder.text) : string.Empty;
            }
            var dropdown = go.GetComponent<TMP_Dropdown>();
            if (dropdown != null) return dropdown.captionText != null ? Plain(dropdown.captionText.text) : string.Empty;
            var own = go.GetComponent<TMP_Text>();
            if (own != null) return Plain(own.text);
            var legacy = go.GetComponent<Text>();
            if (legacy != null) return Plain(legacy.text);
            // Past this point only Toggle, Slider and Button objects gather texts; Scroll objects
            // and objects with no Kind have no caption.
            if (!IsControl(Kind(go))) return string.Empty;
            var parts = new List<string>();
            foreach (var text in go.GetComponentsInChildren<TMP_Text>(false))
            {
                // Only TMP texts whose nearest enclosing control is this object count, so a label
                // inside a nested button belongs to that button; blank texts are skipped and the
                // rest are joined with spaces.
                if (OwningControl(text.gameObject) == go && text.text.Trim().Length > 0) parts.Add(Plain(text.text));
            }
            return string.Join(" ", parts);
        }

        private static GameObject OwningControl(GameObject go)
        {
            // The search starts at the parent, so a control is never its own owner; the result is
            // null when no ancestor is a control.
            for (var t = go.transform.parent; t != null; t = t.parent)
            {
                if (IsControl(Kind(t.gameObject))) return t.gameObject;
            }
            return null;
        }

        // Rich text as a player reads it; controller glyphs show as [name].
        private static string Plain(string text) =>
            Tags.Replace(Sprites.Replace(text ?? string.Empty, "[$1]"), string.Empty).Replace("\n", " / ").Trim();

        private static void Print(GameObject go, int depth, StringBuilder output)
        {
            // An inactive object hides its whole subtree.
            if (!go.activeInHierarchy) return;
            string kind = Kind(go);
            bool folded = kind == "Text" && OwningControl(go) != null;
            string caption = kind != null ? Caption(go) : string.Empty;
            // A text inside a control is not printed, since the control's caption carries it, and
            // an empty text is not printed either. Objects with no Kind print nothing, but their
            // children still do at the same depth, so indentation shows the nesting of printed
            // lines only.
            if (kind != null && !folded && !(kind == "Text" && caption.Length == 0))
            {
                // A toggle named Vsync labelled V-Sync prints as Toggle Vsync "V-Sync" on, after
                // two spaces per printed ancestor.
                output.Append(' ', depth * 2).Append(kind).Append(' ').Append(go.name);
                if (caption.Length > 0) output.Append(" \"").Append(caption).Append('"');
                output.Append(Details(go)).Append('\n');
                depth++;
            }
            for (int i = 0; i < go.transform.childCount; i++) Print(go.transform.GetChild(i).gameObject, depth, output);
        }

        private static string Details(GameObject go)
        {
            var sb = new StringBuilder();
            var toggle = go.GetComponent<Toggle>();
            if (toggle != null) sb.Append(toggle.isOn ? " on" : " off");
            var slider = go.GetComponent<Slider>();
            if (slider != null) sb.Append(' ').Append(Format(slider.value)).Append(" [").Append(Format(slider.minValue)).Append("..").Append(Format(slider.maxValue)).Append(']');
            var scroll = go.GetComponent<ScrollRect>();
            if (scroll != null) sb.Append(" position ").Append(scroll.verticalNormalizedPosition.ToString("0.00", CultureInfo.InvariantCulture));
            var selectable = go.GetComponent<Selectable>();
            if (selectable != null && !selectable.IsInteractable()) sb.Append(" disabled");
            var input = go.GetComponent<TMP_InputField>();
            if (input != null && input.isFocused) sb.Append(" editing");
            // selected marks the EventSystem's current selection, such as the field that Type
            // selects.
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == go) sb.Append(" selected");
            return sb.ToString();
        }

        /// <summary>
        /// This gives up to two decimals with no trailing zeros: 0.5 prints 0.5, 1 prints 1, and
        /// 0.333 prints 0.33.
        /// </summary>
        private static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
