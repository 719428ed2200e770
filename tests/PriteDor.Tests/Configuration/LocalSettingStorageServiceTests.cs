using System;
using System.IO;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Configuration;
using Xunit;

namespace PriteDor.Tests.Configuration
{
    public class LocalSettingStorageServiceTests
    {
        private static readonly string ConfigFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codebuddyForVS2022", "plugin-config.json");

        public LocalSettingStorageServiceTests()
        {
            Assert.StartsWith("/tmp/", ConfigFile);
            File.Delete(ConfigFile);
        }

        [Fact]
        public void StoresTheThreeValueTypesAndGivesDefaultsForMissingKeys()
        {
            var storage = new LocalSettingStorageService();
            storage.SaveConfigStringContentData("s", "text");
            storage.SaveConfigBooleanContentData("b", true);
            storage.SaveConfigObjectContentData("o", "{\"x\":true}");

            var reread = new LocalSettingStorageService();
            Assert.Equal("text", reread.GetConfigContentData("s", "string"));
            Assert.Equal(true, reread.GetConfigContentData("b", "boolean"));
            Assert.Equal(new JObject { ["x"] = true }, reread.GetConfigContentData("o", "object"));

            Assert.Equal(string.Empty, reread.GetConfigContentData("missing", "string"));
            Assert.Equal(false, reread.GetConfigContentData("missing", "boolean"));
            Assert.Equal(new JObject(), reread.GetConfigContentData("missing", "object"));
        }

        [Fact]
        public void ReloadsAfterAnOutsideChange()
        {
            var storage = new LocalSettingStorageService();
            storage.SaveConfigStringContentData("s", "old");

            File.WriteAllText(ConfigFile, "{\"s\":\"new\"}");
            File.SetLastWriteTime(ConfigFile, DateTime.Now.AddMinutes(1));

            Assert.Equal("new", storage.GetConfigContentData("s", "string"));
        }

        [Fact]
        public void ASaveAfterAnUnreadableReloadKeepsTheOtherSettings()
        {
            var storage = new LocalSettingStorageService();
            storage.SaveConfigStringContentData("a", "kept");

            File.WriteAllText(ConfigFile, "{\"a\":");
            File.SetLastWriteTime(ConfigFile, DateTime.Now.AddMinutes(1));
            storage.SaveConfigStringContentData("b", "new");

            var saved = JObject.Parse(File.ReadAllText(ConfigFile));
            Assert.Equal("kept", (string)saved["a"]);
            Assert.Equal("new", (string)saved["b"]);
        }
    }
}
