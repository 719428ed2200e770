/*
 * Plain data holder for a workspace path, a string-to-string map of the codebases under it, and
 * two sync flags. It has no logic, and the map stays null until a caller sets it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PriteDor.Extension.Bean
{
    public class CodebaseInfo
    {
        /// <summary>
        /// 当前工作区
        /// </summary>
        public string WorkspacePath { get; set; }
        
        /// <summary>
        /// 工作区下的所有codebase
        /// </summary>
        public Dictionary<String, String> CodebaseIds { get; set; }
        
        
        /// <summary>
        /// 是否已经同步
        /// </summary>
        public Boolean HasSynced { get; set; }
        
        /// <summary>
        /// 是否强制同步
        /// </summary>
        public Boolean ForceSynced { get; set; }
    }
}
