/*
 * Replaces the cold status that the fog applies with another configurable status. It also
 * overrides the fog's advance speed, its wait before moving, its tint and its visibility offset.
 * The host's BepInEx config is copied into the Synced statics and sent to the other players as
 * Photon event 99, and clients overwrite their Synced statics from that event. The Harmony patches
 * read these shared statics on every call, so whatever the host last sent decides their behaviour.
 * Awake must bind the config entries before anything copies them into the Synced fields.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace FogPetrify
{
    [BepInPlugin(Id, "FogPetrify", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "com.github.LandaNia.FogPetrify";
        public static string Name => "FogPetrify";
        public static string Version => "1.0.0";

        /// <summary>
        /// Assigned in Awake; the null! initializer only silences nullability warnings, so the
        /// logger is usable only after Awake has run.
        /// </summary>
        internal static ManualLogSource Log { get; private set; } = null!;

        /// <summary>
        /// These entries stay null until Awake binds them, and ApplyLocalConfigToSynced
        /// dereferences them with '!', so it must never run before the binding is done.
        /// </summary>
        internal static ConfigEntry<bool>? Enabled { get; private set; }
        internal static ConfigEntry<CharacterAfflictions.STATUSTYPE>? EffectType { get; private set; }
        internal static ConfigEntry<bool>? RandomEffect { get; private set; }
        internal static ConfigEntry<int>? EffectPerSecond { get; private set; }
        internal static ConfigEntry<bool>? OnlyAffectFogCold { get; private set; }
        internal static ConfigEntry<int>? TimeBeforeMoving { get; private set; }
        internal static ConfigEntry<int>? FogSpeed { get; private set; }
        internal static ConfigEntry<float>? FogColorR { get; private set; }
        internal static ConfigEntry<float>? FogColorG { get; private set; }
        internal static ConfigEntry<float>? FogColorB { get; private set; }
        internal static ConfigEntry<float>? FogDistanceVisibilityOffset { get; private set; }

        /// <summary>
        /// The patches read these fields, not the config entries. Their initial values equal the
        /// config defaults, so the mod behaves with defaults until the local config is copied in or
        /// a host event arrives.
        /// </summary>
        internal static bool SyncedEnabled = true;
        internal static CharacterAfflictions.STATUSTYPE SyncedEffectType = CharacterAfflictions.STATUSTYPE.PreventHighAltitude;
        internal static bool SyncedRandomEffect = false;

        /// <summary>
        /// The host rolls this in OrbFogHandler.Start and sends it in payload slot 3.
        /// ApplyLocalConfigToSynced never changes it, and it is only used while SyncedRandomEffect
        /// is true.
        /// </summary>
        internal static CharacterAfflictions.STATUSTYPE CurrentRandomEffect = CharacterAfflictions.STATUSTYPE.PreventHighAltitude;

        internal static int SyncedEffectPerSecond = 5;
        internal static bool SyncedOnlyAffectFogCold = true;
        internal static int SyncedTimeBeforeMoving = 5;
        internal static int SyncedFogSpeed = 5;
        internal static float SyncedFogColorR = 0f;
        internal static float SyncedFogColorG = 0f;
        internal static float SyncedFogColorB = 0f;
        internal static float SyncedFogDistanceVisibilityOffset = 100f;

        /// <summary>
        /// The random roll picks from these seven statuses; Cold is not among them, so random mode
        /// never hands cold back to AddStatus as the replacement.
        /// </summary>
        internal static readonly CharacterAfflictions.STATUSTYPE[] RandomEffectPool = new[]
        {
            CharacterAfflictions.STATUSTYPE.Hunger,
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.PreventHighAltitude,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Spores,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Drowsy,
        };

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind(
                "FogPetrify",
                "Enabled",
                true,
                "Activa o desactiva todos los cambios de este mod. Si esta en false, la niebla se comporta 100% vanilla.");

            EffectType = Config.Bind(
                "FogPetrify",
                "1 - Effect Type",
                CharacterAfflictions.STATUSTYPE.PreventHighAltitude,
                "Que efecto aplica la niebla mientras estas dentro de ella (se ignora si 'Random Effect' esta activado). Solo el HOST controla este valor; a los clientes se les sincroniza automaticamente.");

            RandomEffect = Config.Bind(
                "FogPetrify",
                "1.5 - Random Effect",
                false,
                "Si esta en true, se sortea UN efecto al azar (solo lo decide el host). Se sortea una sola vez por expedicion y se sincroniza a todos.");

            // AcceptableValueRange makes BepInEx clamp out-of-range values, so the multipliers in
            // the Update and AddStatus patches always start from 1 to 10.
            EffectPerSecond = Config.Bind(
                "FogPetrify",
                "2 - Effect Per Second",
                5,
                new ConfigDescription(
                    "Intensidad del efecto. Rango: 1 a 10. Solo el host lo controla.",
                    new AcceptableValueRange<int>(1, 10)));

            OnlyAffectFogCold = Config.Bind(
                "FogPetrify",
                "2.5 - Only Affect Fog (not night cold, etc.)",
                true,
                "Si esta en true, SOLO se reemplaza el frio que viene de la niebla. Solo el host lo controla.");

            TimeBeforeMoving = Config.Bind(
                "FogPetrify",
                "3 - Time Before Moving",
                5,
                new ConfigDescription(
                    "Cuanto tiempo espera la niebla antes de avanzar. Rango: 1 a 10. Solo el host lo controla.",
                    new AcceptableValueRange<int>(1, 10)));

            FogSpeed = Config.Bind(
                "FogPetrify",
                "4 - Fog Speed",
                5,
                new ConfigDescription(
                    "Que tan rapido avanza la niebla. Rango: 1 a 10. Solo el host lo controla.",
                    new AcceptableValueRange<int>(1, 10)));

            FogColorR = Config.Bind(
                "FogPetrify",
                "5.1 - Fog Color Red",
                0f,
                new ConfigDescription(
                    "Componente ROJO (0 a 1). Solo el host lo controla.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FogColorG = Config.Bind(
                "FogPetrify",
                "5.2 - Fog Color Green",
                0f,
                new ConfigDescription(
                    "Componente VERDE (0 a 1). Solo el host lo controla.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FogColorB = Config.Bind(
                "FogPetrify",
                "5.3 - Fog Color Blue",
                0f,
                new ConfigDescription(
                    "Componente AZUL (0 a 1). Solo el host lo controla.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FogDistanceVisibilityOffset = Config.Bind(
                "FogPetrify",
                "6 - Fog Distance Visibility Offset",
                100f,
                new ConfigDescription(
                    "Controla _DistanceVisibilityOffset. Default vanilla: 30. Rango: 0 a 500. Solo el host lo controla.",
                    new AcceptableValueRange<float>(0f, 500f)));

            // Fires for any entry change, including edits made by reloading the file, and each
            // change resends the whole payload when this player is host.
            Config.SettingChanged += (_, _) => ConfigNetworkSync.HostBroadcastIfMaster();
            // Placed after every Bind because the copy dereferences all eleven entries.
            ConfigNetworkSync.ApplyLocalConfigToSynced();

            // The instance is not kept anywhere else; Photon's callback target list is what routes
            // OnEvent and the room callbacks to it.
            PhotonNetwork.AddCallbackTarget(new ConfigNetworkSync());

            // Each patch class is passed separately, so only these four classes are applied.
            var harmony = new Harmony(Id);
            harmony.PatchAll(typeof(OrbFogHandler_StartPatch));
            harmony.PatchAll(typeof(OrbFogHandler_ControlPatch));
            harmony.PatchAll(typeof(FogSphere_ColorPatch));
            harmony.PatchAll(typeof(CharacterAfflictions_AddStatus_Patch));

            Log.LogInfo("FogPetrify cargado. Solo el host controla los valores; se sincronizan por Photon a todos los clientes.");
        }
    }

    public class ConfigNetworkSync : IInRoomCallbacks, IOnEventCallback
    {
        /// <summary>
        /// OnEvent ignores every other event code, so only this code carries the settings payload.
        /// </summary>
        public const byte SyncEventCode = 99;

        internal static void ApplyLocalConfigToSynced()
        {
            Plugin.SyncedEnabled = Plugin.Enabled!.Value;
            Plugin.SyncedEffectType = Plugin.EffectType!.Value;
            Plugin.SyncedRandomEffect = Plugin.RandomEffect!.Value;
            Plugin.SyncedEffectPerSecond = Plugin.EffectPerSecond!.Value;
            Plugin.SyncedOnlyAffectFogCold = Plugin.OnlyAffectFogCold!.Value;
            Plugin.SyncedTimeBeforeMoving = Plugin.TimeBeforeMoving!.Value;
            Plugin.SyncedFogSpeed = Plugin.FogSpeed!.Value;
            Plugin.SyncedFogColorR = Plugin.FogColorR!.Value;
            Plugin.SyncedFogColorG = Plugin.FogColorG!.Value;
            Plugin.SyncedFogColorB = Plugin.FogColorB!.Value;
            Plugin.SyncedFogDistanceVisibilityOffset = Plugin.FogDistanceVisibilityOffset!.Value;
        }

        internal static void HostBroadcastIfMaster()
        {
            // The SettingChanged hook fires even outside a room, so this guards against raising
            // events with no connection; there the player runs on its own config, so the edit is
            // applied at once. Non-hosts' edits in a room stay local and are later overwritten by
            // the host's values.
            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
            {
                ApplyLocalConfigToSynced();
                return;
            }
            if (!PhotonNetwork.IsMasterClient) return;

            // The Synced fields are refreshed before sending so the payload carries the edit that
            // raised SettingChanged.
            ApplyLocalConfigToSynced();
            BroadcastTo(null);
        }

        /// <summary>
        /// The array order is a positional contract with OnEvent's indices 0 to 11, and enums
        /// travel as int. Adding a setting means changing both sides and the length check. A null
        /// actorNumber sends to every other player, while a value sends only to that actor.
        /// </summary>
        private static void BroadcastTo(int? actorNumber)
        {
            object[] data = new object[]
            {
                Plugin.SyncedEnabled,
                (int)Plugin.SyncedEffectType,
                Plugin.SyncedRandomEffect,
                (int)Plugin.CurrentRandomEffect,
                Plugin.SyncedEffectPerSecond,
                Plugin.SyncedOnlyAffectFogCold,
                Plugin.SyncedTimeBeforeMoving,
                Plugin.SyncedFogSpeed,
                Plugin.SyncedFogColorR,
                Plugin.SyncedFogColorG,
                Plugin.SyncedFogColorB,
                Plugin.SyncedFogDistanceVisibilityOffset,
            };

            // ReceiverGroup.Others leaves out the host, whose Synced fields are already current.
            RaiseEventOptions opts = actorNumber == null
                ? new RaiseEventOptions { Receivers = ReceiverGroup.Others }
                : new RaiseEventOptions { TargetActors = new[] { actorNumber.Value } };

            // Reliable delivery keeps a settings update from being dropped, because nothing
            // resends it until the next change, join or host switch.
            SendOptions sendOpts = new SendOptions { Reliability = true };
            PhotonNetwork.RaiseEvent(SyncEventCode, data, opts, sendOpts);
        }

        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != SyncEventCode) return;

            object[]? data = photonEvent.CustomData as object[];
            // A payload with fewer than 12 elements is ignored and any extra elements are not
            // read.
            if (data == null || data.Length < 12) return;

            // Only the current master client's events are applied. If there is no current room or
            // the sender actor is not found, the event is dropped.
            Player? sender = PhotonNetwork.CurrentRoom?.GetPlayer(photonEvent.Sender);
            if (sender == null || !sender.IsMasterClient) return;

            Plugin.SyncedEnabled = (bool)data[0];
            Plugin.SyncedEffectType = (CharacterAfflictions.STATUSTYPE)(int)data[1];
            Plugin.SyncedRandomEffect = (bool)data[2];
            Plugin.CurrentRandomEffect = (CharacterAfflictions.STATUSTYPE)(int)data[3];
            Plugin.SyncedEffectPerSecond = (int)data[4];
            Plugin.SyncedOnlyAffectFogCold = (bool)data[5];
            Plugin.SyncedTimeBeforeMoving = (int)data[6];
            Plugin.SyncedFogSpeed = (int)data[7];
            Plugin.SyncedFogColorR = (float)data[8];
            Plugin.SyncedFogColorG = (float)data[9];
            Plugin.SyncedFogColorB = (float)data[10];
            Plugin.SyncedFogDistanceVisibilityOffset = (float)data[11];

            Plugin.Log.LogInfo("[FogPetrify] Configuracion recibida del host y aplicada.");
        }

        /// <summary>
        /// Only the newcomer receives the payload. CurrentRandomEffect is part of it, so a late
        /// joiner gets the effect already rolled for this expedition.
        /// </summary>
        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            if (!PhotonNetwork.IsMasterClient) return;

            ApplyLocalConfigToSynced();
            BroadcastTo(newPlayer.ActorNumber);
        }

        public void OnPlayerLeftRoom(Player otherPlayer) { }
        public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps) { }
        /// <summary>
        /// When this client becomes host, its own local config replaces the previous host's values
        /// and is pushed to the others. CurrentRandomEffect keeps the value last received from the
        /// previous host.
        /// </summary>
        public void OnMasterClientSwitched(Player newMasterClient)
        {
            if (newMasterClient.IsLocal)
            {
                ApplyLocalConfigToSynced();
                HostBroadcastIfMaster();
            }
        }
    }

    /// <summary>
    /// The postfix runs after the game's SetSharderVars, so its values overwrite whatever that
    /// method put in the property block. When the mod is disabled the vanilla values stay.
    /// </summary>
    [HarmonyPatch(typeof(FogSphere), "SetSharderVars")]
    public static class FogSphere_ColorPatch
    {
        private static void Postfix(FogSphere __instance)
        {
            if (!Plugin.SyncedEnabled) return;

            if (__instance.mpb != null && __instance.rend != null)
            {
                // The alpha of the tint is fixed at 0; only red, green and blue come from the
                // host.
                Vector4 fogTint = new Vector4(Plugin.SyncedFogColorR, Plugin.SyncedFogColorG, Plugin.SyncedFogColorB, 0f);
                __instance.mpb.SetFloat("_DistanceVisibilityOffset", Plugin.SyncedFogDistanceVisibilityOffset);
                __instance.mpb.SetVector("_FogtintColor", fogTint);
                __instance.rend.SetPropertyBlock(__instance.mpb);
            }
        }
    }

    /// <summary>
    /// One roll happens per OrbFogHandler Start on the host, and the roll is broadcast along with
    /// all the other settings. The log runs even when the mod is disabled. Unity runs Start before
    /// the first Update, so it shows the vanilla speed and maxWaitTime before the Update prefix
    /// changes them.
    /// </summary>
    [HarmonyPatch(typeof(OrbFogHandler), "Start")]
    public static class OrbFogHandler_StartPatch
    {
        private static void Postfix(OrbFogHandler __instance)
        {
            if (PhotonNetwork.IsMasterClient && Plugin.SyncedRandomEffect)
            {
                int index = UnityEngine.Random.Range(0, Plugin.RandomEffectPool.Length);
                Plugin.CurrentRandomEffect = Plugin.RandomEffectPool[index];
                ConfigNetworkSync.HostBroadcastIfMaster();
                Plugin.Log.LogInfo("[FogPetrify] (HOST) Se sorteo un nuevo efecto aleatorio para esta expedicion y se sincronizo.");
            }

            Plugin.Log.LogInfo(
                $"[FogPetrify] Niebla detectada (OrbFogHandler) -> Valores VANILLA: " +
                $"FogSpeed: {__instance.speed}, TimeBeforeMoving (maxWaitTime): {__instance.maxWaitTime}s"
            );
        }
    }

    [HarmonyPatch(typeof(OrbFogHandler), "Update")]
    public static class OrbFogHandler_ControlPatch
    {
        /// <summary>
        /// Runs before every Update, so the handler's speed and wait are forced back to the synced
        /// values each frame. For example, FogSpeed 5 gives 0.25 and TimeBeforeMoving 5 gives 600.
        /// The 1 to 10 range maps to speeds of 0.05 to 0.5 and waits of 120 to 1200.
        /// </summary>
        private static void Prefix(OrbFogHandler __instance)
        {
            if (!Plugin.SyncedEnabled) return;

            __instance.speed = Plugin.SyncedFogSpeed * 0.05f;
            __instance.maxWaitTime = Plugin.SyncedTimeBeforeMoving * 120f;
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    public static class CharacterAfflictions_AddStatus_Patch
    {
        /// <summary>
        /// Static, so one accumulator and one log flag are shared by every CharacterAfflictions
        /// instance.
        /// </summary>
        private static float petrifyAccumulator = 0f;
        private static bool loggedOnce = false;

        /// <summary>
        /// Returning true lets the original AddStatus run with the rewritten ref arguments, and
        /// returning false skips it. Any status other than Cold passes through unchanged.
        /// </summary>
        private static bool Prefix(ref CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            if (!Plugin.SyncedEnabled) return true;
            if (statusType != CharacterAfflictions.STATUSTYPE.Cold) return true;

            if (Plugin.SyncedOnlyAffectFogCold)
            {
                // Looks two frames above this prefix to find the method that called AddStatus.
                // Cold raised from any type other than FogSphere, or from a caller that can't be
                // resolved, is left as vanilla.
                MethodBase? caller = new StackFrame(2).GetMethod();
                if (caller == null || caller.DeclaringType != typeof(FogSphere)) return true;
            }

            if (!loggedOnce)
            {
                loggedOnce = true;
                Plugin.Log.LogInfo("[FogPetrify] Intercepte un intento de aplicar frio (Cold). Se reemplaza por el efecto sincronizado del host.");
            }

            // With random mode on, every player uses the host's rolled effect; otherwise they use
            // the host's fixed EffectType.
            CharacterAfflictions.STATUSTYPE replacement = Plugin.SyncedRandomEffect
                ? Plugin.CurrentRandomEffect
                : Plugin.SyncedEffectType;

            // The caller's amount is discarded and replaced by a per-second rate scaled by the
            // frame time. For example, EffectPerSecond 5 gives 0.05 per second, and at a deltaTime
            // of 0.02 that is 0.001 per call.
            float amountPerSec = Plugin.SyncedEffectPerSecond * 0.01f;
            float amountThisCall = amountPerSec * Time.deltaTime;

            // For PreventHighAltitude, small per-call amounts are summed until they reach 0.01 and
            // then applied in one call. At 0.001 per call that takes roughly ten calls. Each call
            // below the threshold returns false, so that call applies neither cold nor the
            // replacement.
            if (replacement == CharacterAfflictions.STATUSTYPE.PreventHighAltitude)
            {
                petrifyAccumulator += amountThisCall;
                if (petrifyAccumulator < 0.01f) return false;

                amountThisCall = petrifyAccumulator;
                petrifyAccumulator = 0f;
            }

            // The ref parameters change the arguments the original AddStatus receives, so it
            // applies the replacement status instead of Cold.
            statusType = replacement;
            amount = amountThisCall;

            return true;
        }
    }
}
