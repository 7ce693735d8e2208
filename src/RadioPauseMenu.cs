using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

namespace PlayerRadio;

/// <summary>
/// The pause-menu button and page: an extra RADIO button in the column that holds the game's own
/// SETTINGS button, plus a dedicated page with the main controls. The button is cloned from
/// PauseMenuMainPage's SETTINGS button, so it keeps the game's style.
///
/// Without a LayoutGroup on the column, the new button is placed one step below the lowest button
/// of the column; with one, it goes in as a child and the layout places it. If the expected game
/// members are missing, the mod logs why the button is missing and the menu is left unchanged.
/// </summary>
internal static class RadioPauseMenu {
  internal const string ButtonName = "PlayerRadio_RadioButton";
  internal const string PageName = "PlayerRadio_RadioPage";

  private static bool _dumped;

  internal static void Install(PauseMenuMainPage main) {
    if (main == null || !Plugin.PauseMenuPage.Value) return;

    var handler = main.GetComponentInParent<UIPageHandler>();
    var settingsButton = AccessTools.Field(typeof(PauseMenuMainPage), "m_settingsButton")
        ?.GetValue(main) as Button;
    if (handler == null || settingsButton == null || main.transform.parent == null) {
      Plugin.Log.LogWarning("Pause menu: " + (handler == null ? "page handler"
          : (settingsButton == null ? "PauseMenuMainPage.m_settingsButton" : "page parent"))
          + " not found (game update?). No RADIO button; hotkeys still work.");
      return;
    }

    // Already installed: the page lives next to the main page.
    if (main.transform.parent.Find(PageName) != null) return;

    var column = settingsButton.transform.parent;
    var radio = CloneButton(settingsButton.gameObject, column, ButtonName, "RADIO");
    // Placed right after SETTINGS in the sibling order, so a LayoutGroup on the column puts RADIO
    // directly below it. The automatic path below positions it explicitly anyway.
    radio.transform.SetSiblingIndex(settingsButton.transform.GetSiblingIndex() + 1);
    var above = PlaceButton(radio, settingsButton, column);
    LinkNavigation(radio, above);

    var page = RadioPausePage.Create(handler, main, settingsButton);
    radio.onClick.AddListener(page.Open);

    var gui = GUIManager.instance;
    // Without a GUIManager the page still opens from the button, but it is not hooked to the pause
    // action.
    if (gui != null) page.HookPauseAction(gui);

    Plugin.Log.LogInfo("Pause menu: RADIO button and page added (button at "
        + ((RectTransform)radio.transform).anchoredPosition + ", under '" + column.name + "').");

    // The flag is static, so the dump happens once per process even if the menu is rebuilt.
    if (Plugin.DumpPauseMenu.Value && !_dumped) {
      _dumped = true;
      DumpHierarchy(handler.transform);
    }
  }

  /// <summary>Duplicates a button (image, border, scaling and colours of the game's style intact).</summary>
  internal static Button CloneButton(GameObject template, Transform parent, string name, string label) {
    var go = UnityEngine.Object.Instantiate(template, parent, false);
    go.name = name;
    StripLocalization(go);
    var button = go.GetComponent<Button>();
    // Drop anything wired on the template - our caller adds its own listener.
    button.onClick = new Button.ButtonClickedEvent();
    // Automatic navigation until the caller links it explicitly.
    button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
    SetLabel(go, label);
    return button;
  }

  /// <summary>Localisation breaks cloned labels: LocalizedText would overwrite the new caption.</summary>
  internal static void StripLocalization(GameObject go) {
    // DestroyImmediate removes the components right away rather than at the end of the frame, so
    // they are gone before the caption is set.
    foreach (var l in go.GetComponentsInChildren<LocalizedText>(true)) UnityEngine.Object.DestroyImmediate(l);
  }

  /// <summary>The button's visible caption - the first TMP_Text child.</summary>
  internal static void SetLabel(GameObject go, string label) {
    var text = go.GetComponentInChildren<TMP_Text>(true);
    if (text != null) text.text = label;
  }

  /// <summary>
  /// Positions the new button and returns the button above it, for the navigation chain. Config
  /// "x,y" (including 0,0) pins it explicitly; otherwise a vertical column is extended one step
  /// below its lowest button - from the spacing of the existing buttons - and with a
  /// LayoutGroup the button is left to the layout.
  /// </summary>
  private static Button PlaceButton(Button radio, Button settings, Transform column) {
    var radioRect = (RectTransform)radio.transform;
    var settingsRect = (RectTransform)settings.transform;

    var pos = Plugin.PauseMenuButtonPosition.Value?.Trim();
    if (!string.IsNullOrEmpty(pos)) {
      var parts = pos.Split(',');
      // Needs exactly two parts. Invariant culture means "1.5,-20" parses the same on every
      // locale, and the comma always separates x from y.
      if (parts.Length == 2
          && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
          && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) {
        radioRect.anchoredPosition = new Vector2(x, y);
        // A pinned position says nothing about the column, so SETTINGS stands in as the button
        // above.
        return settings;
      }
      Plugin.Log.LogWarning("PauseMenuButtonPosition '" + pos + "' is not x,y - placing the RADIO button automatically.");
    }

    if (column.GetComponent<LayoutGroup>() != null) return settings;

    // The game's column: same X and anchors as SETTINGS.
    var siblings = new List<Button>();
    foreach (Transform t in column) {
      // The new button and hidden buttons must not count towards the spacing or the lowest
      // position.
      if (t == radio.transform || !t.gameObject.activeSelf) continue;
      var b = t.GetComponent<Button>();
      if (b == null) continue;
      // A 5-unit tolerance on X plus matching anchorMin keeps out elements that are not part of
      // this column.
      if (t is RectTransform r
          && Mathf.Abs(r.anchoredPosition.x - settingsRect.anchoredPosition.x) <= 5f
          && r.anchorMin == settingsRect.anchorMin) siblings.Add(b);
    }
    // SETTINGS is always in the list, so it is never empty and the last index below is valid.
    if (!siblings.Contains(settings)) siblings.Add(settings);
    siblings.Sort((a, b) => ((RectTransform)b.transform).anchoredPosition.y.CompareTo(
        ((RectTransform)a.transform).anchoredPosition.y));   // top to bottom

    float step = 0f;
    for (int i = 1; i < siblings.Count; i++) {
      float gap = ((RectTransform)siblings[i - 1].transform).anchoredPosition.y
          - ((RectTransform)siblings[i].transform).anchoredPosition.y;
      // Gaps of 1 or less count as the same row and are ignored. For buttons at y = 100, 40 and
      // -20 the step is 60, so RADIO lands at y = -80.
      if (gap > 1f && (step == 0f || gap < step)) step = gap;   // the tightest gap is the step
    }
    // For example, a 50-high SETTINGS gives a step of 50 * 1.15 + 4 = 61.5.
    if (step <= 0f) step = settingsRect.rect.height * 1.15f + 4f;   // one child: fall back on its size

    var lowest = ((RectTransform)siblings[siblings.Count - 1].transform).anchoredPosition;
    radioRect.anchoredPosition = new Vector2(lowest.x, lowest.y - step);
    Plugin.Verbose("Pause menu column: " + string.Join(", ", siblings.Select(b =>
        b.name + "@" + ((RectTransform)b.transform).anchoredPosition)) + "; step " + step);
    return siblings[siblings.Count - 1];
  }

  /// <summary>
  /// Hooks the new button into the column's controller navigation: reachable with down from "above"
  /// and back with up. A column without explicit navigation just gets automatic navigation.
  /// </summary>
  private static void LinkNavigation(Button radio, Button above) {
    var nav = above.navigation;
    if (nav.mode != Navigation.Mode.Explicit) {
      radio.navigation = new Navigation { mode = Navigation.Mode.Automatic };
      return;
    }
    var below = nav.selectOnDown;
    radio.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = above, selectOnDown = below };
    // Navigation is a struct, so it is changed on a copy and assigned back. Without the assignment
    // the link would be lost.
    nav.selectOnDown = radio;
    above.navigation = nav;
    if (below != null) {
      var n = below.navigation;
      // Only rewire the lower button's "up" if it pointed back at "above". Any other explicit
      // chain is left alone.
      if (n.mode == Navigation.Mode.Explicit && n.selectOnUp == above) {
        n.selectOnUp = radio;
        below.navigation = n;
      }
    }
  }

  /// <summary>
  /// Logs the pause menu's hierarchy with its layout components. Only runs once.
  /// </summary>
  private static void DumpHierarchy(Transform root) {
    try {
      var sb = new StringBuilder();
      sb.AppendLine("Pause menu hierarchy (PlayerRadio 0.2.3; turn off Debug.DumpPauseMenuHierarchy to stop):");
      int nodes = 0;
      Dump(root, 0, sb, ref nodes);
      Plugin.Log.LogInfo(sb.ToString());
    } catch (Exception e) {
      Plugin.Log.LogWarning("Pause menu dump failed: " + e.Message);
    }
  }

  private static void Dump(Transform t, int depth, StringBuilder sb, ref int nodes) {
    // The counter goes up before the check, so at most 800 nodes are written, down to depth 12.
    if (++nodes > 800 || depth > 12) return;   // a runaway hierarchy

    sb.Append(' ', depth * 2).Append(t.name);
    if (!t.gameObject.activeSelf) sb.Append(" [inactive]");

    if (t is RectTransform r) sb.Append($"  pos={r.anchoredPosition} size={r.sizeDelta} anchors={r.anchorMin}-{r.anchorMax} pivot={r.pivot}");

    var comps = t.GetComponents<Component>().Where(c => c != null && !(c is Transform))
                 .Select(c => c.GetType().Name);
    sb.Append("  {" + string.Join(", ", comps) + "}");

    var text = t.GetComponent<TMP_Text>();
    if (text != null) sb.Append("  text=\"" + Util.Trunc((text.text ?? "").Replace('\n', ' '), 40) + "\"");
    var sel = t.GetComponent<Selectable>();
    if (sel != null) sb.Append("  nav=" + sel.navigation.mode);
    sb.Append('\n');

    // The page's own line is written, but its children are not.
    if (t.name == PageName) { sb.Append(' ', depth * 2 + 2).Append("(Player Radio page contents skipped)\n"); return; }
    foreach (Transform child in t) Dump(child, depth + 1, sb, ref nodes);
  }
}
