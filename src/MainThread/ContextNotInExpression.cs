/*
 * Inverts ContextInExpression for the same two key names. Any case that makes the inner check
 * false, such as a null name, a missing or empty entry or a failed lookup, makes this rule true.
 */
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using PriteDor.Extension.Bean;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

public class ContextNotInExpression : ContextExpression
{
    public override int type { get; set; } = 11;

    public string key { get; set; }
    public string valueKey { get; set; }

    public override bool Evaluate()
    {
        var inExpression = new ContextInExpression()
        {
            project = project,
            key = key,
            valueKey = valueKey
        };
        return !inExpression.Evaluate();
    }
}
