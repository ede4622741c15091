/*
 * Wraps one group of related logon events, such as a failure chain or a remote success with its
 * preceding network logons.
 */
using System.Collections.Generic;

namespace SysVulnCheck
{
    class RdpConnLog
    {
        private List<EvtLog> _logs_462x;

        public RdpConnLog(List<EvtLog> logs_462x)
        {
            _logs_462x = logs_462x;
        }

        public List<EvtLog> logs_462x
        {
            get
            {
                return _logs_462x;
            }
            set
            {
                _logs_462x = value;
            }
        }
    }
}
