using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using PriteDor.Extension.Bean;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

/// <summary>
/// Defined as the negation of ContextGreaterEqualsExpression with the same key and value.
/// </summary>
public class ContextSmallerExpression : ContextExpression
{
    public override int type { get; set; } = 14;

    public string key { get; set; }
    public string value { get; set; }

    public override bool Evaluate()
    {
        var greaterEqualsExpression = new ContextGreaterEqualsExpression()
        {
            project = project,
            key = key,
            value = value
        };
        // Whatever makes the greater-or-equal rule give false makes this give true.
        return !greaterEqualsExpression.Evaluate();
    }
}
