/*
 * Checks that the member program starts safely: the membership gate refuses when no verified game
 * can be read, and the embedded licence notice and brand sounds can be loaded. The first test
 * hands MembershipGuard a delegate that counts its reads and forwards to an AllianceProbe built
 * from the embedded digest. This proves that one failed check raises AccessLost once and that the
 * guard then keeps refusing without reading again.
 */
using System;
using System.IO;
using System.Reflection;
using AccountUnlockTransactions;
using Xunit;

namespace NmsLiveTrainer.Tests
{
    public class StartTests
    {
        [Fact]
        public void GateRefusesWithoutAVerifiedGameAndLatchesTheFirstLoss()
        {
            string digest;
            // The digest is trimmed so that surrounding whitespace in the resource text does not
            // reach the probe.
            using (Stream stream = typeof(MemberProgram).Assembly.GetManifestResourceStream("NmsLiveTrainer.MemberAllianceDigest"))
            using (StreamReader reader = new StreamReader(stream)) digest = reader.ReadToEnd().Trim();
            using (AllianceProbe probe = new AllianceProbe(digest))
            {
                // The test expects no verified game to be readable here, so Read reports
                // Unavailable together with the load-your-save message.
                AllianceReadResult result = probe.Read();
                Assert.Equal(AllianceReadStatus.Unavailable, result.Status);
                Assert.Equal("Open one No Man’s Sky game and load your save to check alliance access.", result.Detail);
                int reads = 0, losses = 0;
                // The null process goes straight to ReadFromProcess, so every check the guard
                // makes passes through this counter.
                MembershipGuard guard = new MembershipGuard(delegate { reads++; return probe.ReadFromProcess(null); });
                guard.AccessLost += delegate { losses++; };
                InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => guard.RequireMembership(null));
                Assert.Equal(result.Detail, error.Message);
                // After RequireMembership has thrown, CheckMembership returns false from the
                // latched state, as the counts below show.
                Assert.False(guard.CheckMembership(null));
                // One read across both calls means the second check did not touch the probe.
                Assert.Equal(1, reads);
                Assert.Equal(1, losses);
            }
        }

        [Fact]
        public void ShippedSoundsAndNoticesAreReadable()
        {
            Assembly program = typeof(MemberProgram).Assembly;
            Assert.NotNull(program.GetManifestResourceStream("NmsLiveTrainer.Licenses.NMS.py-MIT.txt"));
            foreach (string name in new[] { "Open", "Close" })
                using (Stream stream = program.GetManifestResourceStream("NmsLiveTrainer.BrandAudio." + name + ".wav"))
                using (MemoryStream copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    double seconds;
                    // The whole resource is copied first because TryReadWaveDuration takes a byte
                    // array. The test only needs the parse to succeed, so the duration it returns
                    // is not checked.
                    Assert.True(BrandingAudio.TryReadWaveDuration(copy.ToArray(), 0.7, out seconds));
                }
        }
    }
}
