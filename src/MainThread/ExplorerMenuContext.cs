/*
 * Holds one explorer menu entry read from JSON: a title, group, command, a raw When rule and
 * nested submenus. GetRealRule turns When into a ContextExpression on first use and hands it the
 * Project, which the caller has to set beforehand because it is not read from JSON. The nested
 * ExplorerMenu repeats this parsing for each submenu entry. Equals and GetHashCode use the same
 * four fields, so equal entries also hash alike.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Bean;
using PriteDor.Extension.Configuration;
using PriteDor.Extension.Logging;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

public class ExplorerMenuContext : BaseBean
{
    [JsonIgnore]
    private ContextExpression realRule;

    public string Title { get; set; }
    public string Group { get; set; }
    public string Command { get; set; }
    /// <summary>
    /// Kept as raw JSON so that parsing into a rule waits until GetRealRule, and so that equality
    /// can compare JSON values.
    /// </summary>
    public JObject When { get; set; }
    public List<ExplorerMenu> Submenus { get; set; }

    /// <summary>
    /// This is not filled from JSON. It must be assigned before the first GetRealRule call to reach
    /// the rule.
    /// </summary>
    [JsonIgnore]
    public EnvDTE.Solution Project { get; set; }

    /// <summary>
    /// The rule is parsed once and cached. Later changes to When or Project do not reach the cached
    /// rule. A missing When means GetRealRule returns null.
    /// </summary>
    public ContextExpression GetRealRule()
    {
        if (realRule == null && When != null)
        {
            realRule = When.ToObject<ContextExpression>();
            realRule.project = Project;
        }

        return realRule;
    }

    /// <summary>
    /// Identity is Title, Group, Command and When, compared by JSON value. Submenus and Project are
    /// left out.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null || GetType() != obj.GetType())
            return false;

        var other = (ExplorerMenuContext)obj;
        return Title == other.Title &&
               Group == other.Group &&
               Command == other.Command &&
               JToken.DeepEquals(When, other.When);
    }

    public override int GetHashCode()
    {
        // Combines the four fields used by Equals. JToken.EqualityComparer hashes by value, which
        // matches the DeepEquals comparison. A null field adds 0.
        int hash = 17;
        hash = hash * 23 + (Title != null ? Title.GetHashCode() : 0);
        hash = hash * 23 + (Group != null ? Group.GetHashCode() : 0);
        hash = hash * 23 + (Command != null ? Command.GetHashCode() : 0);
        hash = hash * 23 + (When != null ? JToken.EqualityComparer.GetHashCode(When) : 0);
        return hash;
    }
    
    /// <summary>
    /// A submenu entry with the same fields as its parent except Submenus. It declares no Equals of
    /// its own.
    /// </summary>
    public class ExplorerMenu : BaseBean
    {
        [JsonIgnore]
        private ContextExpression realRule;

        public string Title { get; set; }
        public string Group { get; set; }
        public string Command { get; set; }
        public JObject When { get; set; }

        [JsonIgnore]
        public EnvDTE.Solution Project { get; set; }

        /// <summary>
        /// Works like the parent's GetRealRule: When is parsed once, and the value of Project at
        /// that moment is copied into the rule.
        /// </summary>
        public ContextExpression GetRealRule()
        {
            if (realRule == null && When != null)
            {
                realRule = When.ToObject<ContextExpression>();
                realRule.project = Project;
            }

            return realRule;
        }
    }
}
