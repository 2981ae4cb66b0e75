/*
 * Checks IniFile against a real temporary file. Values written through IniWriteValue read back
 * through IniReadValue, sections that are not written keep their values, and a missing key,
 * section or file reads as an empty string.
 */
using System.IO;
using BERFAC;
using Xunit;

namespace Tests
{
    public class IniFileTests
    {
        [Fact]
        public void WrittenValueReadsBackAndOtherSectionsSurvive()
        {
            string path = Path.GetTempFileName();
            // Branding comes before settings in the file, so rewriting SSID and adding MaxPeers in
            // settings must leave Branding's Title readable, and a write to a new section must add
            // it.
            File.WriteAllText(path, "[Branding]\nTitle=Hotspot\n\n[settings]\nSSID=Old\n");
            IniFile ini = new IniFile(path);

            ini.IniWriteValue("settings", "SSID", "New");
            ini.IniWriteValue("settings", "MaxPeers", "5");
            ini.IniWriteValue("other", "Key", "Value");

            Assert.Equal("New", ini.IniReadValue("settings", "SSID"));
            Assert.Equal("5", ini.IniReadValue("settings", "MaxPeers"));
            Assert.Equal("Hotspot", ini.IniReadValue("Branding", "Title"));
            Assert.Equal("Value", ini.IniReadValue("other", "Key"));
            File.Delete(path);
        }

        [Fact]
        public void MissingKeySectionOrFileReadsEmpty()
        {
            string path = Path.GetTempFileName();
            // Deleting the temp file leaves a path to no file, so the first read meets the
            // missing-file case and the first write has to create the file.
            File.Delete(path);
            IniFile ini = new IniFile(path);
            Assert.Equal(string.Empty, ini.IniReadValue("settings", "SSID"));

            ini.IniWriteValue("settings", "SSID", "Made");
            Assert.Equal("Made", ini.IniReadValue("settings", "SSID"));
            Assert.Equal(string.Empty, ini.IniReadValue("settings", "WiFiKey"));
            Assert.Equal(string.Empty, ini.IniReadValue("Branding", "SSID"));
            File.Delete(path);
        }
    }
}
