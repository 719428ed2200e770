using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using PriteDor.Extension.Bean;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

/// <summary>
/// Defined as the negation of ContextGreaterExpression with the same key and value.
/// </summary>
public class ContextSmallerEqualsExpression : ContextExpression
{
    public override int type { get; set; } = 15;

    public string key { get; set; }
    public string value { get; set; }

    public override bool Evaluate()
    {
        var greaterExpression = new ContextGreaterExpression()
        {
            project = project,
            key = key,
            value = value
        };
        // Whatever makes the greater rule give false, including missing input or a failure, makes
        // this give true.
        return !greaterExpression.Evaluate();
    }
}
