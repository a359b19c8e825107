/*
 * BepInEx entry point that starts logging and binds config on Awake. It then routes the server
 * addon's settings to the host config, applies the Harmony patches, and registers the client and
 * server addons with SSMP. A failed registration is logged instead of thrown. Patching scans this
 * assembly and patches each class marked with HarmonyPatch separately. A class that throws is
 * logged and counted, and the others are still applied.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EnemySyncRevamped.Client;
using EnemySyncRevamped.Protocol;
using HarmonyLib;
using SSMP.Api.Client;
using SSMP.Api.Server;

namespace EnemySyncRevamped;

[BepInPlugin(Guid, "Enemy Sync Revamped", ClientAddon.AddonVersion)]
[BepInDependency("ssmp")]
[BepInIncompatibility("ixdeza.enemysync.ssmp")]
public class EnemySyncRevampedPlugin : BaseUnityPlugin
{
    public const string Guid = "quarotix.enemysyncrevamped";

    private void Awake()
    {
        Log.Init(Logger);
        ModConfig.Bind(Config);

        // This replaces the default provider, which builds a fresh SyncSettings on each call,
        // before the server addon is registered.
        ServerAddon.SettingsProvider = ModConfig.HostSettings;

        ApplyPatches();

        try
        {
            ClientAddon.RegisterAddon(new ClientAddon());
            ServerAddon.RegisterAddon(new ServerAddon());
            Logger.LogInfo($"Enemy sync {ClientAddon.AddonVersion} registered with SSMP");
        }
        catch (Exception exception)
        {
            Logger.LogError($"Could not register with SSMP: {exception}");
        }
    }

    private void ApplyPatches()
    {
        Harmony harmony = new(Guid);
        int applied = 0;
        int failed = 0;

        foreach (Type type in typeof(EnemySyncRevampedPlugin).Assembly.GetTypes())
        {
            // With inherit set to false, only types that carry the attribute themselves are
            // patched.
            if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                continue;

            try
            {
                harmony.CreateClassProcessor(type).Patch();
                applied++;
            }
            catch (Exception exception)
            {
                failed++;
                Logger.LogError($"Patch {type.Name} failed: {exception}");
            }
        }

        // For example, 5 classes with 1 throwing gives the warning "4 patches applied, 1 failed".
        if (failed > 0)
        {
            Logger.LogWarning($"{applied} patches applied, {failed} failed (see errors above)");
            return;
        }

        Logger.LogInfo($"{applied} patches applied");
    }
}
