/*
 * Drives the EvtLogLstBuilder set through evtLogBuilder. constructLogList creates a fresh list and
 * then builds it, and getEvtLogLst returns that list, so the builder must be set first.
 */
using System;
using System.Collections.Generic;

namespace SysVulnCheck
{
    class LogRetriever
    {
        private EvtLogLstBuilder _evtLogBuilder;

        public EvtLogLstBuilder evtLogBuilder
        {
            set
            {
                _evtLogBuilder = value;
            }
        }

        public List<EvtLog> getEvtLogLst()
        {
            return _evtLogBuilder.evtLogs;
        }

        public void constructLogList()
        {
            Console.WriteLine("Reading Event Logs...");
            _evtLogBuilder.createNewEvtLogLst();
            _evtLogBuilder.buildList();
        }
    }
}
