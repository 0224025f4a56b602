/*
 * BepInEx entry point. On Load it sets up logging and config, registers the plugin's MonoBehaviour
 * types with Il2Cpp and applies Harmony patches. It also subscribes the marker pinger and tick
 * timer Start methods to expedition gameplay start. Once the game reports that all managers are
 * set up, Initialize builds a persistent GameObject carrying one of each component.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Netstat.Config;
using Netstat.Telemetry;
using Netstat.UI;
using UnityEngine;
using System;

namespace Netstat;
[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("io.takina.gtfo.Graphlib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BasePlugin
{
    public const string NAME = "Netstat";
    public const string GUID = "food.quarafen.gtfo.Netstat";
    public const string VERSION = "1.1.0";

    public event Action OnManagersSetup;

    private GameObject _netstatObj;

    public override void Load()
    {
        Logger.Setup();
        Logger.Info(@"Netstat [{0} @ {1}]", GUID, VERSION);

        Harmony h = new(GUID);

        // Config loads here, before later code reads ConfigMgr, such as Logger.Debug and
        // NetstatAPI.PingerType.
        ConfigMgr.Init();

        // Types must be registered with ClassInjector before AddComponent can create them in
        // Initialize.
        ClassInjector.RegisterTypeInIl2Cpp<UIManager>();
        ClassInjector.RegisterTypeInIl2Cpp<ChatPinger>();
        ClassInjector.RegisterTypeInIl2Cpp<MarkerPinger>();
        ClassInjector.RegisterTypeInIl2Cpp<SteamP2P>();
        ClassInjector.RegisterTypeInIl2Cpp<TickTimer>();
        ClassInjector.RegisterTypeInIl2Cpp<CuteBehaviour>();

        // The manager-setup event is given the event's delegate as it stands at this line.
        // Handlers added to OnManagersSetup later are not forwarded.
        OnManagersSetup += Initialize;
        Globals.Global.OnAllManagersSetup += OnManagersSetup;

        Logger.Info("Patching...");

        // MarkerPinger.Start and TickTimer.Start run each time expedition gameplay starts.
        RundownManager.OnExpeditionGameplayStarted += (Action)(MarkerPinger.Start);
        ApplyPatch<MarkerPinger>(h);
        ApplyPatch<ChatPinger>(h);
        ApplyPatch<SteamP2P>(h);
        RundownManager.OnExpeditionGameplayStarted += (Action)(TickTimer.Start);
        ApplyPatch<TickTimer>(h);

        Logger.Info("Finished Patching");
    }

    /// <summary>
    /// PatchAll(Type) applies the Harmony patch attributes declared on T.
    /// </summary>
    static void ApplyPatch<T>(Harmony h)
    {
        h.PatchAll(typeof(T));
    }

    void Initialize()
    {
        // Kept across scene loads, so the attached components live for the whole session.
        _netstatObj = new GameObject(GUID);
        GameObject.DontDestroyOnLoad(_netstatObj);

        _netstatObj.AddComponent<ChatPinger>();
        _netstatObj.AddComponent<MarkerPinger>();
        _netstatObj.AddComponent<SteamP2P>();
        _netstatObj.AddComponent<TickTimer>();
        _netstatObj.AddComponent<UIManager>();
        _netstatObj.AddComponent<CuteBehaviour>();
    }

    /// <summary>
    /// Does no teardown and reports success.
    /// </summary>
    public override bool Unload()
    {
        return true;
    }
}
