/*
 * Orders file-download hosts by comparing their Host_priority strings, so "8" sorts before "9".
 */
using System;
using System.Collections.Generic;
using EftUpdateAgent.Vo;

namespace EftUpdateAgent
{
    class ICPFileServerPriority : IComparer<Host_Info>
    {

        #region IComparer<Host_Info> 成员

        public int Compare(Host_Info x, Host_Info y)
        {
            return x.Host_priority.CompareTo(y.Host_priority);
        }

        #endregion
    }
}
