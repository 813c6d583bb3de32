/*
 * Logs reflection details about a fixed set of game types and then attaches tracing postfixes to
 * methods whose names match a keyword list. DumpAndTrace runs the steps in order: CityConstructor
 * runtime state, a filtered member listing per type, then patch installation. Two case-insensitive
 * substring lists drive everything. InterestingNameParts filters what gets logged, and
 * AutoPatchNames chooses what gets patched. ParameterlessInteractableMethods applies the same name
 * filter to a furniture instance's methods for callers elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace ControlRoomFix;

internal static class VanillaInteractableApiProbe
{
    /// <summary>
    /// Substrings matched case-insensitively anywhere in a name or member description. They decide
    /// which members, properties and parameterless methods are reported.
    /// </summary>
    private static readonly string[] InterestingNameParts =
    {
        "Interactable",
        "Integrated",
        "SubObject",
        "LoadObject",
        "loadObject",
        "SpawnObject",
        "CreateFurniture",
        "AddFurniture",
        "Owner"
    };

    /// <summary>
    /// Substrings that select methods for tracing. Because matching is by substring, a name such as
    /// "CreateInteractablesForRoom" would be picked up by "CreateInteractables".
    /// </summary>
    private static readonly string[] AutoPatchNames =
    {
        "CreateInteractables",
        "SpawnObject",
        "AddFurniture",
        "LoadObjects",
        "loadObjects",
        "LoadInteractables",
        "CreateIntegratedInteractables",
        "SpawnInteractables",
        "SpawnIntegratedInteractables",
        "GenerateInteractables",
        "CreateSubObjects"
    };

    internal static void DumpAndTrace()
    {
        Plugin.LogSource.LogInfo("=== Vanilla interactable API probe ===");
        LogCityConstructorState();
        DumpType(typeof(FurnitureLocation));
        DumpType(typeof(FurnitureClusterLocation));
        DumpType(typeof(FurniturePreset));
        DumpType(typeof(NewRoom));
        DumpType(typeof(GenerationController));
        DumpType(typeof(CityConstructor));
        DumpType(typeof(InteriorCreator));
        DumpType(typeof(Interactable));
        PatchInterestingMethods();
        Plugin.LogSource.LogInfo("=== Vanilla interactable API probe complete ===");
    }

    /// <summary>
    /// With no instance it logs a single line and stops. Otherwise it logs three loading flags,
    /// then every public property whose name matches the interesting list.
    /// </summary>
    internal static void LogCityConstructorState()
    {
        CityConstructor constructor = CityConstructor.Instance;
        if (constructor == null)
        {
            Plugin.LogSource.LogInfo("[probe] CityConstructor.Instance is null.");
            return;
        }

        Plugin.LogSource.LogInfo("[probe] CityConstructor " +
            $"isLoaded={constructor.isLoaded}, " +
            $"loadingOperationActive={constructor.loadingOperationActive}, " +
            $"preSimActive={constructor.preSimActive}");
        DumpInstanceMembers(constructor, "CityConstructor.Instance");
    }

    /// <summary>
    /// Lazy iterator, so reflection runs only when the caller enumerates. It scans inherited and
    /// non-public instance methods. It skips property and event accessors (IsSpecialName), open
    /// generic methods, anything taking parameters and names outside the interesting list.
    /// Same-named methods are deduplicated by name, so only the first one reflection returns is
    /// yielded.
    /// </summary>
    internal static IEnumerable<MethodInfo> ParameterlessInteractableMethods(FurnitureLocation furniture)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (MethodInfo method in furniture.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (method == null || method.IsSpecialName || method.ContainsGenericParameters)
            {
                continue;
            }

            if (method.GetParameters().Length != 0 || !ContainsInterestingName(method.Name))
            {
                continue;
            }

            if (!seen.Add(method.Name))
            {
                continue;
            }

            yield return method;
        }
    }

    /// <summary>
    /// DeclaredOnly limits the listing to members the type itself declares. LogMembers filters on
    /// the whole description string, so "Void Foo(Interactable i)" is kept because of its parameter
    /// type even though "Foo" matches nothing.
    /// </summary>
    private static void DumpType(Type type)
    {
        MethodInfo[] methods = type.GetMethods(
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
            BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        FieldInfo[] fields = type.GetFields(
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
            BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        PropertyInfo[] properties = type.GetProperties(
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
            BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

        Plugin.LogSource.LogInfo($"[probe] type {type.Name}");
        LogMembers("method", methods.Select(DescribeMethod));
        LogMembers("field", fields.Select(field => $"{field.FieldType.Name} {field.Name}"));
        LogMembers("property", properties.Select(property => $"{property.PropertyType.Name} {property.Name}"));
    }

    /// <summary>
    /// Only public, non-indexed instance properties are read. Each getter failure is caught and
    /// logged separately so the remaining properties still print. Reflection wraps getter
    /// exceptions, so the logged message may be the generic invocation wrapper text.
    /// </summary>
    private static void DumpInstanceMembers(object instance, string label)
    {
        foreach (PropertyInfo property in instance.GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (property.GetIndexParameters().Length != 0 || !ContainsInterestingName(property.Name))
            {
                continue;
            }

            try
            {
                Plugin.LogSource.LogInfo($"[probe] {label}.{property.Name}={property.GetValue(instance)}");
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogWarning($"[probe] {label}.{property.Name} unreadable: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// This scan omits DeclaredOnly, so an inherited method can appear under several target types.
    /// The seen key uses the declaring type plus the full signature, so such a method is patched
    /// once while each overload gets its own patch.
    /// </summary>
    private static void PatchInterestingMethods()
    {
        Harmony harmony = new("alnotra.sod.controlroomfix.interactable-probe");
        Type[] targetTypes =
        {
            typeof(FurnitureLocation),
            typeof(FurnitureClusterLocation),
            typeof(NewRoom),
            typeof(GenerationController),
            typeof(CityConstructor),
            typeof(InteriorCreator)
        };

        var patched = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Type type in targetTypes)
        {
            foreach (MethodInfo method in type.GetMethods(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method == null || !ShouldAutoPatch(method.Name))
                {
                    continue;
                }

                string fullName = $"{method.DeclaringType?.FullName}.{method.Name}({FormatParameters(method)})";
                if (!seen.Add(fullName))
                {
                    continue;
                }

                // A method that cannot be patched is logged and skipped, and the final count
                // includes only successful patches.
                try
                {
                    harmony.Patch(
                        method,
                        postfix: new HarmonyMethod(typeof(InteractableCreationTrace), nameof(InteractableCreationTrace.Postfix)));
                    patched++;
                    Plugin.LogSource.LogInfo($"[probe] tracing {method.DeclaringType?.Name}.{method.Name}({FormatParameters(method)})");
                }
                catch (Exception ex)
                {
                    Plugin.LogSource.LogWarning($"[probe] could not trace {method.DeclaringType?.Name}.{method.Name}: {ex.Message}");
                }
            }
        }

        Plugin.LogSource.LogInfo($"[probe] installed {patched} vanilla method traces.");
    }

    /// <summary>
    /// Returns on the first matching substring, ignoring case. For example, "spawnobjectat" matches
    /// "SpawnObject".
    /// </summary>
    private static bool ShouldAutoPatch(string name)
    {
        for (var index = 0; index < AutoPatchNames.Length; index++)
        {
            if (name.IndexOf(AutoPatchNames[index], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsInterestingName(string name)
    {
        for (var index = 0; index < InterestingNameParts.Length; index++)
        {
            if (name.IndexOf(InterestingNameParts[index], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Entries are filtered against the interesting list and sorted ignoring case. The logged count
    /// is the number kept after filtering, not the number of members scanned.
    /// </summary>
    private static void LogMembers(string kind, IEnumerable<string> members)
    {
        var names = new List<string>();
        foreach (string member in members)
        {
            if (!ContainsInterestingName(member))
            {
                continue;
            }

            names.Add(member);
        }

        names.Sort(StringComparer.OrdinalIgnoreCase);
        Plugin.LogSource.LogInfo($"[probe]   {kind}s ({names.Count}): {JoinNames(names)}");
    }

    /// <summary>
    /// Produces "ReturnType Name(params)" using short type names, for example "Boolean
    /// SpawnObject(Int32 id)".
    /// </summary>
    private static string DescribeMethod(MethodInfo method)
    {
        return $"{method.ReturnType.Name} {method.Name}({FormatParameters(method)})";
    }

    /// <summary>
    /// Writes "Type name" pairs separated by ", ", for example "Int32 count, String label". A
    /// method with no parameters yields an empty string, so callers print "Foo()".
    /// </summary>
    private static string FormatParameters(MethodInfo method)
    {
        ParameterInfo[] parameters = method.GetParameters();
        var builder = new StringBuilder();
        for (var index = 0; index < parameters.Length; index++)
        {
            if (index > 0)
            {
                builder.Append(", ");
            }

            builder.Append(parameters[index].ParameterType.Name);
            builder.Append(' ');
            builder.Append(parameters[index].Name);
        }

        return builder.ToString();
    }

    private static string JoinNames(List<string> names)
    {
        if (names.Count == 0)
        {
            return "<none>";
        }

        var builder = new StringBuilder();
        for (var index = 0; index < names.Count; index++)
        {
            if (index > 0)
            {
                builder.Append("; ");
            }

            builder.Append(names[index]);
        }

        return builder.ToString();
    }
}
