/*
 * Adds the login-audit results to a wrapped result object by decorating it. LoginAudit holds the
 * login log lists and six statistics tables, all filled from outside through plain get/set
 * properties by a LoginAuditBuilder subclass. When asked for its data set, it takes the wrapped
 * object's DataSet and appends the six tables to it. Its description is the wrapped description
 * with its own tag added. The stats tables must be set before getResultDataSet is called.
 */
using System.Collections.Generic;
using System.Data;

namespace SysVulnCheck
{
    class LoginAudit : ResultObjectDecor
    {

        /// <summary>
        /// Log lists set by the builder. Two hold RdpConnLog entries and the rest hold EvtLog
        /// entries; none are read inside this class.
        /// </summary>
        private List<EvtLog> _the_rest_logs;
        private List<EvtLog> _local_login_logs;
        private List<EvtLog> _local_4625_logs;
        private List<EvtLog> _local_4624_logs;
        private List<RdpConnLog> _rdp_4625_logs;
        private List<RdpConnLog> _rdp_4624_logs;
        private List<EvtLog> _rdp_4625_logs_d;
        private List<EvtLog> _rdp_4624_logs_d;
        private List<EvtLog> _ssh_4625_logs_d;
        private List<EvtLog> _ftp_4625_logs_d;

        /// <summary>
        /// Statistics tables that getResultDataSet appends, in order from 1 to 6.
        /// </summary>
        private DataTable _stats_table1;
        private DataTable _stats_table2;
        private DataTable _stats_table3;
        private DataTable _stats_table4;
        private DataTable _stats_table5;
        private DataTable _stats_table6;

        private DataSet _stats_dataSet;

        public LoginAudit(ResultObject resultToBeDecorated) : base(resultToBeDecorated){}

        /// <summary>
        /// Gets the wrapped result's DataSet and adds all six stats tables to it.
        /// DataTableCollection.Add throws on a null table, so every stats table must be built
        /// first. It also throws on a table that already belongs to a DataSet, so this should run
        /// once per audit object.
        /// </summary>
        public override DataSet getResultDataSet()
        {
            DataSet data_set = base.getResultDataSet();
            data_set.Tables.Add(_stats_table1);
            data_set.Tables.Add(_stats_table2);
            data_set.Tables.Add(_stats_table3);
            data_set.Tables.Add(_stats_table4);
            data_set.Tables.Add(_stats_table5);
            data_set.Tables.Add(_stats_table6);

            return data_set;
        }

        /// <summary>
        /// Appends this decorator's tag to the wrapped description. For example, a wrapped "Base"
        /// gives "Base, LoginAudit", and each further decorator extends the chain in the same way.
        /// </summary>
        public override string getDescription(){
            return base.getDescription() + ", LoginAudit";
        }

        public List<EvtLog> the_rest_logs
        {
            get { return _the_rest_logs; }
            set { _the_rest_logs = value; }
        }

        public List<EvtLog> local_login_logs
        {
            get { return _local_login_logs; }
            set { _local_login_logs = value; }
        }

        public List<EvtLog> local_4625_logs
        {
            get { return _local_4625_logs; }
            set { _local_4625_logs = value; }
        }

        public List<EvtLog> local_4624_logs
        {
            get { return _local_4624_logs; }
            set { _local_4624_logs = value; }
        }

        public List<RdpConnLog> rdp_4625_logs
        {
            get { return _rdp_4625_logs; }
            set { _rdp_4625_logs = value; }
        }

        public List<RdpConnLog> rdp_4624_logs
        {
            get { return _rdp_4624_logs; }
            set { _rdp_4624_logs = value; }
        }
        public DataTable stats_table1
        {
            get { return _stats_table1; }
            set { _stats_table1 = value; }
        }

        public DataTable stats_table2
        {
            get { return _stats_table2; }
            set { _stats_table2 = value; }
        }

        public DataTable stats_table3
        {
            get { return _stats_table3; }
            set { _stats_table3 = value; }
        }

        public DataTable stats_table4
        {
            get { return _stats_table4; }
            set { _stats_table4 = value; }
        }

        public DataTable stats_table5
        {
            get { return _stats_table5; }
            set { _stats_table5 = value; }
        }

        public DataTable stats_table6
        {
            get { return _stats_table6; }
            set { _stats_table6 = value; }
        }

        public List<EvtLog> rdp_4625_logs_d
        {
            get { return _rdp_4625_logs_d; }
            set { _rdp_4625_logs_d = value; }
        }

        public List<EvtLog> rdp_4624_logs_d
        {
            get { return _rdp_4624_logs_d; }
            set { _rdp_4624_logs_d = value; }
        }

        public List<EvtLog> ssh_4625_logs_d
        {
            get { return _ssh_4625_logs_d; }
            set { _ssh_4625_logs_d = value; }
        }

        public List<EvtLog> ftp_4625_logs_d
        {
            get { return _ftp_4625_logs_d; }
            set { _ftp_4625_logs_d = value; }
        }

        public DataSet stats_dataSet
        {
            get { return _stats_dataSet; }
            set { _stats_dataSet = value; }
        }
        
    }

}
