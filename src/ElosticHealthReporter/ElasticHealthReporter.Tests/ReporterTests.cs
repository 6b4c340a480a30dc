using Xunit;
using static ElasticHealthReporter.Tests.Run;

namespace ElasticHealthReporter.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpSwitchPrintsUsage()
        {
            // With no cluster and the help switch, the program only prints usage, so no mail is
            // expected.
            var run = new Run("/?", null);

            Assert.Contains("USAGE:", run.Output);
            Assert.Contains("/?      Display this help message", run.Output);
            Assert.Contains("/d      Display the Cluster information on console and send email message", run.Output);
            Assert.Empty(run.Mails);
        }

        [Fact]
        public void UnknownSwitchPrintsErrorAndUsageAndLogsIt()
        {
            var run = new Run("/x", null);

            Assert.StartsWith("Error: unrecognized or incomplete command line.", run.Output);
            Assert.Contains("USAGE:", run.Output);
            // The log line repeats the full command line in brackets after the error text.
            Assert.Contains("[ERROR] *** unrecognized or incomplete command line. [ElasticHealthReporter.exe /x]", run.Log);
        }
    }

    public class ReportTests
    {
        [Fact]
        public void DebugSwitchPrintsGreenClusterReportAndMailsNothingWhenNotifyIsRed()
        {
            // The first Cluster argument becomes the localhost node, and here it holds the master
            // role, so the host reads as Master. With Notify set to red, a green cluster sends no
            // mail.
            var run = new Run("/d", Cluster("master,data", "data"), BothServices, "Notify", "red");

            Assert.Contains("ReplicationService10.2 *** Status: Running", run.Output);
            Assert.Contains("GroupIDElasticSearchService10 *** Status: Running", run.Output);
            Assert.Contains("Host Name:           localhost (Master)", run.Output);
            Assert.Contains("Cluster Name:        groupid", run.Output);
            Assert.Contains("Cluster Status:      Green", run.Output);
            // Both nodes carry the data role, so the data node count equals the node count.
            Assert.Contains("Number Of Nodes:     2", run.Output);
            Assert.Contains("Number Of DataNodes: 2\n", run.Output);
            // The two indices have 1 and 2 primary shards, which gives 3 primaries. One replica of
            // each, placed on the second node, doubles that to 6 active shards with none left
            // unassigned.
            Assert.Contains("ActivePrimaryShards: 3\nActiveShards:        6\nUnassigned Shards:   0", run.Output);
            // The fields come from Cluster's values in this order: index, health, docs count,
            // deleted docs, status.
            Assert.Contains("groupid-objects - green - 120 - 4 - open", run.Output);
            Assert.Contains("groupid-history - green - 3400 - 12 - open", run.Output);
            Assert.DoesNotContain("Emailing", run.Output);
            Assert.Empty(run.Mails);
        }

        [Fact]
        public void ScheduledRunMailsYellowClusterReportAndPrintsNothing()
        {
            // Empty arguments make a scheduled run, which prints nothing. With only one node the
            // replicas stay unassigned, so the cluster is yellow with 3 active shards. Notify
            // yellow lets that report be mailed.
            var run = new Run("", Cluster("master,data"), BothServices, "Notify", "yellow");

            Assert.Equal("", run.Output);
            // Assert.Single also checks that exactly one mail arrived. Run has already
            // base64-decoded its body.
            string mail = Assert.Single(run.Mails);
            Assert.Contains("Subject: localhost(Master) Cluster Health Report\n", mail);
            Assert.Contains("> Yellow</strong>", mail);
            Assert.Contains("<TD> ActiveShards</TD> <TD> 3 ", mail);
            Assert.Contains("<TD>groupid-objects</TD> <TD align=\"center\"> yellow ", mail);
            Assert.Contains("<TD>groupid-history</TD> <TD align=\"center\"> yellow ", mail);
        }

        [Fact]
        public void NodeDifferenceAndRedClusterMailWarnings()
        {
            // Cluster gives 2 nodes while ClusterConfigurednodes says 3, so the mail gets the
            // warning subject and notes the configured count.
            var nodeDifference = new Run("", Cluster("master,data", "data"), BothServices, "Notify", "nodematch", "ClusterConfigurednodes", "3");
            string mail = Assert.Single(nodeDifference.Mails);
            Assert.Contains("Subject: ***Health Warning*** - localhost(Master) Cluster Health Report", mail);
            Assert.Contains("(Differnce found. Configured nodes = 3)", mail);

            // A single master-only node has no data role, so no shard can be placed and the
            // cluster reports red.
            var red = new Run("", Cluster("master"), BothServices, "ClusterConfigurednodes", "0");
            mail = Assert.Single(red.Mails);
            Assert.Contains("Subject: ***Health Warning*** - localhost(Master) Cluster Health Report", mail);
            Assert.Contains("> Red</strong>", mail);
        }

        [Fact]
        public void RefusedMailIsNotReportedAsSent()
        {
            var run = new Run("/d", Cluster("master,data", "data"), BothServices, "SMTPPassword", "wrong");

            Assert.Contains("Authentication credentials invalid", run.Output);
            Assert.DoesNotContain("Email sent successfuly.", run.Output);
            Assert.Empty(run.Mails);
        }

        [Fact]
        public void UnreachableClusterMailsTheException()
        {
            // Nothing listens on 9200, so the program fails. The test requires non-empty console
            // output and expects the mail body to repeat it after "Main Exception: ".
            var run = new Run("", null);

            string mail = Assert.Single(run.Mails);
            Assert.Contains("Subject: ***Health Warning*** - Exception Occoured Cluster Health Report", mail);
            Assert.NotEqual("", run.Output.Trim());
            Assert.Contains("Main Exception: " + run.Output.Trim(), mail);
        }

        [Fact]
        public void EmptyUrlReportsTheLocalNodeThroughGroupID()
        {
            var run = new Run("/d", Cluster("master,data", "data"), BothServices, "ElasticSearchUrl", "", "Notify", "red");

            Assert.StartsWith("The utility require GroupID to generate report.", run.Output);
            Assert.Contains("Cluster Name:        groupid", run.Output);
            Assert.Contains("groupid-objects - green - 120 - 4 - open", run.Output);
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void StoppedElasticSearchServiceMailsWarning()
        {
            var run = new Run("/d", Cluster("master,data", "data"), "ReplicationService11", "Notify", "red", "ServiceName", "ReplicationService11");

            Assert.Contains("ReplicationService11 *** Status: Running", run.Output);
            Assert.Contains("GroupIDElasticSearchService10 *** Status: Stopped", run.Output);
            Assert.Contains("Subject: ***Health Warning*** - localhost(Master) Cluster Health Report", Assert.Single(run.Mails));
        }

        [Fact]
        public void StoppedReplicationServiceMailsWarningOnTheMasterOnly()
        {
            // Only the Elasticsearch service is running, so the replication service shows as
            // Stopped. On the master node this sends a warning mail.
            var master = new Run("/d", Cluster("master,data", "data"), "GroupIDElasticSearchService10", "Notify", "red");
            Assert.Contains("ReplicationService10.2 *** Status: Stopped", master.Output);
            Assert.Contains("Subject: ***Health Warning*** - localhost(Master) Cluster Health Report", Assert.Single(master.Mails));

            // With the roles swapped, localhost is data-only and reported as Slave. The same
            // stopped replication service then produces no mail.
            var slave = new Run("/d", Cluster("data", "master,data"), "GroupIDElasticSearchService10", "Notify", "red");
            Assert.Contains("Host Name:           localhost (Slave)", slave.Output);
            Assert.Empty(slave.Mails);
        }
    }
}
