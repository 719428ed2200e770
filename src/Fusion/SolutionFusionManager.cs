/*
 * Keeps one IFusionServer per open solution, plus one global server while no solution is open. A
 * new server is taken from the pooled list when it has entries; otherwise MEF resolves one, which
 * builds a new FusionServer that shares the same helper process. The first request after a
 * solution opens moves the global server to that solution instead of creating another.
 * DeleteFusionServer and DisposeAll dispose the servers they drop.
 */
using EnvDTE;
using EnvDTE80;
using System;
using System.Collections.Generic;
using System.Linq;
using PriteDor.Extension.Mef;
using PriteDor.Extension.MyProject;

namespace PriteDor.Extension.Fusion
{
    public class SolutionFusionManager
    {
        /// <summary>
        /// Keyed by the Solution object that SolutionHelper returns.
        /// </summary>
        private static Dictionary<Solution, IFusionServer> _fusionServers = new Dictionary<Solution, IFusionServer>();
        private static List<IFusionServer> _unusedFusionList = new List<IFusionServer>();
        private static IFusionServer _globalFusionServer = null;

        /// <summary>
        /// Example: with no solution open, the first call creates the global server. After solution
        /// A opens, the next call moves that same server to A and clears the global slot, so a
        /// later call with no solution open takes or creates another server.
        /// </summary>
        public static IFusionServer GetFusionServer()
        {
            var currentSolution = SolutionHelper.GetCurrentSolution();

            if (currentSolution == null)
            {
                if (_globalFusionServer != null)
                {
                    return _globalFusionServer;
                }
                else
                {
                    if (_unusedFusionList.Count > 0)
                    {
                        _globalFusionServer = _unusedFusionList[0];
                        _unusedFusionList.RemoveAt(0);
                    }
                    else
                    {
                        _globalFusionServer = MefBootstrapper.Resolve<IFusionServer>();
                    }
                    return _globalFusionServer;
                }
            }
            
            // 是否有缓存fusion server, 没有则寻找一个空闲
            if (!_fusionServers.ContainsKey(currentSolution))
            {
                IFusionServer fusion = null;
                // 否则是否存在全局的fusion server
                if (_globalFusionServer != null)
                {
                    fusion = _globalFusionServer;
                    _globalFusionServer = null;                    
                }
                else
                {
                    // 创建一个新的
                    if (_unusedFusionList.Count() > 0)
                    {
                        fusion = _unusedFusionList[0];
                        _unusedFusionList.RemoveAt(0);
                    }
                    else
                    {
                       fusion = MefBootstrapper.Resolve<IFusionServer>();
                    }
                }
                _fusionServers.Add(currentSolution, fusion);
            }
            return _fusionServers[currentSolution];
        }
        
        /// <summary>
        /// Disposes and forgets the server of the current context. With no solution and no global
        /// server it disposes the first pooled server instead; with a solution that has no server
        /// it does nothing.
        /// </summary>
        public static void DeleteFusionServer()
        {
            var currentSolution = SolutionHelper.GetCurrentSolution();
            if (currentSolution == null)
            {
                if (_globalFusionServer != null)
                {
                    _globalFusionServer.Dispose();
                    _globalFusionServer = null;
                    return;
                }
                else
                {
                    if (_unusedFusionList.Count > 0)
                    {
                        var fusion = _unusedFusionList[0];
                        _unusedFusionList.RemoveAt(0);
                        fusion?.Dispose();
                    }
                    return;
                }
            }

            if (_fusionServers.ContainsKey(currentSolution))
            {
                var fusion = _fusionServers[currentSolution];
                _fusionServers.Remove(currentSolution);
                fusion?.Dispose();                
            }
        }

        

        /// <summary>
        /// Disposes every server held here and empties the map and the list. Each Dispose lowers
        /// FusionServer's shared instance count, so the helper is killed once no instance remains.
        /// </summary>
        public static void DisposeAll()
        {
            // 释放全局引用
            if (_globalFusionServer != null)
            {
                _globalFusionServer.Dispose();
                _globalFusionServer = null;
            }
            
            // 释放所有解决方案关联的服务器
            foreach (var fusion in _fusionServers.Values)
            {
                fusion?.Dispose();
            }
            
            _fusionServers.Clear();

            // 释放未使用的服务器
            foreach (var fusion in _unusedFusionList)
            {
                fusion?.Dispose();
            }
            
            _unusedFusionList.Clear();
        }
    }
}
