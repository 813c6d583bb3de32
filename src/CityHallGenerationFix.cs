/*
 * Before citizen creation starts, the prefix (when its toggle is on) counts the addresses whose
 * building preset and address company preset are both named CityHall, ignoring case. It then
 * raises that company preset's minimum and maximum counts to at least that number. The starting
 * limits are stored in static fields tied to one preset object, so repeated calls compare against
 * the first values seen rather than already-raised ones. LogResult walks the same address
 * directory and reports OK or BROKEN, depending on whether every eligible address has a CityHall
 * company assigned.
 */
using HarmonyLib;

namespace ControlRoomFix
{
  [HarmonyPatch(typeof(CitizenCreator), nameof(CitizenCreator.StartLoading))]
  internal static class CitizenGenerationPatch
  {
    [HarmonyPrefix]
    private static void Prefix()
    {
      // Returning here leaves the preset limits untouched when the toggle is off.
      if (!Plugin.EnableCityHallGenerationFix.Value)
        return;

      // Exceptions from Apply are logged instead of propagated, and a void prefix never skips the
      // original, so StartLoading still runs.
      try
      {
        CityHallGenerationFix.Apply();
      }
      catch (System.Exception exception)
      {
        Plugin.LogSource.LogError(
          $"Could not prepare duplicate City Hall generation: {exception}"
        );
      }
    }
  }

  internal static class CityHallGenerationFix
  {
    private const string CityHallName = "CityHall";
    private static CompanyPreset rememberedPreset;
    private static int originalMinimum;
    private static int originalMaximum;

    internal static void Apply()
    {
      CityData cityData = CityData.Instance;
      // The null-conditional covers both a missing CityData instance and an address directory that
      // is not yet built.
      if (cityData?.addressDirectory == null)
      {
        Plugin.LogSource.LogWarning(
          "City Hall generation fix skipped because addresses are not ready."
        );
        return;
      }

      CompanyPreset cityHallPreset = null;
      int eligibleAddresses = 0;
      for (int index = 0; index < cityData.addressDirectory.Count; index++)
      {
        NewAddress address = cityData.addressDirectory[index];
        if (!IsCityHallCompanyAddress(address))
          continue;

        eligibleAddresses++;
        // Only the first matching address's company preset is kept, but the count includes every
        // address with any CityHall-named company preset, even a different object.
        if (cityHallPreset == null)
          cityHallPreset = address.addressPreset.company;
      }

      if (cityHallPreset == null || eligibleAddresses == 0)
      {
        Plugin.LogSource.LogInfo(
          "City Hall generation fix found no eligible City Hall company addresses."
        );
        return;
      }

      // This must run before the targets are computed. For a preset already seen, the stored
      // originals stay those of the first call, so a second run still starts from 1..1 rather than
      // from the raised 3..3.
      RememberOriginalLimits(cityHallPreset);
      // Limits only ever grow: with original 1..1 and 3 eligible addresses the result is 3..3,
      // while original 2..5 with 3 addresses becomes 3..5.
      int targetMinimum = System.Math.Max(originalMinimum, eligibleAddresses);
      int targetMaximum = System.Math.Max(originalMaximum, eligibleAddresses);
      cityHallPreset.minimumNumber = targetMinimum;
      cityHallPreset.maximumNumber = targetMaximum;

      Plugin.LogSource.LogInfo(
        $"City Hall generation fix found {eligibleAddresses} eligible addresses; " +
        $"'{ControlRoomScanner.PresetName(cityHallPreset)}' company limits " +
        $"changed from {originalMinimum}..{originalMaximum} " +
        $"to {targetMinimum}..{targetMaximum}."
      );
    }

    /// <summary>
    /// Reports three counts: distinct CityHall buildings (eligible or not), eligible addresses, and
    /// eligible addresses whose assigned company has a CityHall-named preset.
    /// </summary>
    internal static void LogResult()
    {
      CityData cityData = CityData.Instance;
      if (cityData?.addressDirectory == null)
        return;

      System.Collections.Generic.HashSet<int> buildingIDs =
        new System.Collections.Generic.HashSet<int>();
      int eligibleAddresses = 0;
      int assignedCompanies = 0;
      for (int index = 0; index < cityData.addressDirectory.Count; index++)
      {
        NewAddress address = cityData.addressDirectory[index];
        if (
          address?.building?.preset != null
          && ControlRoomScanner
            .PresetName(address.building.preset)
            .Equals(CityHallName, System.StringComparison.OrdinalIgnoreCase)
        )
        {
          // The set keys on buildingID, so a building with several addresses is counted once.
          buildingIDs.Add(address.building.buildingID);
        }

        if (!IsCityHallCompanyAddress(address))
          continue;

        eligibleAddresses++;
        Company company = address.company;
        if (
          company?.preset != null
          && ControlRoomScanner
            .PresetName(company.preset)
            .Equals(CityHallName, System.StringComparison.OrdinalIgnoreCase)
        )
        {
          assignedCompanies++;
        }
      }

      // Zero eligible addresses counts as BROKEN; for example, 3 eligible with 2 assigned is
      // BROKEN, and 3 with 3 is OK.
      string result =
        eligibleAddresses > 0 && assignedCompanies == eligibleAddresses
          ? "OK"
          : "BROKEN";
      Plugin.LogSource.LogInfo(
        $"[{result}] City Hall generation: "
          + $"buildings={buildingIDs.Count}, "
          + $"eligibleCompanyAddresses={eligibleAddresses}, "
          + $"assignedCompanies={assignedCompanies}."
      );
    }

    /// <summary>
    /// Every step is null-guarded, so a null address or a missing preset yields false instead of
    /// throwing.
    /// </summary>
    private static bool IsCityHallCompanyAddress(NewAddress address)
    {
      return address?.building?.preset != null
        && ControlRoomScanner
          .PresetName(address.building.preset)
          .Equals(CityHallName, System.StringComparison.OrdinalIgnoreCase)
        && address.addressPreset?.company != null
        && ControlRoomScanner
          .PresetName(address.addressPreset.company)
          .Equals(CityHallName, System.StringComparison.OrdinalIgnoreCase);
    }

    private static void RememberOriginalLimits(CompanyPreset preset)
    {
      // This is a reference comparison: the same preset returns early so raised limits are never
      // recorded as originals, while a different preset overwrites the stored pair.
      if (rememberedPreset == preset)
        return;

      rememberedPreset = preset;
      originalMinimum = preset.minimumNumber;
      originalMaximum = preset.maximumNumber;
    }
  }
}
