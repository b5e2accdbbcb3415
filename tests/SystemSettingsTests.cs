/*
 * Each test gets a unique DMI folder, named through DMI_ID_DIR in this process, which the WMI
 * searcher reads on every Get. The folder exists only when a test creates it, so the default case
 * sees no instance at all.
 */
using System;
using System.IO;
using Xunit;

namespace ACLMInstaller.Tests
{
    /// <summary>
    /// GetWMIProperties' product-line rules, on SMBIOS strings that the WMI stand-in reads from the
    /// folder that DMI_ID_DIR names.
    /// </summary>
    public class SystemSettingsTests : IDisposable
    {
        private readonly string dmiDir = Path.Combine(Path.GetTempPath(), "aclm-dmi-" + Guid.NewGuid().ToString("N"));
        private readonly SystemSettings settings = new SystemSettings();

        public SystemSettingsTests()
        {
            Environment.SetEnvironmentVariable("DMI_ID_DIR", dmiDir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DMI_ID_DIR", null);
            if (Directory.Exists(dmiDir)) Directory.Delete(dmiDir, true);
        }

        /// <summary>
        /// Cases: a suffix after the family is dropped, lowercase is uppercased, and an unknown
        /// family falls back to "103C_5335KV".
        /// </summary>
        [Theory]
        [InlineData("103C_5335KV_BU", "103C_5335KV")]
        [InlineData("103c_53307f", "103C_53307F")]
        [InlineData("103C_99999X", "103C_5335KV")]
        public void GetWMIProperties_MapsFamilyToProductLine(string family, string productLine)
        {
            Directory.CreateDirectory(dmiDir);
            File.WriteAllText(Path.Combine(dmiDir, "product_family"), family + "\n");
            File.WriteAllText(Path.Combine(dmiDir, "board_name"), "8079\n");

            Assert.True(settings.GetWMIProperties());
            Assert.Equal(productLine, settings.ProductLine);
            Assert.Equal("8079", settings.SysId);
        }

        [Fact]
        public void GetWMIProperties_KeepsDefaultWithoutInstance()
        {
            // No folder means the searcher returns zero instances, so the defaults remain: the
            // default product line and an empty SysId.
            Assert.True(settings.GetWMIProperties());
            Assert.Equal("103C_5335KV", settings.ProductLine);
            Assert.Equal(string.Empty, settings.SysId);
        }

        [Fact]
        public void GetWMIProperties_FailsWithoutFamily()
        {
            Directory.CreateDirectory(dmiDir);
            // Without product_family, SystemFamily reads as null, and the method returns false.
            File.WriteAllText(Path.Combine(dmiDir, "board_name"), "8079\n");

            Assert.False(settings.GetWMIProperties());
        }
    }
}
