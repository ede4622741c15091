/*
 * Base for builders that fill an EvtLog list: createNewEvtLogLst must run before buildList appends
 * to _evtLogs, which evtLogs exposes.
 */
using System.Collections.Generic;

namespace SysVulnCheck
{
    abstract class EvtLogLstBuilder
    {
        protected List<EvtLog> _evtLogs;

        public abstract void buildList();

        public void createNewEvtLogLst()
        {
            _evtLogs = new List<EvtLog>();
        }

        public List<EvtLog> evtLogs
        {
            get
            {
                return _evtLogs;
            }
        }

    }
}
