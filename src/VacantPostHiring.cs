/*
 * Finds companies that own a room whose preset name is "ControlRoom" and gives each such company
 * with no filled jobs one hire from a pool of job-free citizens. Run gathers three things in
 * order. First come the companies, deduplicated and sorted by companyID. Next comes a set of human
 * IDs to leave out: the current murderer, the current victim and the previous murderers. Last come
 * the candidates, which are living citizens still in the world, not in that set, with no job or an
 * employer-less "Unemployed" job, sorted by humanID. Companies are then handled in ascending ID
 * order, and each successful hire takes the front of the shared pool list and removes it, so one
 * citizen is not placed twice in a run. Nearly every game-object read sits in its own try/catch
 * that logs through LogThrew and then skips, falls back or returns empty, so one failing read does
 * not end the whole pass.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ControlRoomFix
{
    /// <summary>
    /// Holds no fields; all state lives in locals of Run, and the candidate list is passed by
    /// reference so that removals made while hiring for one company are seen by the next.
    /// </summary>
    internal static class VacantPostHiring
    {
        /// <summary>
        /// The excluded set must be built before CollectCandidates, which filters on it. The three
        /// counters from CollectCompanies are used only in the summary log line.
        /// </summary>
        internal static void Run()
        {
            List<Company> companies = CollectCompanies(out int controlRooms, out int addressNull,
                out int companyNull);

            HashSet<int> excluded = CollectExcludedHumanIds(out string murdererId, out string victimId,
                out int previousCount);

            List<Citizen> pool = CollectCandidates(excluded);

            Plugin.LogSource.LogInfo($"[hire] murderer={murdererId} victim={victimId} " +
                $"previousMurderers={previousCount} pool={pool.Count}" +
                $"|controlRooms={controlRooms}|addressNull={addressNull}" +
                $"|companyNull={companyNull}");

            // Counts companies for which TryHireForCompany returned true. A throw from it is
            // logged, the company counts as not hired, and the loop moves on to the next company.
            int hired = 0;
            for (int c = 0; c < companies.Count; c++)
            {
                try
                {
                    if (TryHireForCompany(companies[c], pool))
                    {
                        hired++;
                    }
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                }
            }
            Plugin.LogSource.LogInfo($"[hire] hired {hired} of {companies.Count} companies");
        }

        /// <summary>
        /// Walks city.roomDictionary with a manual enumerator so that MoveNext and each property
        /// read can fail on their own. An empty list comes back if the city instance, the
        /// dictionary or the enumerator can't be obtained.
        /// </summary>
        private static List<Company> CollectCompanies(out int controlRooms, out int addressNull,
            out int companyNull)
        {
            controlRooms = 0;
            addressNull = 0;
            companyNull = 0;

            // Keying by companyID both drops companies reached through several control rooms and
            // gives ascending-ID order. Example: control rooms belonging to companies 7, 3 and 7
            // yield [3, 7] with controlRooms=3.
            SortedDictionary<int, Company> sorted = new SortedDictionary<int, Company>();

            CityData city = null;
            try
            {
                city = CityData.Instance;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return new List<Company>();
            }
            if (city == null)
            {
                return new List<Company>();
            }

            Il2CppSystem.Collections.Generic.Dictionary<int, NewRoom> roomDictionary = null;
            try
            {
                roomDictionary = city.roomDictionary;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return new List<Company>();
            }
            if (roomDictionary == null)
            {
                return new List<Company>();
            }

            Il2CppSystem.Collections.Generic.Dictionary<int, NewRoom>.Enumerator enumerator =
                null;
            try
            {
                enumerator = roomDictionary.GetEnumerator();
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return new List<Company>();
            }

            // A throw from MoveNext ends the scan but keeps the companies gathered so far, which
            // are still sorted and returned below.
            while (true)
            {
                bool advanced;
                try
                {
                    advanced = enumerator.MoveNext();
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                    break;
                }
                if (!advanced)
                {
                    break;
                }

                // This outer try covers reads without their own guard, such as enumerator.Current,
                // so one bad entry only skips that room.
                try
                {
                    NewRoom room = enumerator.Current.Value;
                    if (room == null)
                    {
                        continue;
                    }

                    RoomConfiguration preset = null;
                    try
                    {
                        preset = room.preset;
                    }
                    catch (Exception ex)
                    {
                        LogThrew(ex);
                        continue;
                    }
                    if (preset == null)
                    {
                        continue;
                    }

                    string presetName;
                    try
                    {
                        presetName = ControlRoomScanner.PresetName(preset);
                    }
                    catch (Exception ex)
                    {
                        LogThrew(ex);
                        continue;
                    }
                    if (presetName != "ControlRoom")
                    {
                        continue;
                    }
                    // Counted before the address and company checks, so controlRooms can exceed
                    // the number of companies returned; addressNull and companyNull record where
                    // the rest dropped out.
                    controlRooms++;

                    NewAddress address = null;
                    try
                    {
                        // TryCast gives null when gameLocation is not a NewAddress, and that case
                        // is counted in addressNull just like a missing gameLocation.
                        address = room.gameLocation != null
                            ? room.gameLocation.TryCast<NewAddress>() : null;
                    }
                    catch (Exception ex)
                    {
                        LogThrew(ex);
                        continue;
                    }
                    if (address == null)
                    {
                        addressNull++;
                        continue;
                    }

                    Company company = null;
                    try
                    {
                        company = address.company;
                    }
                    catch (Exception ex)
                    {
                        LogThrew(ex);
                        continue;
                    }
                    if (company == null)
                    {
                        companyNull++;
                        continue;
                    }

                    int id;
                    try
                    {
                        id = company.companyID;
                    }
                    catch (Exception ex)
                    {
                        LogThrew(ex);
                        continue;
                    }
                    // When several rooms lead to the same companyID, the first company object met
                    // is kept.
                    if (!sorted.ContainsKey(id))
                    {
                        sorted[id] = company;
                    }
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                }
            }

            List<Company> ordered = new List<Company>();
            foreach (KeyValuePair<int, Company> entry in sorted)
            {
                ordered.Add(entry.Value);
            }
            return ordered;
        }

        /// <summary>
        /// Reads MurderController.Instance. The out strings exist only for the log and default to
        /// the text "null". With no controller the set is empty and nobody is excluded. A failed
        /// read of the murderer or victim leaves it null, and TryExclude then skips it.
        /// </summary>
        private static HashSet<int> CollectExcludedHumanIds(out string murdererId,
            out string victimId, out int previousCount)
        {
            murdererId = "null";
            victimId = "null";
            previousCount = 0;
            HashSet<int> excluded = new HashSet<int>();

            MurderController controller = null;
            try
            {
                controller = MurderController.Instance;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return excluded;
            }
            if (controller == null)
            {
                return excluded;
            }

            Human murderer = null;
            try
            {
                murderer = controller.currentMurderer;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
            }
            TryExclude(murderer, excluded, out murdererId);

            Human victim = null;
            try
            {
                victim = controller.currentVictim;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
            }
            TryExclude(victim, excluded, out victimId);

            // previousCount reports the list's Count, which includes null entries and failed
            // reads, so it can be larger than the number of IDs actually added.
            Il2CppSystem.Collections.Generic.List<Human> previous = null;
            try
            {
                previous = controller.previousMurderers;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
            }
            if (previous == null)
            {
                return excluded;
            }
            try
            {
                previousCount = previous.Count;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                previousCount = 0;
                return excluded;
            }
            for (int p = 0; p < previousCount; p++)
            {
                Human entry = null;
                try
                {
                    entry = previous[p];
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                    continue;
                }
                TryExclude(entry, excluded, out _);
            }
            return excluded;
        }

        /// <summary>
        /// loggedId stays "null" when the human is null or humanID throws. HashSet.Add ignores
        /// repeats, so the same human appearing as victim and in previousMurderers adds one ID.
        /// </summary>
        private static void TryExclude(Human human, HashSet<int> excluded, out string loggedId)
        {
            loggedId = "null";
            if (human == null)
            {
                return;
            }
            try
            {
                int id = human.humanID;
                excluded.Add(id);
                loggedId = id.ToString();
            }
            catch (Exception ex)
            {
                LogThrew(ex);
            }
        }

        /// <summary>
        /// Builds the hiring pool from city.citizenDirectory. A citizen is skipped if any required
        /// read throws, so a failed read never lets an unchecked citizen through.
        /// </summary>
        private static List<Citizen> CollectCandidates(HashSet<int> excludedIds)
        {
            List<KeyValuePair<int, Citizen>> pairs =
                new List<KeyValuePair<int, Citizen>>();

            CityData city = null;
            try
            {
                city = CityData.Instance;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return new List<Citizen>();
            }
            if (city == null)
            {
                return new List<Citizen>();
            }

            Il2CppSystem.Collections.Generic.List<Citizen> directory = null;
            try
            {
                directory = city.citizenDirectory;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return new List<Citizen>();
            }
            if (directory == null)
            {
                return new List<Citizen>();
            }

            int directoryCount;
            try
            {
                directoryCount = directory.Count;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return new List<Citizen>();
            }

            for (int t = 0; t < directoryCount; t++)
            {
                Citizen citizen = null;
                try
                {
                    citizen = directory[t];
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                    continue;
                }
                if (citizen == null)
                {
                    continue;
                }

                bool isDead;
                try
                {
                    isDead = citizen.isDead;
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                    continue;
                }
                if (isDead)
                {
                    continue;
                }

                bool removed;
                try
                {
                    removed = citizen.removedFromWorld;
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                    continue;
                }
                if (removed)
                {
                    continue;
                }

                int id;
                try
                {
                    id = citizen.humanID;
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                    continue;
                }
                // A missing controller gives an empty excludedIds set, so no one is filtered out
                // here in that case.
                if (excludedIds.Contains(id))
                {
                    continue;
                }

                Occupation job = null;
                try
                {
                    job = citizen.job;
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                    continue;
                }
                // A citizen with a null job is kept. One with a job object is kept only if it has
                // no employer and its preset name is exactly "Unemployed". The "null" and "FAILED"
                // markers from ReadOccupationPresetName don't equal that string, so such citizens
                // are dropped.
                if (job != null)
                {
                    Company employer = null;
                    try
                    {
                        employer = job.employer;
                    }
                    catch (Exception ex)
                    {
                        LogThrew(ex);
                        continue;
                    }
                    if (employer != null
                        || ReadOccupationPresetName(job) != "Unemployed")
                    {
                        continue;
                    }
                }

                pairs.Add(new KeyValuePair<int, Citizen>(id, citizen));
            }

            // Sorting by humanID makes the pick order independent of directory order. Example: IDs
            // 42, 5 and 17 become 5, 17, 42, so citizen 5 is offered to the lowest-ID company
            // first.
            pairs.Sort(delegate(KeyValuePair<int, Citizen> left, KeyValuePair<int, Citizen> right)
            {
                return left.Key.CompareTo(right.Key);
            });

            List<Citizen> ordered = new List<Citizen>(pairs.Count);
            for (int s = 0; s < pairs.Count; s++)
            {
                ordered.Add(pairs[s].Value);
            }
            return ordered;
        }

        /// <summary>
        /// Makes at most one hire per company and only for companies reporting zero filled jobs.
        /// Returns true only once SetJob has returned without throwing; the work after that only
        /// builds the log line and cannot turn the result to false.
        /// </summary>
        private static bool TryHireForCompany(Company company, List<Citizen> pool)
        {
            string companyName;
            try
            {
                // The "FAILED" name is only used in log text. A failed companyID read, by
                // contrast, abandons the company.
                companyName = company.name != null ? company.name : "";
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                companyName = "FAILED";
            }

            int companyId;
            try
            {
                companyId = company.companyID;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return false;
            }

            int filled;
            try
            {
                filled = company.GetNumberOfFilledJobs();
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return false;
            }
            // A company with even one filled job is left alone, so a company already staffed by an
            // earlier run is not hired for again.
            if (filled > 0)
            {
                Plugin.LogSource.LogInfo($"[hire] skip company={companyName} id={companyId} "
                    + $"filled={filled}");
                return false;
            }

            Occupation post = FindVacantPost(company);
            if (post == null)
            {
                Plugin.LogSource.LogInfo($"[hire] skip company={companyName} id={companyId} "
                    + "reason=no-vacant-post");
                return false;
            }

            // The pool is checked only after a vacant post is found, so the log can tell
            // "no-vacant-post" apart from "no-candidate".
            if (pool.Count == 0)
            {
                Plugin.LogSource.LogInfo($"[hire] skip company={companyName} id={companyId} "
                    + "reason=no-candidate");
                return false;
            }

            // The front of the pool is the lowest remaining humanID. It is removed only after
            // SetJob succeeds, so if SetJob throws, the same citizen stays first and is offered to
            // the next company.
            Citizen citizen = pool[0];
            try
            {
                citizen.SetJob(post);
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return false;
            }
            pool.RemoveAt(0);

            // From here on every value is read back just for the log. citizen.job and
            // post.employee show whether both sides of the link were set, and each failed read
            // becomes "FAILED" without touching the return value.
            string postName = ReadOccupationPresetName(post);
            string humanId;
            try
            {
                humanId = citizen.humanID.ToString();
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                humanId = "FAILED";
            }
            string humanName;
            try
            {
                // GetCitizenName is called twice, once for the null test and once for the value.
                humanName = citizen.GetCitizenName() != null
                    ? citizen.GetCitizenName() : "";
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                humanName = "FAILED";
            }
            string jobName = "null";
            Occupation assigned = null;
            try
            {
                assigned = citizen.job;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                jobName = "FAILED";
            }
            if (assigned != null)
            {
                try
                {
                    jobName = assigned.name != null ? assigned.name : "";
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                    jobName = "FAILED";
                }
            }
            string employeeId = "null";
            Human employee = null;
            try
            {
                employee = post.employee;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                employeeId = "FAILED";
            }
            if (employee != null)
            {
                try
                {
                    employeeId = employee.humanID.ToString();
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                    employeeId = "FAILED";
                }
            }
            Plugin.LogSource.LogInfo($"[hire] company={companyName} id={companyId} "
                + $"post={postName} human={humanId} {humanName} job={jobName} "
                + $"employee={employeeId}");
            return true;
        }

        /// <summary>
        /// Scans companyRoster for posts with no employee. It returns the first vacant post whose
        /// preset name is "SecurityGuardDesk" as soon as it is found. Otherwise it returns the
        /// first vacant post in roster order, or null when none is vacant or the roster can't be
        /// read. Example: [filled, vacant X, vacant SecurityGuardDesk] gives the third entry;
        /// without the third, it gives the second.
        /// </summary>
        private static Occupation FindVacantPost(Company company)
        {
            Il2CppSystem.Collections.Generic.List<Occupation> roster = null;
            try
            {
                roster = company.companyRoster;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return null;
            }
            if (roster == null)
            {
                return null;
            }

            int rosterCount;
            try
            {
                rosterCount = roster.Count;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return null;
            }

            Occupation fallback = null;
            for (int r = 0; r < rosterCount; r++)
            {
                Occupation post = null;
                try
                {
                    // A post that can't be read, or whose employee can't be read, is skipped
                    // rather than treated as vacant.
                    post = roster[r];
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                    continue;
                }
                if (post == null)
                {
                    continue;
                }

                Human employee = null;
                try
                {
                    employee = post.employee;
                }
                catch (Exception ex)
                {
                    LogThrew(ex);
                    continue;
                }
                if (employee != null)
                {
                    continue;
                }

                if (ReadOccupationPresetName(post) == "SecurityGuardDesk")
                {
                    return post;
                }
                // Only the first vacant non-desk post is remembered, so the fallback keeps roster
                // order even when later vacant posts exist.
                if (fallback == null)
                {
                    fallback = post;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Returns the preset's name, the text "null" when the preset or its name is missing, or
        /// "FAILED" when a read throws. Callers compare the result with exact strings, so these
        /// markers never match "Unemployed" or "SecurityGuardDesk".
        /// </summary>
        private static string ReadOccupationPresetName(Occupation post)
        {
            OccupationPreset preset = null;
            try
            {
                preset = post.preset;
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return "FAILED";
            }
            if (preset == null)
            {
                return "null";
            }
            try
            {
                return preset.name != null ? preset.name : "null";
            }
            catch (Exception ex)
            {
                LogThrew(ex);
                return "FAILED";
            }
        }

        /// <summary>
        /// Writes the exception's type name and message at info level with the "[hire]" prefix.
        /// Each part is read inside its own empty catch, so logging never throws in turn; a part
        /// that can't be read is logged as an empty string.
        /// </summary>
        private static void LogThrew(Exception exception)
        {
            string name = "";
            string message = "";
            try
            {
                name = exception.GetType().Name;
            }
            catch
            {
            }
            try
            {
                message = exception.Message != null ? exception.Message : "";
            }
            catch
            {
            }
            Plugin.LogSource.LogInfo($"[hire] threw: {name} {message}");
        }
    }
}
