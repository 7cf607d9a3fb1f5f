/*
 * Checks the helper rules the pane relies on: reading headers from a mail file, parsing and saving
 * the settings ini, and password encryption with entropy. Each test gets a temporary data home
 * with a miteNex-OL folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using RedemptionCOM;
using Xunit;

namespace velmeTor.Tests
{
    /// <summary>The header, settings-file and encryption rules that the pane's jobs rest on.</summary>
    public class RulesTests : IDisposable
    {
        readonly string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public RulesTests()
        {
            Directory.CreateDirectory(Path.Combine(home, "miteNex-OL"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }

        public void Dispose() => Directory.Delete(home, true);

        [Fact]
        public void HeadersKeepFoldedLinesAndMatchNamesInAnyCase()
        {
            string eml = Path.Combine(home, "folded.eml");
            // X-Note continues on a tab-indented line. Its unfolded value keeps the break as CRLF
            // followed by the tab.
            File.WriteAllText(eml, "Delivered-To: first@example.com\nX-Note: one\n\ttwo\nDelivered-To: second@example.com\n\nbody\n");
            var mail = new RDOMail(eml);
            // Repeated headers come back in file order, and the third assert shows that names
            // match in any case.
            Assert.Equal(new[] { "first@example.com", "second@example.com" }, MiteNexHelper.Headers(mail, "Delivered-To"));
            Assert.Equal("one\r\n\ttwo", Assert.Single(MiteNexHelper.Headers(mail, "X-Note")));
            Assert.Equal(new[] { "first@example.com", "second@example.com" }, MiteNexHelper.Headers(mail, "delivered-to"));
        }

        [Fact]
        public void IniSkipsCommentsStripsOuterQuotesKeepsTheFirstDuplicateDropsBlankValuesAndEncryptsOnlyTheSavedPass()
        {
            string ini = Path.Combine(home, "miteNex-OL", "mitenex.ini");
            // Lines starting with ;, # or ' are comments. Spaces around = and outer quotes are
            // dropped while the value keeps its inner =. The second Server line is ignored.
            File.WriteAllText(ini, "; Server=comment\n# Port=1\n' User=x\nServer = \"archiv=1\"\nPort='8080'\nServer=second\nnothing\n");
            var properties = new MiteNexFileProperties();
            Assert.Equal("archiv=1", properties.get("Server"));
            Assert.Equal("8080", properties.get("Port"));
            Assert.Null(properties.get("User"));
            // With no User or Pass in the file, getConnectHash returns null.
            Assert.Null(properties.getConnectHash());

            // A blank value is dropped on save, so after reload Port is absent and get falls back
            // to its default argument.
            properties.set("Port", " ");
            properties.Save();
            properties.reload();
            Assert.Null(properties.get("Port"));
            Assert.Equal("fallback", properties.get("Port", "fallback"));

            // Saving twice must not encrypt the password twice: get returns the plain value both
            // before and after reload.
            properties.set("Pass", "geheim");
            properties.Save();
            properties.Save();
            Assert.Equal("geheim", properties.get("Pass"));
            properties.reload();
            Assert.Equal("geheim", properties.get("Pass"));
        }

        [Fact]
        public void PasswordIsUnreadableUnderOtherEntropy()
        {
            // A value protected with one entropy string can be read back only with the same
            // string. Any other entropy throws CryptographicException.
            string secret = "geheim".Protect("salt");
            Assert.NotEqual("geheim", secret);
            Assert.Equal("geheim", secret.Unprotect("salt"));
            Assert.ThrowsAny<CryptographicException>(() => secret.Unprotect("other"));
        }
    }
}
