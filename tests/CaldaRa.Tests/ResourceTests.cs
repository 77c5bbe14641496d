/*
 * Checks through reflection that Program's private static ReadEmbedded returns, for the given
 * resource name, the bytes of a loadable assembly named BouncyCastle.Cryptography.
 */
using System.Reflection;
using Xunit;

namespace CaldaRa.Tests
{
    public class ResourceTests
    {
        /// <summary>
        /// What Main's AssemblyResolve handler loads before either mode starts.
        /// </summary>
        [Fact]
        public void EmbedsBouncyCastleForMainsResolveHandler()
        {
            // If the method is renamed or stops being non-public and static, read is null and the
            // test fails.
            var read=typeof(Program).GetMethod("ReadEmbedded",BindingFlags.NonPublic|BindingFlags.Static);
            var bytes=(byte[])read.Invoke(null,new object[]{"Ellerio.OpenPgp"});
            Assert.Equal("BouncyCastle.Cryptography",Assembly.Load(bytes).GetName().Name);
        }
    }
}
