/*
 * Models rules that decide, from the shared context key/value store, whether something applies.
 * They are read from JSON, where the numeric "type" field picks the subclass. Each subclass
 * overrides Evaluate and looks up its key through the resolved IContextHelper at call time, so
 * results follow the latest stored values. The numeric rules share CompareNumbers, and the And
 * rule passes its project down to its children before evaluating them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using JsonSubTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Bean;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

[JsonConverter(typeof(JsonSubtypes), "type")]
[JsonSubtypes.KnownSubType(typeof(ContextFalseExpression), "0")]
[JsonSubtypes.KnownSubType(typeof(ContextTrueExpression), "1")]
[JsonSubtypes.KnownSubType(typeof(ContextDefinedExpression), "2")]
[JsonSubtypes.KnownSubType(typeof(ContextNotExpression), "3")]
[JsonSubtypes.KnownSubType(typeof(ContextEqualsExpression), "4")]
[JsonSubtypes.KnownSubType(typeof(ContextNotEqualsExpression), "5")]
[JsonSubtypes.KnownSubType(typeof(ContextAndExpression), "6")]
[JsonSubtypes.KnownSubType(typeof(ContextRegexExpression), "7")]
[JsonSubtypes.KnownSubType(typeof(ContextNotRegexExpression), "8")]
[JsonSubtypes.KnownSubType(typeof(ContextOrExpression), "9")]
[JsonSubtypes.KnownSubType(typeof(ContextInExpression), "10")]
[JsonSubtypes.KnownSubType(typeof(ContextNotInExpression), "11")]
[JsonSubtypes.KnownSubType(typeof(ContextGreaterExpression), "12")]
[JsonSubtypes.KnownSubType(typeof(ContextGreaterEqualsExpression), "13")]
[JsonSubtypes.KnownSubType(typeof(ContextSmallerExpression), "14")]
[JsonSubtypes.KnownSubType(typeof(ContextSmallerEqualsExpression), "15")]
public class ContextExpression : BaseBean
{
    /// <summary>
    /// Not read from JSON; a caller assigns it, and ContextAndExpression copies it to each child
    /// before evaluating.
    /// </summary>
    [JsonIgnore]
    public EnvDTE.Solution project { get; set; }
    
    /// <summary>
    /// Subclasses override this with a default equal to their discriminator, so a rule built in
    /// code serializes with the matching type.
    /// </summary>
    public virtual int type { get; set; }

    /// <summary>
    /// The base rule always passes.
    /// </summary>
    public virtual bool Evaluate()
    {
        return true;
    }

    /// <summary>
    /// The sign of the context value under key minus the rule value, or null when either is missing
    /// or not a number; the >, >=, < and <= rules are all false on null.
    /// </summary>
    protected static int? CompareNumbers(string key, string value)
    {
        if (key == null || value == null)
        {
            return null;
        }

        string res = null;
        try
        {
            var contextHelper = MefBootstrapper.Resolve<IContextHelper>();
            string val = contextHelper.Context.TryGetValue(key, out res) ? res : null;
            // Both sides must parse as floats with the current culture; an absent key or
            // non-numeric text gives null.
            bool valIsNumber = float.TryParse(val, out float valFloat);
            bool valueIsNumber = float.TryParse(value, out float valueFloat);
            if (!valIsNumber || !valueIsNumber)
            {
                return null;
            }
            // Sign of the float difference: stored "3" with rule "2.5" gives 0.5, so the result is
            // 1.
            return Math.Sign(valFloat - valueFloat);
        }
        catch (Exception e)
        {
            // Any failure while resolving or reading the context is treated like a missing value,
            // so every comparison rule is false.
            return null;
        }
    }
}

// 恒假
public class ContextFalseExpression : ContextExpression
{
    /// <summary>
    /// Defaults to 0, which is this class's "0" discriminator.
    /// </summary>
    public override int type { get; set; }

    public override bool Evaluate()
    {
        return false;
    }
}

public class ContextDefinedExpression : ContextExpression
{
    public string key { get; set; }

    public override int type { get; set; } = 2;

    public override bool Evaluate()
    {
        if (key == null)
        {
            return false;
        }
        
        var contextHelper = MefBootstrapper.Resolve<IContextHelper>();
        var value = contextHelper.Context.TryGetValue(key, out var val) ? val : null;
        if (value == null)
        {
            return false;
        }

        // Tests the stored text for truth, not just presence. "True" passes, and bool.TryParse
        // then also accepts other casings such as "true", while text like "1" or "yes" fails.
        if (value.Equals("True"))
        {
            return true;
        }

        if (value.Equals("False"))
        {
            return false;
        }
        return bool.TryParse(value, out bool result) && result;
    }
}

public class ContextEqualsExpression : ContextExpression
{
    public string key { get; set; }

    public string value { get; set; }

    public override int type { get; set; } = 4;

    public override bool Evaluate()
    {
        // A rule missing its key or its value is false.
        if (key == null || value == null)
        {
            return false;
        }

        var contextHelper = MefBootstrapper.Resolve<IContextHelper>();
        var val = contextHelper.Context.TryGetValue(key, out var res) ? res : null;
        // Ordinal string equality; an absent key gives null, which never equals the non-null rule
        // value.
        return val == value;
    }
}

public class ContextAndExpression : ContextExpression
{
    public List<ContextExpression> expr { get; set; }

    public override int type { get; set; } = 6;

    public override bool Evaluate()
    {
        // An empty or missing list passes, as a conjunction of nothing.
        if (expr == null || !expr.Any())
        {
            return true;
        }

        foreach (var e in expr)
        {
            // Children come from JSON without a project, so it is copied down before they are
            // evaluated.
            e.project = project;
        }
        
        // All stops at the first false child, so later children are not evaluated.
        return expr.All(e => e.Evaluate());
    }
}

public class ContextGreaterExpression : ContextExpression
{
    public string key { get; set; }

    public string value { get; set; }

    public override int type { get; set; } = 12;

    public override bool Evaluate()
    {
        // key > value holds when the stored value is the greater one: stored "3" with rule "2"
        // gives true.
        return CompareNumbers(key, value) > 0;
    }
}

public class ContextGreaterEqualsExpression : ContextExpression
{
    public string key { get; set; }

    public string value { get; set; }

    public override int type { get; set; } = 13;

    public override bool Evaluate()
    {
        // Equal values pass here; stored "3" with rule "3" gives true.
        return CompareNumbers(key, value) >= 0;
    }
}
