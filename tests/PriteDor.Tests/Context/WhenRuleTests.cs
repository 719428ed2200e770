using Newtonsoft.Json.Linq;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.Mef;
using Xunit;

namespace PriteDor.Tests.Context
{
    public class WhenRuleTests
    {
        public WhenRuleTests()
        {
            var context = MefBootstrapper.Resolve<IContextHelper>();
            context.SetContext(new JArray("when.flag", "true"));
            context.SetContext(new JArray("when.text", "abc"));
            context.SetContext(new JArray("when.num", "2"));
            context.SetContext(new JArray("when.item", "b.cs"));
            context.SetContext(new JArray("when.list", "a.cs;b.cs"));
        }

        [Theory]
        [InlineData("{type:2,key:'when.flag'}", true)]
        [InlineData("{type:2,key:'when.missing'}", false)]
        [InlineData("{type:3,key:'when.flag'}", false)]
        [InlineData("{type:3,key:'when.missing'}", true)]
        [InlineData("{type:4,key:'when.text',value:'abc'}", true)]
        [InlineData("{type:4,key:'when.missing',value:'abc'}", false)]
        [InlineData("{type:5,key:'when.text',value:'abc'}", false)]
        [InlineData("{type:5,key:'when.missing',value:'abc'}", true)]
        [InlineData("{type:10,key:'when.item',valueKey:'when.list'}", true)]
        [InlineData("{type:10,key:'when.missing',valueKey:'when.list'}", false)]
        [InlineData("{type:11,key:'when.item',valueKey:'when.list'}", false)]
        [InlineData("{type:11,key:'when.missing',valueKey:'when.list'}", true)]
        [InlineData("{type:12,key:'when.num',value:'1'}", true)]
        [InlineData("{type:12,key:'when.num',value:'3'}", false)]
        [InlineData("{type:12,key:'when.missing',value:'1'}", false)]
        [InlineData("{type:13,key:'when.num',value:'2'}", true)]
        [InlineData("{type:13,key:'when.num',value:'3'}", false)]
        [InlineData("{type:13,key:'when.text',value:'1'}", false)]
        [InlineData("{type:14,key:'when.num',value:'3'}", true)]
        [InlineData("{type:14,key:'when.num',value:'2'}", false)]
        [InlineData("{type:14,key:'when.missing',value:'3'}", false)]
        [InlineData("{type:15,key:'when.num',value:'2'}", true)]
        [InlineData("{type:15,key:'when.num',value:'1'}", false)]
        [InlineData("{type:15,key:'when.text',value:'3'}", false)]
        [InlineData("{type:6,expr:[{type:2,key:'when.flag'},{type:4,key:'when.text',value:'abc'}]}", true)]
        [InlineData("{type:9,expr:[{type:0},{type:2,key:'when.missing'}]}", false)]
        public void RuleReadsTheContextSetThroughTheContextHelper(string when, bool expected)
        {
            var rule = new KeyBindingRule { When = JObject.Parse(when) }.GetRealRule();

            Assert.Equal(expected, rule.Evaluate());
        }
    }
}
