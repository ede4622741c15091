/*
 * Builder base for LoginAudit. createNewLoginAudit must run first to create the product. Each
 * abstract build step then fills one list or table on it, and the loginAudit property hands the
 * result back.
 */
namespace SysVulnCheck
{
    abstract class LoginAuditBuilder
    {
        protected LoginAudit _loginAudit;

        public abstract void buildLocalLoginList();
        public abstract void buildLocal4625List();
        public abstract void buildLocal4624List();
        public abstract void buildTheRestLogsList();
        public abstract void buildRdp4625List();
        public abstract void buildRdp4624List();
        public abstract void buildRdp4625_d_List();
        public abstract void buildRdp4624_d_List();
        public abstract void buildSSH4625List();
        public abstract void buildFTP4625List();

        public abstract void buildStatsTable1();
        public abstract void buildStatsTable2();
        public abstract void buildStatsTable3();
        public abstract void buildStatsTable4();
        public abstract void buildStatsTable5();
        public abstract void buildStatsTable6();

        /// <summary>
        /// Wraps the given result in a new LoginAudit and replaces any audit built before it. The
        /// build steps act on this instance, so they need this call first.
        /// </summary>
        public void createNewLoginAudit(ResultObject ro)
        {
            _loginAudit = new LoginAudit(ro);
        }

        public LoginAudit loginAudit
        {
            get { return _loginAudit; }
        }

    }
}
