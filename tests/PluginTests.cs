/*
 * Checks the plug-in from outside. Each test changes settings through the Plugin entries, drives
 * the game classes through FogSphere.SetSharderVars, OrbFogHandler.Start and Update, and
 * PhotonNetwork's host-side calls. It then reads the character's statuses, the renderer's shader
 * values and the events in PhotonNetwork.Sent. The static constructor loads the plug-in once, and
 * the instance constructor resets the room and settings, so no test depends on an earlier one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using static CharacterAfflictions.STATUSTYPE;

namespace FogPetrify.Tests
{
    /// <summary>
    /// FogPetrify's jobs, through the plug-in loaded once per run as the example loads it. Harmony's patches and the
    /// settings are process-wide, so the tests share one class and run one at a time.
    /// </summary>
    public class PluginTests
    {
        private const string ConfigPath = "BepInEx/config/com.github.LandaNia.FogPetrify.cfg";
        private static readonly string loadLog;

        private readonly CharacterAfflictions character = new();
        private readonly FogSphere sphere;

        /// <summary>
        /// The config file is deleted first so Bind finds no saved values and writes every setting
        /// at its default, which the first test reads back. The console is redirected only around
        /// Awake, so the kept log holds just the load message.
        /// </summary>
        static PluginTests()
        {
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(new Plugin(), null);
            Console.SetOut(console);
            loadLog = output.ToString();
        }

        // Each test starts as the host of a room, with every setting at its default, nothing sent, and the local
        // character in the fog at 60 frames a second.
        public PluginTests()
        {
            // Actor 1 is both local and master, so the plug-in acts as host. Because a host's
            // edits raise events, Sent is cleared only after every setting has been put back.
            PhotonNetwork.JoinRoom(1, 1);
            Plugin.Enabled!.Value = true;
            Plugin.EffectType!.Value = PreventHighAltitude;
            Plugin.RandomEffect!.Value = false;
            Plugin.EffectPerSecond!.Value = 5;
            Plugin.OnlyAffectFogCold!.Value = true;
            Plugin.TimeBeforeMoving!.Value = 5;
            Plugin.FogSpeed!.Value = 5;
            Plugin.FogColorR!.Value = 0f;
            Plugin.FogColorG!.Value = 0f;
            Plugin.FogColorB!.Value = 0f;
            Plugin.FogDistanceVisibilityOffset!.Value = 100f;
            ConfigNetworkSync.ApplyLocalConfigToSynced();
            PhotonNetwork.Sent.Clear();
            sphere = new FogSphere { localCharacterInFog = character };
            Time.deltaTime = 1f / 60f;
        }

        /// <summary>
        /// Runs one fog frame per element and records the status after each, so element i is the
        /// running total after i + 1 frames.
        /// </summary>
        private float[] FogFrames(int frames, CharacterAfflictions.STATUSTYPE status) =>
            Enumerable.Range(0, frames).Select(_ =>
            {
                sphere.SetSharderVars();
                return character.GetCurrentStatus(status);
            }).ToArray();

        private MaterialPropertyBlock Shown()
        {
            var shown = new MaterialPropertyBlock();
            sphere.rend.GetPropertyBlock(shown);
            return shown;
        }

        [Fact]
        public void Awake_WritesTheElevenSettingsAtTheirDefaultsAndLogsItsLoad()
        {
            Assert.Equal(
                new[]
                {
                    "Enabled = True", "1 - Effect Type = PreventHighAltitude", "1.5 - Random Effect = False",
                    "2 - Effect Per Second = 5", "2.5 - Only Affect Fog (not night cold, etc.) = True",
                    "3 - Time Before Moving = 5", "4 - Fog Speed = 5", "5.1 - Fog Color Red = 0",
                    "5.2 - Fog Color Green = 0", "5.3 - Fog Color Blue = 0", "6 - Fog Distance Visibility Offset = 100",
                },
                File.ReadAllLines(ConfigPath).Where(l => l.Contains(" = ") && !l.StartsWith("#")));
            Assert.Contains("FogPetrify cargado", loadLog);
        }

        [Fact]
        public void FogCold_BecomesTheChosenEffect_PreventHighAltitudePooledInStepsOfAtLeastAHundredth()
        {
            float[] seen = FogFrames(60, PreventHighAltitude).Prepend(0f).ToArray();

            // One second at 5 × 0.01 a second, give or take what stays pooled (under 0.01).
            Assert.InRange(seen[^1], 0.0399f, 0.0601f);
            // Each step is either nothing, while the amount is still pooled, or a release of at
            // least a hundredth. At 5 × 0.01 / 60 ≈ 0.00083 a frame, reaching one hundredth takes
            // about twelve frames.
            Assert.All(seen.Zip(seen.Skip(1), (before, after) => after - before), step => Assert.True(step == 0f || step >= 0.0099f));
            Assert.Equal(0f, character.GetCurrentStatus(Cold));

            // Poison is not pooled: the first frame already adds 5 × 0.01 / 60.
            Plugin.EffectType!.Value = Poison;
            Assert.Equal(0.05f / 60f, FogFrames(1, Poison)[0], 6);
        }

        [Fact]
        public void ColdFromElsewhere_PassesWhileOnlyAffectFogIsOnAndIsReplacedWhenOff_OtherStatusesPass()
        {
            // This Cold is added directly rather than by a fog frame, so while OnlyAffectFogCold
            // is on it stays Cold and no Poison appears.
            Plugin.EffectType!.Value = Poison;
            character.AddStatus(Cold, 0.5f);
            Assert.Equal(0.5f, character.GetCurrentStatus(Cold));
            Assert.Equal(0f, character.GetCurrentStatus(Poison));

            // With the option off, the second 0.5 of Cold is dropped. Poison gets 0.05 / 60, not
            // 0.5, so the replacement follows the setting rather than the amount that came in.
            Plugin.OnlyAffectFogCold!.Value = false;
            character.AddStatus(Cold, 0.5f);
            character.AddStatus(Hunger, 0.2f);
            Assert.Equal(0.5f, character.GetCurrentStatus(Cold));
            Assert.Equal(0.2f, character.GetCurrentStatus(Hunger));
            Assert.Equal(0.05f / 60f, character.GetCurrentStatus(Poison), 6);
        }

        [Fact]
        public void RandomEffect_HostRollsOneOfThePoolAtStartAndSendsIt_AndTheFogGivesIt()
        {
            // The fixed effect is set to Cold, so it cannot pass for the rolled one.
            Plugin.EffectType!.Value = Cold;
            Plugin.RandomEffect!.Value = true;
            // As host with RandomEffect on, each new handler's Start raises one event whose value
            // at index 3 is the rolled effect as an int.
            var rolled = Enumerable.Range(0, 20).Select(_ =>
            {
                PhotonNetwork.Sent.Clear();
                new OrbFogHandler().Start();
                return (CharacterAfflictions.STATUSTYPE)(int)((object[])Assert.Single(PhotonNetwork.Sent).Content)[3];
            }).ToArray();

            Assert.All(rolled, effect => Assert.Contains(effect, Plugin.RandomEffectPool));
            Assert.DoesNotContain(Cold, rolled);
            Assert.True(rolled.Distinct().Count() > 1);
            Assert.True(FogFrames(60, rolled[^1])[^1] > 0f);
            Assert.Equal(0f, character.GetCurrentStatus(Cold));
        }

        [Fact]
        public void FogHandlerUpdate_TakesSpeedAndWaitFromTheSettings()
        {
            // From the asserts, speed is FogSpeed × 0.05 (9 gives 0.45) and maxWaitTime is
            // TimeBeforeMoving × 120 (2 gives 240). Both replace the game's 0.3 and 500 after one
            // Update.
            Plugin.FogSpeed!.Value = 9;
            Plugin.TimeBeforeMoving!.Value = 2;
            var handler = new OrbFogHandler();
            handler.Update();

            Assert.Equal(0.45f, handler.speed, 5);
            Assert.Equal(240f, handler.maxWaitTime);
        }

        [Fact]
        public void SetSharderVars_LeavesTheSettingsOffsetAndTintOnTheRenderer()
        {
            Plugin.FogColorR!.Value = 1f;
            Plugin.FogColorG!.Value = 0.5f;
            Plugin.FogColorB!.Value = 0.25f;
            Plugin.FogDistanceVisibilityOffset!.Value = 200f;
            sphere.SetSharderVars();

            Assert.Equal(200f, Shown().GetFloat("_DistanceVisibilityOffset"));
            Assert.Equal(new Vector4(1f, 0.5f, 0.25f, 0f), Shown().GetVector("_FogtintColor"));
        }

        [Fact]
        public void Host_SendsItsTwelveValuesToTheOthersOnEachEdit_AndToEachPlayerWhoEnters()
        {
            Plugin.FogSpeed!.Value = 7;
            PhotonNetwork.PlayerEnters(2);

            // Index 7 carries FogSpeed, so the edit to 7 shows there, and index 3 carries the
            // current random effect.
            object[] expected = { true, 7, false, (int)Plugin.CurrentRandomEffect, 5, true, 5, 7, 0f, 0f, 0f, 100f };
            Assert.All(PhotonNetwork.Sent, sent => Assert.Equal(99, sent.Code));
            Assert.Collection(PhotonNetwork.Sent,
                sent =>
                {
                    Assert.Equal(ReceiverGroup.Others, sent.Options.Receivers);
                    Assert.Null(sent.Options.TargetActors);
                    Assert.Equal(expected, (object[])sent.Content);
                },
                sent =>
                {
                    Assert.Equal(new[] { 2 }, sent.Options.TargetActors);
                    Assert.Equal(expected, (object[])sent.Content);
                });
        }

        [Fact]
        public void Client_KeepsItsEditsLocalAndAppliesAFullPayloadFromTheMasterOnly()
        {
            PhotonNetwork.JoinRoom(2, 1);
            PhotonNetwork.PlayerEnters(3);
            object[] payload = { true, 0, false, 0, 5, true, 5, 10, 0f, 0f, 0f, 100f };
            var handler = new OrbFogHandler();

            // Only a full payload from the master is applied. The local edit to 2, the payload
            // from actor 3 and the master's eleven-value payload all leave speed at the synced 5 ×
            // 0.05 = 0.25.
            Plugin.FogSpeed!.Value = 2;
            PhotonNetwork.Receive(99, payload, 3);
            PhotonNetwork.Receive(99, payload[..11], 1);
            handler.Update();
            Assert.Equal(0.25f, handler.speed, 5);

            // The master's full payload has FogSpeed 10 at index 7, giving 10 × 0.05 = 0.5, and a
            // client sends nothing.
            PhotonNetwork.Receive(99, payload, 1);
            handler.Update();
            Assert.Equal(0.5f, handler.speed, 5);
            Assert.Empty(PhotonNetwork.Sent);
        }

        [Fact]
        public void OutsideARoom_AnEditSendsNothingAndRunsAtOnce_AndANewMasterSendsItsOwnSettings()
        {
            // Outside a room an edit takes effect locally at once: 8 × 0.05 = 0.4.
            PhotonNetwork.LeaveRoom();
            Plugin.FogSpeed!.Value = 8;
            Assert.Empty(PhotonNetwork.Sent);
            var handler = new OrbFogHandler();
            handler.Update();
            Assert.Equal(0.4f, handler.speed, 5);

            // Joining as a client sends nothing; becoming master on the switch sends the local
            // settings to the others, with FogSpeed 8 still at index 7.
            PhotonNetwork.JoinRoom(2, 1);
            PhotonNetwork.SwitchMaster(2);
            var sent = Assert.Single(PhotonNetwork.Sent);
            Assert.Equal(ReceiverGroup.Others, sent.Options.Receivers);
            Assert.Equal(8, ((object[])sent.Content)[7]);
        }

        [Fact]
        public void EnabledOff_LeavesTheGamesColdSpeedWaitAndShaderValues()
        {
            // With Enabled off, every value is the game's own as set in FogSphere and
            // OrbFogHandler: 0.0105 Cold a second, speed 0.3, wait 500 and offset 30.
            Plugin.Enabled!.Value = false;
            var handler = new OrbFogHandler();
            handler.Update();

            Assert.Equal(0.0105f / 60f, FogFrames(1, Cold)[0], 7);
            Assert.Equal(0f, character.GetCurrentStatus(PreventHighAltitude));
            Assert.Equal(0.3f, handler.speed);
            Assert.Equal(500f, handler.maxWaitTime);
            Assert.Equal(30f, Shown().GetFloat("_DistanceVisibilityOffset"));
        }
    }
}
