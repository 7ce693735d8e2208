/*
 * Lists every action of the game's Input System asset with its effective binding paths, then
 * checks the given hotkeys against those paths. While listing, it fills a map from control path to
 * the map/action names that use it, which the clash check reads afterwards, so the listing has to
 * finish first. A null asset only logs a warning, and any exception is caught and logged, so the
 * dump never throws to its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PlayerRadio
{
    // Logs the game's Input System bindings and warns about hotkeys that share a
    // control path with one of them.
    public static class Diagnostics
    {
        public static void DumpInputBindings(IEnumerable<Hotkey> ours, string when)
        {
            try
            {
                InputActionAsset asset = InputSystem.actions;
                if (asset == null)
                {
                    Plugin.Log.LogWarning("[Bindings/" + when + "] InputSystem.actions is null; cannot list game bindings.");
                    return;
                }

                // Keys compare case-insensitively, so a hotkey path that differs from a game
                // binding only in letter case still counts as a clash.
                Dictionary<string, List<string>> usersByPath = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                int total = 0;
                Plugin.Log.LogInfo("[Bindings/" + when + "] Game Input System bindings (asset '" + asset.name + "'):");
                foreach (InputActionMap map in asset.actionMaps)
                {
                    foreach (InputAction action in map.actions)
                    {
                        List<string> shown = new List<string>();
                        foreach (InputBinding binding in action.bindings)
                        {
                            // Composite parents have no control path and are skipped; their parts
                            // are listed with the part name in parentheses and count toward the
                            // total.
                            if (binding.isComposite) continue;
                            string path = binding.effectivePath;
                            if (string.IsNullOrEmpty(path)) continue;

                            string text = binding.isPartOfComposite ? path + "(" + binding.name + ")" : path;
                            if (!string.IsNullOrEmpty(binding.groups)) text = text + "[" + binding.groups + "]";
                            shown.Add(text);

                            if (!usersByPath.TryGetValue(path, out List<string> users))
                                usersByPath[path] = users = new List<string>();
                            users.Add(map.name + "/" + action.name);
                            total++;
                        }
                        Plugin.Log.LogInfo("  " + map.name + "/" + action.name + ": " + (shown.Count == 0 ? "(unbound)" : string.Join(", ", shown)));
                    }
                }
                Plugin.Log.LogInfo("[Bindings/" + when + "] " + total + " binding(s) listed.");

                foreach (Hotkey key in ours)
                {
                    // A hotkey with a null path is reported as having no clash; Distinct collapses
                    // an action that binds the same path more than once.
                    if (key.Path != null && usersByPath.TryGetValue(key.Path, out List<string> clashes))
                        Plugin.Log.LogWarning("Hotkey " + key.Name + " (" + key.Path + ") is ALSO bound in the game to: " +
                            string.Join(", ", clashes.Distinct()) + ". Change it in the config if that's a problem.");
                    else
                        Plugin.Log.LogInfo("Hotkey " + key.Name + " = " + key.Path + " (no clash with game bindings).");
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Binding dump failed: " + ex.Message); }
        }
    }
}
