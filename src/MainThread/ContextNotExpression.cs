/*
 * Negates a ContextDefinedExpression built for the same key. This rule's project is handed to it,
 * so both rules look at the same solution.
 */
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using PriteDor.Extension.Bean;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

public class ContextNotExpression : ContextExpression
{
    public override int type { get; set; } = 3;

    public string key { get; set; }

    public override bool Evaluate()
    {
        var definedExpression = new ContextDefinedExpression()
        {
            project = project,
            key = key,
        };
        return !definedExpression.Evaluate();
    }
}
