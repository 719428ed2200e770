/*
 * Tests that the context entry under key differs from the rule's value. A key that is missing from
 * the context counts as null, so it differs from any non-null rule value.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using PriteDor.Extension.Bean;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

public class ContextNotEqualsExpression : ContextExpression
{
    public override int type { get; set; } = 5;

    public string key { get; set; }
    public string value { get; set; }

    public override bool Evaluate()
    {
        // A null rule value gives false even when the key is absent.
        if (key == null || value == null)
        {
            return false;
        }

        try
        {
            var context = MefBootstrapper.Resolve<IContextHelper>();
            var doesContainKey = context.Context.TryGetValue(key, out var _actualValue);
            string actualValue = doesContainKey is true ? _actualValue : null;
            // With "Debug" stored and a rule value of "Release", this gives true. A missing key
            // also gives true against "Release".
            return value != actualValue;
        }
        catch (Exception ex)
        {
            // A failure gives false here, not the "not equal" answer.
            return false;
        }
    }
}
