using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;

namespace SysVulnCheck.Decorators
{
    /// <summary>
    /// Decorator that adds a "users_groups_logs" table of user and group creations and group-member
    /// additions from the Security log.
    /// </summary>
    class UsersDataCollector : ResultObjectDecor
    {
        public UsersDataCollector(ResultObject resultToBeDecorated) : base(resultToBeDecorated)
        {
        }

        public override DataSet getResultDataSet()
        {
            DataSet resultSet = base.getResultDataSet();
            Trace.WriteLine("collectingUsersData");
            Console.WriteLine("Collecting users and groups info...");

            LogRetriever logRetriever = new LogRetriever();
            logRetriever.evtLogBuilder = new LogsUGBuilder();
            logRetriever.constructLogList();
            List<EvtLog> ug_logs = logRetriever.getEvtLogLst();

            DataTable logs = new DataTable("users_groups_logs");
            logs.Columns.Add("event_id", typeof(Int32));
            logs.Columns.Add("event_record_id", typeof(Int32));
            logs.Columns.Add("domain", typeof(string));
            logs.Columns.Add("name", typeof(string));
            logs.Columns.Add("member", typeof(string));
            logs.Columns.Add("group", typeof(string));
            logs.Columns.Add("log_time", typeof(DateTime));

            // Creations (4720, 4731) carry the domain and name; member additions carry the member
            // in param1 and the group in param2.
            foreach (EvtLog el in ug_logs)
            {
                logs.Rows.Add(el.event_id, el.event_record_id, el.domain, el.user, el.param1, el.param2, el.log_time);
            }

            resultSet.Tables.Add(logs);
            return resultSet;
        }

        public override string getDescription()
        {
            return base.getDescription() + ", UsersDataCollector";
        }
    }
}
