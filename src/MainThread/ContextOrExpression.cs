/*
 * Matches when at least one child rule in Expr matches. Before any child is evaluated, each one is
 * given this rule's project. A null or empty list gives false.
 */
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using EnvDTE;
using PriteDor.Extension.Bean;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

public class ContextOrExpression : ContextExpression
{
    public override int type { get; set; } = 9;

    public List<ContextExpression> Expr { get; set; }

    public override bool Evaluate()
    {
        if (Expr == null || !Expr.Any())
            return false;

        foreach (var expr in Expr)
        {
            // The children are changed in place, so their project stays set after this call
            // returns.
            expr.project = project;
        }

        // Any stops at the first child that returns true, so the children after it are not
        // evaluated.
        return Expr.Any(e => e.Evaluate());
    }
}
