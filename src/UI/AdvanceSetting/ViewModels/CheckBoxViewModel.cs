using System;

namespace PriteDor.Extension.UI.AdvanceSetting.ViewModels
{
    // SKELETON: issue 7 fills this in.
    public class CheckBoxViewModel
    {
        public event Action<string, object, string> ValueChanged;

        public void UpdateFromConfigurationItem(object item) => throw new NotImplementedException();
    }
}
