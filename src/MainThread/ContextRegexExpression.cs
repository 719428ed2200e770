/*
 * Overrides only type, so Evaluate and every other member come unchanged from ContextExpression.
 */
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using PriteDor.Extension.Bean;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

public class ContextRegexExpression : ContextExpression
{
    public override int type { get; set; } = 7;
}
