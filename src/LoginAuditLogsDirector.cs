/*
 * Director that drives a LoginAuditBuilder through a fixed sequence. A builder must be assigned
 * through the setter before constructLoginAudit runs. Afterwards, getLoginAudit returns the built
 * audit from that builder.
 */
using System;

namespace SysVulnCheck
{
    class LoginAuditLogsDirector
    {
        private LoginAuditBuilder _loginAuditBuilder;
        private ResultObject _ro;

        public LoginAuditLogsDirector(ResultObject ro)
        {
            _ro = ro;
        }

        public LoginAuditBuilder loginAuditBuilder
        {
            set { _loginAuditBuilder = value; }
        }

        /// <summary>
        /// Returns the builder's current audit. This is null until constructLoginAudit has run.
        /// </summary>
        public LoginAudit getLoginAudit()
        {
            return _loginAuditBuilder.loginAudit;
        }

        /// <summary>
        /// Creates the audit, then fills all log lists and then all six stats tables. The tables
        /// come after the lists so that a builder can compute them from lists that are already
        /// filled.
        /// </summary>
        public void constructLoginAudit()
        {
            Console.WriteLine("Processing Event Logs...");
            _loginAuditBuilder.createNewLoginAudit(_ro);
            _loginAuditBuilder.buildLocalLoginList();
            _loginAuditBuilder.buildLocal4625List();
            _loginAuditBuilder.buildLocal4624List();
            _loginAuditBuilder.buildTheRestLogsList();
            _loginAuditBuilder.buildRdp4625List();
            _loginAuditBuilder.buildRdp4624List();
            _loginAuditBuilder.buildRdp4625_d_List();
            _loginAuditBuilder.buildRdp4624_d_List();
            _loginAuditBuilder.buildSSH4625List();
            _loginAuditBuilder.buildFTP4625List();
            _loginAuditBuilder.buildStatsTable1();
            _loginAuditBuilder.buildStatsTable2();
            _loginAuditBuilder.buildStatsTable3();
            _loginAuditBuilder.buildStatsTable4();
            _loginAuditBuilder.buildStatsTable5();
            _loginAuditBuilder.buildStatsTable6();
        }
    }
}
