using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using PriteDor.Extension.Bean;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

/// <summary>
/// Matches when the context value under key is less than or equal to the rule value; a missing or
/// non-numeric value gives false, as for the other comparisons.
/// </summary>
public class ContextSmallerEqualsExpression : ContextExpression
{
    public override int type { get; set; } = 15;

    public string key { get; set; }
    public string value { get; set; }

    public override bool Evaluate()
    {
        // Stored "3" with rule "3" gives true.
        return CompareNumbers(key, value) <= 0;
    }
}
