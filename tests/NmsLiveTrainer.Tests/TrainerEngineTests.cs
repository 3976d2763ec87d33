/*
 * Exercises TrainerEngine against StandInGameMemory: attaching, toggling, setting values, running
 * actions, restoring on disconnect or lock, compatibility mismatches, the session guard, and
 * rollback after failed writes. LayOut builds an unmodified game with a loaded save. Each
 * binding's Expected bytes sit at Base+Rva, the session-guard pointer at Base+DataRva holds Data,
 * the spawned flag at Data is 1, the value starts at 7 and the action has four zero bytes. Engine
 * gives each engine a member-check callback that counts calls and starts throwing once lostReason
 * is set. Every engine logs into a per-test temp folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using NmsLiveTrainer.Stubs;
using NmsLiveTrainer.TravelCandidate;
using Xunit;

namespace NmsLiveTrainer.Tests
{
    public class TrainerEngineTests : IDisposable
    {
        /// <summary>
        /// Module base passed to AttachTestSession; each toggle binding's Rva is added to it.
        /// </summary>
        private const long Base = 0x140000000L;
        /// <summary>
        /// Address stored at the session-guard pointer; the spawned flag and the value and action
        /// offsets are counted from here.
        /// </summary>
        private const long Data = 0x2A0000000L;
        private readonly GameProfile profile = MemberProgram.LoadProfile();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "trainer-engine-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Single throws unless the loaded profile has exactly one binding of each kind, so every
        /// test here relies on that shape.
        /// </summary>
        private readonly GameBinding toggle, value, action;
        /// <summary>
        /// Counts member-check callbacks; lostReason stays null while membership holds.
        /// </summary>
        private int memberChecks;
        private string lostReason;

        public TrainerEngineTests()
        {
            toggle = profile.Bindings.Single(binding => binding.Kind == GameBindingKind.Toggle);
            value = profile.Bindings.Single(binding => binding.Kind == GameBindingKind.Value);
            action = profile.Bindings.Single(binding => binding.Kind == GameBindingKind.Action);
        }

        public void Dispose()
        {
            // Guarded because Directory.Delete throws on a missing folder and a test may end
            // before anything was written into it.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void AttachAppliesTheFeaturesAndDisconnectRestoresTheGameBytes()
        {
            StandInGameMemory memory = LayOut(profile);
            using (TrainerEngine engine = Engine(profile))
            {
                // Enabling before attach only records intent. Attaching then applies it, which is
                // why the number reads 100 instead of the laid-out 7.
                Feature(engine, value.Id).Enabled = true;
                engine.AttachTestSession(memory, Base);
                Assert.True(engine.IsConnected);
                Assert.All(engine.Features, feature => Assert.True(feature.Available));
                Assert.Equal(100, Number(memory));
                engine.SetEnabled(toggle.Id, true);
                Assert.Equal(toggle.Patch, memory.Read(Base + toggle.Rva, 2));
                // Memory afterwards holds 9999, so the requested 12345.6 is limited before it is
                // written.
                engine.SetValue(value.Id, 12345.6m);
                Assert.Equal(9999, Number(memory));
                engine.Execute(action.Id);
                Assert.Equal(action.Patch, memory.Read(Data + action.Offset, 4));
                // Turning the toggle off puts back its Expected bytes straight away. Re-enabling
                // it before Disconnect then checks that disconnecting restores patched code too.
                engine.SetEnabled(toggle.Id, false);
                Assert.Equal(toggle.Expected, memory.Read(Base + toggle.Rva, 2));
                engine.SetEnabled(toggle.Id, true);
                engine.Disconnect();
                Assert.Equal(toggle.Expected, memory.Read(Base + toggle.Rva, 2));
                // The value goes back to the laid-out 7, not to the 100 written on attach.
                Assert.Equal(7, Number(memory));
                // Disconnect keeps the user's intent but marks the feature unavailable, so a later
                // attach can reapply it.
                Assert.True(Feature(engine, value.Id).Enabled);
                Assert.False(Feature(engine, value.Id).Available);
                Assert.True(memberChecks > 0);
                Assert.True(memory.Pauses > 0);
            }
            // Read after the engine is disposed, so the log must already hold the restore entry
            // for the value.
            Assert.Contains("restore " + value.Id, File.ReadAllText(Path.Combine(folder, "trainer.log")));
        }

        [Fact]
        public void AMismatchedBindingIsUnavailableOnlyUnderPartialCompatibility()
        {
            StandInGameMemory memory = LayOut(profile);
            // Replaces the toggle's Expected bytes so the code in memory no longer matches the
            // profile.
            memory.Map(Base + toggle.Rva, new byte[] { 0x90, 0x90 });
            using (TrainerEngine engine = Engine(profile))
            {
                engine.AttachTestSession(memory, Base);
                Assert.False(Feature(engine, toggle.Id).Available);
                Assert.Contains("differs", Feature(engine, toggle.Id).Status);
                // A feature marked unavailable ignores the request without throwing, and the
                // mismatched bytes are left as they are.
                engine.SetEnabled(toggle.Id, true);
                Assert.Equal(new byte[] { 0x90, 0x90 }, memory.Read(Base + toggle.Rva, 2));
                // Other bindings keep working: enabling the value writes 100 over the laid-out 7.
                engine.SetEnabled(value.Id, true);
                Assert.Equal(100, Number(memory));
            }
            string text;
            using (Stream stream = typeof(MemberProgram).Assembly.GetManifestResourceStream("NmsLiveTrainer.MemberProfile"))
            using (StreamReader reader = new StreamReader(stream)) text = reader.ReadToEnd();
            // The strict profile is made by editing the embedded JSON text. This depends on the
            // exact spacing of that key, and the assert below confirms that the replacement
            // happened.
            GameProfile strict = GameProfile.Parse(text.Replace("\"PartialCompatibility\": true", "\"PartialCompatibility\": false"));
            Assert.False(strict.PartialCompatibility);
            memory = LayOut(strict);
            memory.Map(Base + toggle.Rva, new byte[] { 0x90, 0x90 });
            using (TrainerEngine engine = Engine(strict))
            {
                // Without partial compatibility one mismatched binding fails the whole attach,
                // leaving nothing connected or available.
                Assert.Throws<InvalidOperationException>(() => engine.AttachTestSession(memory, Base));
                Assert.False(engine.IsConnected);
                Assert.All(engine.Features, feature => Assert.False(feature.Available));
            }
        }

        [Fact]
        public void TheSessionGuardRefusesWithoutALoadedSave()
        {
            StandInGameMemory memory = LayOut(profile);
            // A spawned flag of 0 stands for a game with no save loaded.
            memory.Map(Data + profile.SessionGuard.SpawnedOffset, new byte[] { 0 });
            using (TrainerEngine engine = Engine(profile))
            {
                Assert.Contains("Load your save", Assert.Throws<InvalidOperationException>(() => engine.AttachTestSession(memory, Base)).Message);
                Assert.False(engine.IsConnected);
                // Every write checks the guard again: here the player has left the save.
                memory = LayOut(profile);
                // A fresh layout with the flag at 1 attaches normally; the flag is cleared only
                // afterwards.
                engine.AttachTestSession(memory, Base);
                memory.Map(Data + profile.SessionGuard.SpawnedOffset, new byte[] { 0 });
                Assert.Throws<InvalidOperationException>(() => engine.SetEnabled(toggle.Id, true));
                Assert.Equal(toggle.Expected, memory.Read(Base + toggle.Rva, 2));
                // The refused write leaves neither the patch bytes nor the enabled intent behind.
                Assert.False(Feature(engine, toggle.Id).Enabled);
            }
        }

        [Fact]
        public void LockRestoresEveryFeatureAfterMembershipIsLostAndRefusesLaterUse()
        {
            StandInGameMemory memory = LayOut(profile);
            using (TrainerEngine engine = Engine(profile))
            {
                engine.AttachTestSession(memory, Base);
                engine.SetEnabled(toggle.Id, true);
                engine.SetEnabled(value.Id, true);
                // From now on the member-check callback throws with this message, so any later
                // check fails with the same text.
                lostReason = "Membership lost.";
                // Lock restores every applied feature (toggle bytes and the value back to 7)
                // before disconnecting.
                engine.Lock(lostReason);
                Assert.Equal(toggle.Expected, memory.Read(Base + toggle.Rva, 2));
                Assert.Equal(7, Number(memory));
                Assert.True(engine.IsLocked);
                Assert.False(engine.IsConnected);
                Assert.All(engine.Features, feature => Assert.Equal(lostReason, feature.Status));
                // Every entry point, including reconnecting and a fresh test attach, must refuse
                // with the lock reason.
                Action[] calls =
                {
                    () => engine.SetEnabled(toggle.Id, false), () => engine.SetValue(value.Id, 5), () => engine.Execute(action.Id),
                    () => engine.AttachTestSession(LayOut(profile), Base), engine.Connect
                };
                foreach (Action call in calls)
                    Assert.Equal(lostReason, Assert.Throws<InvalidOperationException>(call).Message);
            }
        }

        [Fact]
        public void AFailedPauseOrReadBackLeavesTheOriginalBytesAndTurnsTheFeatureOff()
        {
            StandInGameMemory memory = LayOut(profile);
            using (TrainerEngine engine = Engine(profile))
            {
                engine.AttachTestSession(memory, Base);
                // The next pause fails, so the toggle write is abandoned before any bytes change
                // and its intent is cleared.
                memory.FailNextPause = true;
                Assert.Throws<InvalidOperationException>(() => engine.SetEnabled(toggle.Id, true));
                Assert.Equal(toggle.Expected, memory.Read(Base + toggle.Rva, 2));
                Assert.False(Feature(engine, toggle.Id).Enabled);
                // The next write is read back wrong. The engine puts the original 7 back, turns
                // the feature off and stores the error text as its status.
                memory.CorruptNextWrite = true;
                InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => engine.SetEnabled(value.Id, true));
                Assert.Equal(7, Number(memory));
                Assert.Equal(error.Message, Feature(engine, value.Id).Status);
                Assert.False(Feature(engine, value.Id).Enabled);
            }
        }

        [Fact]
        public void AFailedTravelSuspensionLeavesTheFeaturesItDidNotReachApplied()
        {
            // Two toggles at 0x1000 and 0x1010 with different Expected bytes and the same patch.
            // This makes it possible to tell which feature a half-finished suspension reached; the
            // hash is copied so the profile matches the loaded one.
            GameProfile toggles = GameProfile.Parse("{\"Version\":\"185034\",\"Sha256\":\"" + profile.Sha256 + "\",\"PartialCompatibility\":true,\"SessionGuard\":{\"DataRva\":\"0x6F6C288\",\"SpawnedOffset\":\"0x72FF40\"},\"Bindings\":["
                + "{\"Id\":\"a\",\"Name\":\"A\",\"Category\":\"C\",\"Kind\":\"Toggle\",\"Rva\":\"0x1000\",\"Expected\":\"74 05\",\"Patch\":\"EB 05\"},"
                + "{\"Id\":\"b\",\"Name\":\"B\",\"Category\":\"C\",\"Kind\":\"Toggle\",\"Rva\":\"0x1010\",\"Expected\":\"75 05\",\"Patch\":\"EB 05\"}]}");
            // LayOut still maps the value and action offsets taken from the member profile's
            // bindings; the two toggles here do not use them.
            StandInGameMemory memory = LayOut(toggles);
            using (TrainerEngine engine = Engine(toggles))
            {
                engine.AttachTestSession(memory, Base);
                engine.SetEnabled("a", true);
                engine.SetEnabled("b", true);
                engine.OriginVerifier = new BridgeTravelClient(new TravelTests.Wire(), Path.Combine(folder, "travel-request.json"));
                memory.FailNextPause = true;
                // The first pause inside the suspension fails. Feature a, reached first, ends
                // disabled, while b, not reached, keeps its EB 05 patch in memory.
                Assert.Throws<InvalidOperationException>(() => engine.SuspendBeforeReserve(TravelTests.NewRequest()));
                Assert.False(Feature(engine, "a").Enabled);
                Assert.True(Feature(engine, "b").Enabled);
                Assert.Equal(new byte[] { 0xEB, 0x05 }, memory.Read(Base + 0x1010, 2));
                // Feature b still turns off normally, restoring its own 75 05, so the failed
                // suspension left it in a usable state.
                engine.SetEnabled("b", false);
                Assert.Equal(new byte[] { 0x75, 0x05 }, memory.Read(Base + 0x1010, 2));
            }
        }

        private TrainerEngine Engine(GameProfile layout)
        {
            // The callback runs on each member check the engine makes; it counts the call and
            // throws the lost reason once one is set.
            return new TrainerEngine(layout, Path.Combine(folder, "trainer.log"), process =>
            {
                memberChecks++;
                if (lostReason != null) throw new InvalidOperationException(lostReason);
            });
        }

        private StandInGameMemory LayOut(GameProfile layout)
        {
            StandInGameMemory memory = new StandInGameMemory();
            // Expected bytes go at Base+Rva, so a fresh layout always looks like unpatched game
            // code.
            foreach (GameBinding binding in layout.Bindings) memory.Map(Base + binding.Rva, binding.Expected);
            // The Data address is written as eight bytes, which the engine follows as the
            // session-guard pointer.
            memory.Map(Base + layout.SessionGuard.DataRva, BitConverter.GetBytes(Data));
            memory.Map(Data + layout.SessionGuard.SpawnedOffset, new byte[] { 1 });
            // The value and action offsets come from the member profile's bindings whatever layout
            // is passed in.
            memory.Map(Data + value.Offset, BitConverter.GetBytes(7));
            memory.Map(Data + action.Offset, new byte[4]);
            return memory;
        }

        private int Number(StandInGameMemory memory)
        {
            // The value is read back as a four-byte integer at its data offset.
            return BitConverter.ToInt32(memory.Read(Data + value.Offset, 4), 0);
        }

        private static TrainerFeature Feature(TrainerEngine engine, string id)
        {
            return engine.Features.Single(feature => feature.Id == id);
        }
    }
}
