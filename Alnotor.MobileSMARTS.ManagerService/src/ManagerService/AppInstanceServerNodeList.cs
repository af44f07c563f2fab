/*
 * Keeps the server nodes of all application instances and ties each node's lifetime to the list:
 * removing or clearing a node disposes it, which stops its servers. Lookups match on the instance
 * Id and return the first match or null. The info methods turn nodes into instance descriptions
 * for callers. Add and FindById lock on the list while changing or searching it.
 */
using System;
using System.Collections.Generic;
using Cassini;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.ManagerService
{
    public class AppInstanceServerNodeList : IDisposable
    {
        private List<AppInstanceServerNode> _list = new List<AppInstanceServerNode>();

        ~AppInstanceServerNodeList()
        {
            Dispose();
        }

        public int Count
        {
            get
            {
                return _list.Count;
            }
        }

        /// <summary>
        /// Creates the node without starting anything; its servers are started separately.
        /// </summary>
        public AppInstanceServerNode Add(AppInstance inst)
        {
            AppInstanceServerNode lAppServers = AppInstanceServerNode.CreateNode(inst);
            lock (_list)
                _list.Add(lAppServers);
            return lAppServers;
        }

        public AppInstanceServerNode Get(int idx)
        {
            return _list[idx];
        }

        public AppInstanceServerNode FindById(string appInstId)
        {
            lock (_list)
                return _list.Find(
                    delegate(AppInstanceServerNode node)
                    {
                        return node.Instance.Id == appInstId;
                    }
                    );
        }

        /// <summary>
        /// Disposes the node before removing it, so its data and print servers are stopped.
        /// </summary>
        public void RemoveAt(int idx)
        {
            _list[idx].Dispose();
            _list.RemoveAt(idx);
        }

        public void Remove(AppInstanceServerNode node)
        {
            node.Dispose();
            _list.Remove(node);
        }

        /// <summary>
        /// Every node is disposed before the list is emptied.
        /// </summary>
        public void Clear()
        {
            foreach(AppInstanceServerNode lAppServers in _list)
            {
                lAppServers.Dispose();
            }
            _list.Clear();
        }

        public void Dispose()
        {
            Clear();
        }

        /// <summary>
        /// Includes only instances with server settings, LocalServerMode on and the data service
        /// enabled. Others are left out even if their print server is enabled.
        /// </summary>
        public AppInstanceInfoList GetServerInstanceInfoList(string currentServerAddress)
        {
            AppInstanceInfoList lRes = new AppInstanceInfoList();

            foreach(AppInstanceServerNode node in _list)
            {
                if (node.InstanceSettings.HasServerSettings)
                {
                    if (node.InstanceSettings.LocalServerMode)
                    {
                        if (node.InstanceSettings.ServerSettings.DataService.Enabled)
                        {
                            lRes.Add(node.CreateAppInstanceInfo(currentServerAddress));
                        }
                    }
                }
            }

            return lRes;
        }

        /// <summary>
        /// Returns null when no node has the given Id.
        /// </summary>
        public AppInstanceInfo GetInstanceInfoById(string currentServerAddress, string id)
        {
            AppInstanceServerNode lInstNode = _list.Find(
                delegate(AppInstanceServerNode i)
                {
                    return i.Instance.Id == id;
                }
            );

            if (lInstNode == null)
                return null;

            return lInstNode.CreateAppInstanceInfo(currentServerAddress);

        }
    }
}
