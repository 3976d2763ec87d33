/*
 * Checks GameProfile. The member profile loads with its version, session guard address and three
 * bindings ordered Toggle, Value, Action. GameProfile.Parse refuses each variant built by
 * appending a malformed Bindings tail to Head.
 */
using System.IO;
using Xunit;

namespace NmsLiveTrainer.Tests
{
    public class ProfileTests
    {
        /// <summary>
        /// Every field before Bindings. Each case appends the rest of the object, including its
        /// closing brace.
        /// </summary>
        private const string Head = "{\"Version\":\"185034\",\"Sha256\":\"092236962EE050E419424699B5C343A0173F7773D5AD0866B7EC366D334C07D4\",\"PartialCompatibility\":true,\"SessionGuard\":{\"DataRva\":\"0x6F6C288\",\"SpawnedOffset\":\"0x72FF40\"},";

        [Fact]
        public void MemberProfileLoadsWithOneBindingOfEachKind()
        {
            GameProfile profile = MemberProgram.LoadProfile();
            Assert.Equal("185034", profile.Version);
            Assert.Equal(0x6F6C288L, profile.SessionGuard.DataRva);
            Assert.Equal(new[] { GameBindingKind.Toggle, GameBindingKind.Value, GameBindingKind.Action },
                new[] { profile.Bindings[0].Kind, profile.Bindings[1].Kind, profile.Bindings[2].Kind });
        }

        /// <summary>
        /// Each case changes one thing: an unknown Extra key, a one-byte patch against two expected
        /// bytes, a lower-case kind (with a matching two-byte patch), an RVA without 0x, a minimum
        /// above its maximum, and a non-hex byte.
        /// </summary>
        [Theory]
        [InlineData("\"Bindings\":[],\"Extra\":1}")]
        [InlineData("\"Bindings\":[{\"Id\":\"a\",\"Name\":\"A\",\"Category\":\"C\",\"Kind\":\"Toggle\",\"Rva\":\"0x10\",\"Expected\":\"74 05\",\"Patch\":\"EB\"}]}")]
        [InlineData("\"Bindings\":[{\"Id\":\"a\",\"Name\":\"A\",\"Category\":\"C\",\"Kind\":\"toggle\",\"Rva\":\"0x10\",\"Expected\":\"74 05\",\"Patch\":\"EB 05\"}]}")]
        [InlineData("\"Bindings\":[{\"Id\":\"a\",\"Name\":\"A\",\"Category\":\"C\",\"Kind\":\"Action\",\"Rva\":\"16\",\"Expected\":\"74 05\",\"Offset\":\"0x0\",\"Patch\":\"01\"}]}")]
        [InlineData("\"Bindings\":[{\"Id\":\"a\",\"Name\":\"A\",\"Category\":\"C\",\"Kind\":\"Value\",\"Rva\":\"0x10\",\"Expected\":\"74 05\",\"Offset\":\"0x0\",\"ValueType\":\"Int32\",\"Minimum\":5,\"Maximum\":1,\"Default\":2}]}")]
        [InlineData("\"Bindings\":[{\"Id\":\"a\",\"Name\":\"A\",\"Category\":\"C\",\"Kind\":\"Toggle\",\"Rva\":\"0x10\",\"Expected\":\"7G\",\"Patch\":\"EB\"}]}")]
        public void ProfileErrorsAreRefused(string rest)
        {
            Assert.Throws<InvalidDataException>(() => GameProfile.Parse(Head + rest));
        }
    }
}
