/*
 * Tests whether one context entry's text occurs inside another's. Evaluate reads the values stored
 * under key and valueKey from the context that IContextHelper exposes, and returns true when the
 * valueKey entry contains the key entry as a case-sensitive substring.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using EnvDTE;
using PriteDor.Extension.Bean;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

public class ContextInExpression : ContextExpression
{
    public override int type { get; set; } = 10;

    public string key { get; set; }
    public string valueKey { get; set; }

    public override bool Evaluate()
    {
        // A null key name or valueKey name gives false without resolving the context.
        if (key == null || valueKey == null)
        {
            return false;
        }

        try
        {
            var context = MefBootstrapper.Resolve<IContextHelper>();
            var doesContainKey = context.Context.TryGetValue(key, out var _value);
            // A key missing from the context becomes null here, which the check below turns into
            // false.
            string value = doesContainKey is true ? _value : null;
            var doesContainValueKey = context.Context.TryGetValue(valueKey, out var _valueKey);
            string actualValueKey = doesContainValueKey is true ? _valueKey : null;
            // With key "cs" mapped to "cs" and valueKey "exts" mapped to "cs,ts", the check gives
            // true; an empty value on either side gives false.
            return !string.IsNullOrEmpty(actualValueKey) && !string.IsNullOrEmpty(value) && actualValueKey.Contains(value);
        }
        catch (Exception ex)
        {
            // A failed resolve or lookup counts as no match, so ContextNotInExpression turns it
            // into true.
            return false;
        }
    }
}
