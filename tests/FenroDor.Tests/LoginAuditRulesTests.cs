/*
 * Builds login audits from hand-made EvtLog lists and checks the chain, repeat and address rules
 * in the tables that ComplexLoginAuditBuilder fills. Logon places every event at a fixed offset
 * from T0, so each case's timing is set only by its seconds argument. Audit wires a new director
 * and builder for every call, so no state carries from one case to the next. Each case then checks
 * stats_table1 to stats_table6 by row count or by column value.
 */
using System;
using System.Data;
using System.Linq;
using SysVulnCheck;
using Xunit;

namespace FenroDor.Tests
{
    /// <summary>
    /// The rules of ComplexLoginAuditBuilder, run as Program runs it: threshold 5, chain gap 300 s.
    /// </summary>
    public class LoginAuditRulesTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 1, 5, 10, 0, 0);

        /// <summary>
        /// Every event shares the domain, logon process and workstation fields; only the id,
        /// offset, address, user and logon type vary. The type defaults to 3, and the lone type-3
        /// failure below is counted as remote.
        /// </summary>
        private static EvtLog Logon(int id, int seconds, string ip, string user, int type = 3)
        {
            return new EvtLog(id, seconds, ip, "CORP", user, type, "NtLmSsp", "-", "W", T0.AddSeconds(seconds));
        }

        private static LoginAudit Audit(params EvtLog[] logs)
        {
            LoginAuditLogsDirector director = new LoginAuditLogsDirector(new ConcreteResultObject());
            // The threshold 5 means a chain needs five attempts before it reaches stats_table2 or
            // stats_table3; 300 is the gap, in seconds, that ends a chain.
            director.loginAuditBuilder = new ComplexLoginAuditBuilder(logs.ToList(), 5, 300);
            // constructLoginAudit fills the audit that getLoginAudit returns, so the two calls
            // must run in this order.
            director.constructLoginAudit();
            return director.getLoginAudit();
        }

        [Fact]
        public void AttemptChains_BreakOnTimeAddressAndUser()
        {
            // A gap of 300 s or more.
            LoginAudit byTime = Audit(Logon(4625, 0, "203.0.113.5", "a"), Logon(4625, 10, "203.0.113.5", "a"),
                Logon(4625, 20, "203.0.113.5", "a"), Logon(4625, 320, "203.0.113.5", "a"), Logon(4625, 330, "203.0.113.5", "a"));
            // Offsets 0, 10 and 20, then 320 and 330: the 300 s jump splits the five failures into
            // chains of 3 and 2, neither reaches 5, and both chain tables stay empty.
            Assert.Equal(0, byTime.stats_table2.Rows.Count);
            Assert.Equal(0, byTime.stats_table3.Rows.Count);

            // Another address.
            LoginAudit byAddress = Audit(Logon(4625, 0, "203.0.113.5", "a"), Logon(4625, 10, "203.0.113.5", "a"),
                Logon(4625, 20, "203.0.113.5", "a"), Logon(4625, 30, "203.0.113.5", "a"), Logon(4625, 40, "203.0.113.6", "a"));
            // Four failures from one address and one from another give a chain of 4, which is
            // below the threshold.
            Assert.Equal(0, byAddress.stats_table2.Rows.Count);
            Assert.Equal(0, byAddress.stats_table3.Rows.Count);

            // Another user breaks only the per-user chains.
            LoginAudit byUser = Audit(Logon(4625, 0, "203.0.113.5", "a"), Logon(4625, 10, "203.0.113.5", "a"),
                Logon(4625, 20, "203.0.113.5", "a"), Logon(4625, 30, "203.0.113.5", "b"), Logon(4625, 40, "203.0.113.5", "b"));
            Assert.Equal(0, byUser.stats_table2.Rows.Count);
            // The per-source chain ignores the user, so all five failures form one chain of 5 and
            // produce exactly one row.
            DataRow bySrc = byUser.stats_table3.Rows.Cast<DataRow>().Single();
            Assert.Equal(5, bySrc["attempts_count"]);
            // Users are listed in the order they first appear, each followed by ", ", including
            // the last one.
            Assert.Equal(@"CORP\a, CORP\b, ", bySrc["users"]);

            // A lone remote failure is a chain of its own.
            LoginAudit lone = Audit(Logon(4625, 0, "45.155.205.12", "Administrator"));
            // A single failure still counts in stats_table1, so the per-user counts do not depend
            // on the threshold.
            Assert.Equal(1, lone.stats_table1.Rows.Cast<DataRow>().Single()["remote_failed_count"]);
        }

        [Fact]
        public void RepeatsWithin4Seconds_CountOnce()
        {
            // The local offsets 0, 3 and 7 count twice, because the 3 s event folds into the first
            // one. The remote offsets 100 and 102 count once.
            LoginAudit audit = Audit(Logon(4624, 0, "127.0.0.1", "a", 2), Logon(4624, 3, "127.0.0.1", "a", 2), Logon(4624, 7, "127.0.0.1", "a", 2),
                Logon(4624, 100, "203.0.113.5", "b", 10), Logon(4624, 102, "203.0.113.5", "b", 10));

            DataRow a = audit.stats_table1.Rows.Cast<DataRow>().Single(row => row["user"].ToString() == @"CORP\a");
            Assert.Equal(2, a["local_successful_count"]);
            DataRow b = audit.stats_table1.Rows.Cast<DataRow>().Single(row => row["user"].ToString() == @"CORP\b");
            Assert.Equal(1, b["remote_successful_count"]);
            // The remote pair also gives one row in stats_table4, so repeats are dropped there as
            // well.
            Assert.Equal(1, audit.stats_table4.Rows.Count);
        }

        [Fact]
        public void PrivateAndReservedAddresses_LeftOutOfPublicTables()
        {
            LoginAudit audit = Audit(
                Logon(4624, 0, "10.0.0.5", "a", 10), Logon(4624, 10, "169.254.1.1", "a", 10), Logon(4624, 20, "192.0.2.9", "a", 10),
                Logon(4625, 30, "172.16.0.1", "b"), Logon(4625, 40, "fe80::1", "b"), Logon(4625, 50, "2001:db8::1", "b"), Logon(4625, 60, "198.51.100.1", "b"));

            // Of the three remote successes, the private and link-local addresses are left out and
            // only the reserved documentation-range address stays.
            Assert.Equal("192.0.2.9", audit.stats_table4.Rows.Cast<DataRow>().Single()["source_ip"]);
            // The failures follow the same rule for IPv4 and IPv6. The surviving rows keep the
            // input order.
            Assert.Equal(new[] { "2001:db8::1", "198.51.100.1" }, audit.stats_table6.Rows.Cast<DataRow>().Select(row => row["source_ip"].ToString()));
        }
    }
}
