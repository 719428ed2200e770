/*
 * A rule whose Evaluate returns true without any lookup, so it matches whatever the context or
 * project holds.
 */
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using PriteDor.Extension.Bean;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

public class ContextTrueExpression : ContextExpression
{
    public override int type { get; set; } = 1;

    public override bool Evaluate()
    {
        return true;
    }
}
