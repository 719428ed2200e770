namespace PriteDor.Extension.UI.AdvanceSetting.Models
{
    /// <summary>
    /// One entry of an object setting: a key switched on or off.
    /// </summary>
    public class KeyValuePair
    {
        public string Key { get; set; }

        public bool Value { get; set; }

        public string ValueString => Value ? "true" : "false";
    }
}
