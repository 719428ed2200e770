using PriteDor.Extension.Configuration;
using Xunit;

namespace PriteDor.Tests.Bean
{
    public class BaseBeanTests
    {
        [Fact]
        public void DeepCopyKeepsTheSubclassData()
        {
            var item = new ConfigurationStringItem { SettingKey = "editor.mode", DefaultValue = "fast", Enum = new[] { "fast", "slow" } };

            var copy = item.DeepCopy<ConfigurationStringItem>();

            Assert.NotSame(item, copy);
            Assert.Equal("editor.mode", copy.SettingKey);
            Assert.Equal("fast", copy.DefaultValue);
            Assert.Equal(new[] { "fast", "slow" }, copy.Enum);
        }
    }
}
