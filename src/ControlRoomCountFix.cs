/*
 * Before a new city is generated, reads a comma-separated list of building preset names from
 * config. It then lifts both bounds of each matching loaded BuildingPreset's controlRoomRange to
 * at least 1. Errors are logged in the prefix so generation still proceeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ControlRoomFix
{
  [HarmonyLib.HarmonyPatch(
    typeof(CityConstructor),
    nameof(CityConstructor.GenerateNewCity)
  )]
  internal static class ControlRoomCountPatch
  {
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix()
    {
      try
      {
        ControlRoomCountFix.Apply();
      }
      catch (Exception exception)
      {
        Plugin.LogSource.LogError(
          $"Could not raise control room counts: {exception}"
        );
      }
    }
  }

  internal static class ControlRoomCountFix
  {
    internal static void Apply()
    {
      // Names are trimmed, blanks are dropped, and matching ignores case; for example, "Foo, ,bar"
      // yields {Foo, bar}.
      HashSet<string> targetBuildingNames = new HashSet<string>(
        Plugin
          .GuaranteedControlRoomBuildings.Value.Split(',')
          .Select(static name => name.Trim())
          .Where(static name => name.Length > 0),
        StringComparer.OrdinalIgnoreCase
      );
      if (targetBuildingNames.Count == 0)
        return;

      int updated = 0;
      // Unity's FindObjectsOfTypeAll also returns loaded assets that are not in a scene, which is
      // where presets live.
      foreach (BuildingPreset preset in
        Resources.FindObjectsOfTypeAll<BuildingPreset>()
      )
      {
        if (preset == null || !targetBuildingNames.Contains(preset.name))
          continue;

        Vector2 current = preset.controlRoomRange;
        // Only bounds below 1 change: a range of 0-2 becomes 1-2, while 1-3 is skipped and not
        // counted as updated.
        if (current.x >= 1f && current.y >= 1f)
          continue;

        preset.controlRoomRange = new Vector2(
          Mathf.Max(1f, current.x),
          Mathf.Max(1f, current.y)
        );
        updated++;
        Plugin.LogSource.LogInfo(
          $"Control rooms for {preset.name}: " +
          $"{current.x}-{current.y} -> " +
          $"{preset.controlRoomRange.x}-{preset.controlRoomRange.y}"
        );
      }

      Plugin.LogSource.LogInfo(
        $"Guaranteed control rooms: {updated} building types raised for " +
        "the new city"
      );
    }
  }
}
