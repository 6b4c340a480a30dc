/*
 * Runs once as a console job that checks an Elasticsearch cluster and two Windows services, then
 * mails an HTML report. Main reads settings and handles the /d and /? switches. It queries the
 * services through ServiceController, then uses a NEST client for cluster state, node info, health
 * and the index listing. Two StringBuilders grow in step: a plain-text summary for the console and
 * HTML for the mail. The shared Status flag collects the failure conditions and later drives both
 * the alert decision and the warning prefix Notifier.SendEmail puts on the subject. An exception
 * that escapes the main try is mailed as an exception report.
 */
using Elasticsearch.Net;
using Imanami.Common.Elastic;
using Nest;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceProcess;
using System.Text;

namespace ElaticHealthReporter
{
    class Program
    {

        /// <summary>
        /// Set by the /d switch. When true, progress and the text summary are written to the
        /// console and the run waits for Enter before exiting.
        /// </summary>
        public static bool pArgs = false;

        /// <summary>
        /// Builds a client bound to a single URL with a custom source serializer. Inferred field
        /// names are lowercased, the default index is lowercased when one is given, and basic
        /// authentication uses the passed credentials.
        /// </summary>
        private static ElasticClient GetClient(string url, string defaultIndex,bool isDebug,string userName,string password)
        {
            var connectionSettings = new ConnectionSettings(new SingleNodeConnectionPool(new Uri(url)),
                new ConnectionSettings.SourceSerializerFactory((builtin, connSettings) =>
               new GroupIDNullableSerializer(builtin, connSettings)));

            connectionSettings.DefaultFieldNameInferrer(p => p.ToLowerInvariant());
            // Failed requests throw instead of returning invalid responses. Errors from the State,
            // Info and Health calls in Main therefore land in its outer catch, and so does any
            // error from the Cat call.
            connectionSettings.ThrowExceptions(true);

            if (!string.IsNullOrEmpty(defaultIndex))
            {
                connectionSettings.DefaultIndex(defaultIndex.ToLowerInvariant());
            }
            if (isDebug)
            {
                // Buffers request and response bodies so they can be read back from responses when
                // debugging.
                connectionSettings.DisableDirectStreaming(true);
            }

            connectionSettings.BasicAuthentication(userName, password);


            return new ElasticClient(connectionSettings);
        }



        static void Main(string[] args)
        {

            bool Status                = true;
            string NodeName            = string.Empty;
            string NodeRole            = string.Empty;
            bool SvcStopped            = false;

            // A missing setting yields 0. A non-numeric value throws here, before the try block
            // starts, so that failure is neither logged nor mailed.
            int ConfiguredNodes        = Convert.ToInt32(ConfigurationManager.AppSettings["ClusterConfigurednodes"]);

            string ElasticSearchURL      = ConfigurationManager.AppSettings["ElasticSearchUrl"];
            string ElasticSearchUserName = ConfigurationManager.AppSettings["ElasticSearchUserName"];
            string elasticSearchPassword = ConfigurationManager.AppSettings["ElasticSearchPassword"];
            string AlertType             = ConfigurationManager.AppSettings["Notify"];
            string svcName               = ConfigurationManager.AppSettings["ServiceName"];

            // Default Windows service name used when ServiceName is not configured.
            if (String.IsNullOrEmpty(svcName))
            {
                svcName = "ReplicationService10.2";
            }

            Notifier.LogFile("************************** START **************************", "INFO");
            Notifier.LogFile("Elastic Health Reporter - Report generation starting ..... ", "INFO");

            StringBuilder StrBldr = new StringBuilder();
            StringBuilder StrHTML = new StringBuilder();
            bool ErrorLocalHost   = false;
            string tmpUrl         = string.Empty;

            try
            {

                // If any of URL, user or password is missing, ErrorLocalHost makes the run use
                // Helper.GetClient() later instead of the configured endpoint.
                if ( string.IsNullOrEmpty(ElasticSearchURL) || string.IsNullOrEmpty(ElasticSearchUserName) || string.IsNullOrEmpty(elasticSearchPassword) )
                {
                    Console.WriteLine("The utility require GroupID to generate report.");
                    ErrorLocalHost = true;
                }
                
                if (!string.IsNullOrEmpty(ElasticSearchURL))
                {
                    tmpUrl = ElasticSearchURL.Replace("http://", "");
                    tmpUrl = tmpUrl.Replace("https://", "");
                    tmpUrl = tmpUrl.Replace(":9200", "");
                    tmpUrl = tmpUrl.Replace("/", "");
                }


                if (!string.IsNullOrEmpty(ElasticSearchURL))
                {
                    if(ElasticSearchURL.EndsWith("/") == false)
                    {
                        ElasticSearchURL = ElasticSearchURL + "/";
                    }
                        

                }


                  


                // Usage text is built on every run but printed only for /? or an unrecognized
                // switch.
                StringBuilder SBUsage = new StringBuilder();
                SBUsage.AppendLine(" ");
                SBUsage.AppendLine("USAGE:");

                SBUsage.AppendLine("     /?      Display this help message");
                SBUsage.AppendLine("     /d      Display the Cluster information on console and send email message");
                SBUsage.AppendLine(" ");


                SBUsage.AppendLine("             Use without any switch to schedule with Task scheduler.It will send email message");
                SBUsage.AppendLine(" ");
                SBUsage.AppendLine("Press Enter to continue. ");


                // Only the first argument is inspected. "/d" is matched case-insensitively, "/?"
                // exactly. Anything else prints usage, waits for Enter and exits without a report
                // or mail.
                if (args.Length >0)
                {
                    if (args[0].ToLower() == "/d") 
                    { 
                        pArgs = true;
                        Notifier.LogFile(string.Format("Provided argument: {0} **** pArgs: {1}", args[0], pArgs), "INFO"); 

                    }
                    else if(args[0] == "/?")
                    {
                        Console.WriteLine(SBUsage);
                        Console.ReadLine();
                        return;
                    }
                    else
                    {
                        Console.WriteLine("Error: unrecognized or incomplete command line.");

                        Notifier.LogFile("unrecognized or incomplete command line. [ElasticHealthReporter.exe " + args[0] + "]", "ERROR");

                        Console.WriteLine(SBUsage);
                        Console.ReadLine();
                        return;
                    }

                        
                }

                if (pArgs)
                {
                    Console.WriteLine("Start scanning Elastic cluster information");
                }

                StrHTML.AppendLine("<HTML> <body>");
                StrHTML.AppendLine("<H3> Elastic Health Report on " + System.DateTime.Now.ToString() + " </H3>");
                // The HostName and Role placeholders are replaced after the node loop, once the
                // matching node is known.
                StrHTML.AppendLine("<H2>     For Host: <%HostName%> (<%Role%>) </H2>");


                StrHTML.AppendLine("</BR><p><span style=\"color: #0000ff;\"><strong>Service Information:</strong></span></p>");
                StrHTML.AppendLine("<table> <tbody> <tr> <td><strong>Service Name</strong></td> <td><strong>Status</strong></td> </tr>");




                Notifier.LogFile("Start scanning services status", "INFO");

                // Host part of the URL, or the local machine name when no URL is set. Used to
                // match node hosts and as the fallback for the HostName placeholder.
                string thisMachine = string.IsNullOrEmpty(tmpUrl) ? System.Environment.MachineName : tmpUrl;

                StrBldr.AppendLine("Start scanning services");
                try
                {
                    ServiceController ESSvcController;

                    // With no URL the parameterless controller targets the local machine.
                    // Otherwise the URL's host part is used as the Windows machine name to query.
                    if(string.IsNullOrEmpty(tmpUrl))
                    {
                        ESSvcController = new ServiceController();
                    }
                    else
                    {
                        ESSvcController = new ServiceController(svcName, tmpUrl);
                    }



                    // Required for the parameterless constructor, which has no service name until
                    // this assignment.
                    ESSvcController.ServiceName = svcName;

                    string tmpColor = string.Empty;

                    // A stopped first service only records SvcStopped here. It lowers Status
                    // later, and only if this host turns out to be the master node.
                    if (ESSvcController.Status.ToString() == "Running")
                    {
                        tmpColor = "#008000";
                        
                    }
                    else
                    {

                        SvcStopped = true;


                        tmpColor = "#ff0000"; 
                    }


                    StrBldr.AppendLine(" ");
                    StrBldr.AppendLine(ESSvcController.DisplayName + " *** Status: " + ESSvcController.Status.ToString());
                    StrHTML.AppendLine("<tr><td>&nbsp;" + ESSvcController.DisplayName + "</td><td><strong><span style=\"color: " + tmpColor + ";\"> " + ESSvcController.Status.ToString() + "</span></strong></td></tr>");


                    // The same controller is pointed at a second, fixed service name. Unlike the
                    // first service, a non-running state here fails Status directly.
                    ESSvcController.ServiceName = "GroupIDElasticSearchService10";


                    if (ESSvcController.Status.ToString() == "Running")
                    {
                        tmpColor = "#008000";

                    }
                    else
                    {
                        Status = false;
                        tmpColor = "#ff0000";
                    }


                    StrBldr.AppendLine(ESSvcController.DisplayName + " *** Status: " + ESSvcController.Status.ToString());
                    StrHTML.AppendLine("<tr><td>&nbsp;" + ESSvcController.DisplayName + "</td><td><strong><span style=\"color: " + tmpColor + ";\"> " + ESSvcController.Status.ToString() + "</span></strong></td></tr>");

                }
                catch (Exception SvcEx)
                {
                    // Any failure querying either service, such as an unknown name or missing
                    // rights, marks the report unhealthy. The privilege-denied case also adds a
                    // plain-text note for the console. Full details are logged and written into
                    // the HTML while the service table is still open.
                    Status = false;
                    if (SvcEx.Source.Equals("System.ServiceProcess", StringComparison.OrdinalIgnoreCase) 
                        && (SvcEx.Message.IndexOf("This operation might require other privileges", StringComparison.OrdinalIgnoreCase) > -1))
                    {
                        StrBldr.AppendLine("Error Scanning services on specified computer");
                        StrBldr.AppendLine("Message: " + SvcEx.Message);
                    }
                    string LogMessageExp = string.Format("Main Exception: {0} {1} Inner Exception: {2} {1} StackTrace: {3} {1} TargetSite: {4}",
                        SvcEx.Message, Environment.NewLine, SvcEx.InnerException, SvcEx.StackTrace, SvcEx.TargetSite);
                    string LogMessageExpHtml = string.Format("Main Exception: {0} <BR><BR> Inner Exception: {1} <BR><BR> StackTrace: {2} <BR><BR> TargetSite: {3}",
                     SvcEx.Message, SvcEx.InnerException, SvcEx.StackTrace, SvcEx.TargetSite);
                    Notifier.LogFile(LogMessageExp, "ERROR");
                    StrHTML.AppendLine("</BR><p><span style=\"color: #0000ff;\"><strong>Exception Information:</strong></span></p>");
                    StrHTML.AppendLine(string.Format("<BR><strong><span style=\"color: {0};\"> {1}</span></strong></td></tr>", "#ff0000", LogMessageExpHtml));
                }

                Notifier.LogFile("Scanning of services complete", "INFO");


                StrHTML.AppendLine("</tbody></table><BR>");
                StrHTML.AppendLine("<p><span style=\"color: #0000ff;\"><strong>Cluster General inforamtion:</strong></span></p>");
            
                
                Notifier.LogFile("Start creating client to get Elastic cluster information ..... ", "INFO");



                // Chooses the fallback client when settings were incomplete. Otherwise it connects
                // to the configured URL without a default index or debug buffering.
                var client =  ErrorLocalHost ? Helper.GetClient() : GetClient(ElasticSearchURL, string.Empty,false, ElasticSearchUserName, elasticSearchPassword);
                
                // The cluster state is read once so each node's id can be compared with MasterNode
                // inside the loop.
                var clusterStateResponse = client.Cluster.State();

                var nodeReponse = client.Nodes.Info();
                Notifier.LogFile("Cluster Nodes Count: "+ nodeReponse.Nodes.Count().ToString(), "INFO");
                Notifier.LogFile(string.Format("Cluster Nodes Server Error : {0}", nodeReponse.ServerError), "INFO");

                int cntr = 1;

                try
                {
                    // Scans all nodes for one whose Host equals thisMachine. If none matches,
                    // NodeName and NodeRole stay empty.
                    foreach (var kv in nodeReponse.Nodes)
                    {

                        Notifier.LogFile(string.Format("{0} - Node Host: {1} *** Node Key : {2} *** Machine Name: {3}", cntr, kv.Value.Host, kv.Key, thisMachine), "INFO");

                        // Case-insensitive match, so Host "ES01" matches thisMachine "es01". The
                        // role is "Master" when the node id equals the cluster's master node id,
                        // otherwise "Slave".
                        if (kv.Value.Host.ToLower() == thisMachine.ToLower())
                        {

                            Notifier.LogFile("Host and Machine name matched", "INFO");

                            NodeName = kv.Value.Host;
                            NodeRole = kv.Key == clusterStateResponse.MasterNode ? "Master" : "Slave";
                            Notifier.LogFile(string.Format("{0} - Node Host: {1} *** Node Key : {2} *** Machine Name: {3} *** Role: {4}", cntr, kv.Value.Host, kv.Key, thisMachine, NodeRole), "INFO");
                        }


                        cntr++;

                    }
                }
                catch (Exception Ex)
                {
                    // An exception inside the loop, such as a node with a null Host, stops the
                    // traversal. Values from a node matched earlier are kept.
                    Notifier.LogFile(string.Format("Nodes triversing Exception: {0} *** Inner Exception: {1} *** StackTrace: {2} *** TargetSite: {3}",
                        Ex.Message, Ex.InnerException, Ex.StackTrace, Ex.TargetSite), "ERROR");
                }

                // The first service being down only counts as unhealthy on the master node.
                if (SvcStopped && NodeRole == "Master")
                {
                    Status = false;
                }


                // Falls back to the URL host or local machine name when no node matched. The role
                // then stays empty and the header shows "()".
                if (string.IsNullOrEmpty(NodeName))
                {
                    StrHTML.Replace("<%HostName%>", thisMachine);
                }
                else
                {
                    StrHTML.Replace("<%HostName%>", NodeName);
                }

                StrHTML.Replace("<%Role%>", NodeRole);


                Notifier.LogFile("Successfuly created client to get Elastic cluster information ..... ", "INFO");

                var clusterHealthReponse = client.Cluster.Health();


                // A data-node count that differs from ClusterConfigurednodes fails Status when
                // Notify is empty or contains "nodematch". For example, Notify "red" ignores the
                // mismatch, while "red%nodematch" does not. The mismatch is still shown in both
                // reports either way.
                if(clusterHealthReponse.NumberOfDataNodes != ConfiguredNodes)
                {
                    if (string.IsNullOrEmpty(AlertType) || (!string.IsNullOrEmpty(AlertType) && AlertType.IndexOf("nodematch", StringComparison.OrdinalIgnoreCase) > -1))
                    {
                        Status = false;
                    }
                }

                StrBldr.AppendLine("Host Name:           " + NodeName + " (" + NodeRole + ")");
                StrBldr.AppendLine(" ");
                StrBldr.AppendLine("Cluster Name:        " + clusterHealthReponse.ClusterName);
                StrBldr.AppendLine("Cluster Status:      " + clusterHealthReponse.Status.ToString());
                StrBldr.AppendLine("Cluster TimedOut:    " + clusterHealthReponse.TimedOut.ToString());
                StrBldr.AppendLine("Number Of Nodes:     " + clusterHealthReponse.NumberOfNodes.ToString());
                if (clusterHealthReponse.NumberOfDataNodes == ConfiguredNodes)
                {
                    StrBldr.AppendLine("Number Of DataNodes: " + clusterHealthReponse.NumberOfDataNodes.ToString());
                }
                else
                {
                    StrBldr.AppendLine("Number Of DataNodes: " + clusterHealthReponse.NumberOfDataNodes.ToString() + " (Differnce found.Configured nodes = "+ ConfiguredNodes +")");
                }

                StrBldr.AppendLine("ActivePrimaryShards: " + clusterHealthReponse.ActivePrimaryShards.ToString());
                StrBldr.AppendLine("ActiveShards:        " + clusterHealthReponse.ActiveShards.ToString());
                StrBldr.AppendLine("Unassigned Shards:   " + clusterHealthReponse.UnassignedShards.ToString());
                StrBldr.AppendLine(" ");


                StrHTML.AppendLine("<Table>");
                StrHTML.AppendLine("<TR><TD> Cluster Name</TD> <TD>" + clusterHealthReponse.ClusterName + " </TD></TR>");
                
                string tmpClrFore = string.Empty;
                string tmpClrBack = "transparent";

                // Only Red fails Status; Yellow is merely highlighted. A status string other than
                // these three leaves the text colour empty.
                switch (clusterHealthReponse.Status.ToString())
                {
                    case "Green":
                        tmpClrFore = "#008000";
                        break;
                    case "Red":
                        tmpClrFore = "#ff0000";
                        Status = false;
                        break;
                    case "Yellow":
                        tmpClrFore = "#ffff00";
                        tmpClrBack = "black";
                        break;
                }

                

                StrHTML.AppendLine(string.Format("<TR><TD> Cluster Status</TD> <TD><strong><span style=\"color: {0} ; background-color: {1} ; \"> {2}</strong></span></TD></TR>",
                    tmpClrFore,tmpClrBack, clusterHealthReponse.Status));
                StrHTML.AppendLine("<TR><TD> Cluster TimedOut </TD> <TD>" + clusterHealthReponse.TimedOut.ToString() + "  </TD></TR>");
                StrHTML.AppendLine("<TR><TD> Number Of Nodes</TD> <TD> " + clusterHealthReponse.NumberOfNodes.ToString() +"  </TD></TR>");

                if (clusterHealthReponse.NumberOfDataNodes == ConfiguredNodes)
                {
                    StrHTML.AppendLine("<TR><TD> Number Of DataNodes</TD> <TD>" + clusterHealthReponse.NumberOfDataNodes.ToString() + "  </TD></TR>");
                }
                else
                {
                    StrHTML.AppendLine("<TR><TD> Number Of DataNodes</TD> <TD>" + clusterHealthReponse.NumberOfDataNodes.ToString() + " <strong><span style=\"color: #ff0000;\"> (Differnce found. Configured nodes = " + ConfiguredNodes + ")  </span></strong> </TD></TR>");
                }

                StrHTML.AppendLine("<TR><TD> ActivePrimaryShards</TD> <TD>" + clusterHealthReponse.ActivePrimaryShards.ToString() + " </TD></TR> ");
                StrHTML.AppendLine("<TR><TD> ActiveShards</TD> <TD> " + clusterHealthReponse.ActiveShards.ToString() + "  </TD></TR>");
                StrHTML.AppendLine("<TR><TD> Unassigned Shards</TD> <TD> " + clusterHealthReponse.UnassignedShards.ToString() + "  </TD></TR>");
                StrHTML.AppendLine("</Table>"); 


                StrHTML.AppendLine("</BR><p><span style=\"color: #0000ff;\"><strong>Cluster Indice inforamtion:</strong></span></p>");
                // Lists every index. Each record adds one text line and one HTML table row.
                var indices =  client.Cat.Indices();


                StrBldr.AppendLine("Index, Health, DocsCount, DocsDeleted, Status");


                StrHTML.AppendLine("</BR><Table>");
                StrHTML.AppendLine("<TR><TD><b>Index</b></TD> <TD align=\"center\"><b> Health</b></TD> <TD align=\"center\"><b>DocsCount </b></TD> <TD align=\"center\"> <b>DocsDeleted</b> </TD> <TD align=\"center\"><b> Status</b> </TD> </B></TR>");
                foreach (var record in indices.Records)
                {



                    StrBldr.AppendLine(record.Index + " - " + record.Health + " - " + record.DocsCount + " - " + record.DocsDeleted + " - " + record.Status);


                    StrHTML.AppendLine("<TR><B><TD>" + record.Index + "</TD> <TD align=\"center\"> " + record.Health + " </TD> <TD align=\"center\"> " + record.DocsCount + " </TD> <TD align=\"center\"> " 
                        + record.DocsDeleted + " </TD> <TD align=\"center\"> " + record.Status + " </TD> </B></TR>");
                }
                StrHTML.AppendLine("</Table>");

                
                StrHTML.AppendLine("</Br></body> </HTML>");

                Notifier.LogFile("Message for display and email process completed ..... ", "INFO");

                // An empty Notify means mail is always sent. Otherwise it holds one token or
                // several separated by '%', e.g. "yellow%red".
                bool isSendEmail = string.IsNullOrEmpty(AlertType);


                if (isSendEmail == false)
                {

                    List<string> ToNotify = new List<string>();

                    if (AlertType.Contains("%"))
                    {
                        ToNotify.AddRange(AlertType.Split('%'));
                    }
                    else
                    {
                        ToNotify.Add(AlertType);
                    }

                    
                    foreach (string str in ToNotify)
                    {
                        // Once a token enables sending, the remaining tokens are skipped;
                        // unrecognized tokens are ignored. "red" and "nodematch" both send when
                        // Status is false, "all" always sends, and "yellow" sends only when the
                        // cluster status is yellow.
                        if (!isSendEmail)
                        {
                            switch (str.ToLower())
                            {
                                case "red":
                                case "nodematch":
                                    isSendEmail = !Status;
                                    break;
                                case "all":
                                    isSendEmail = true;
                                    break;
                                case "yellow":
                                    isSendEmail = clusterHealthReponse.Status.ToString().Equals("yellow", StringComparison.OrdinalIgnoreCase);
                                    break;
                            }
                        }
                    }
                }



                if (pArgs)
                {
                    Console.WriteLine(" ");
                    Console.WriteLine(StrBldr);
                    Console.WriteLine(" ");

                    if (isSendEmail)
                    {
                        Console.WriteLine("Emailing this information is in process now.... Please wait.. ");
                    }

                }




                // Example: NodeName "es01" with role "Master" gives "es01(Master)". With no node
                // matched, the subject starts with a space: " Cluster Health Report".
                string MailSubj = NodeName;

                if (!string.IsNullOrEmpty(NodeRole))
                {
                    MailSubj = MailSubj + "(" + NodeRole + ")"; 
                }


                if (isSendEmail)
                {
                    // isSendEmail now holds the send result, so the confirmation below prints only
                    // when the mail actually went out.
                    isSendEmail = Notifier.SendEmail(StrHTML, Status, MailSubj);
                }


                if (pArgs)
                {
                    Console.WriteLine(" ");
                    if (isSendEmail)
                    {
                        Console.WriteLine("Email sent successfuly. "); 
                    }
                    Console.WriteLine(" ");
                    Console.WriteLine("Press ENTER to continue. ");
                    Console.ReadLine();
                    // In /d mode Main returns here, so the closing log lines below are written
                    // only in runs without a switch or after the outer catch.
                    return;
                }
            }
            catch(Exception ExMain)
            {
                // Reached by any uncaught error, for example a failed cluster request. Whatever
                // HTML was built so far gets an exception section and closing tags.
                Status = false;

                string LogMessageMainExp = string.Format("Main Exception: {0} {1} Inner Exception: {2} {1} StackTrace: {3} {1} TargetSite: {4}",
                        ExMain.Message, Environment.NewLine, ExMain.InnerException, ExMain.StackTrace, ExMain.TargetSite);
                string LogMessageMainExpHtml = string.Format("Main Exception: {0} <BR><BR> Inner Exception: {1} <BR><BR> StackTrace: {2} <BR><BR> TargetSite: {3}",
                 ExMain.Message, ExMain.InnerException, ExMain.StackTrace, ExMain.TargetSite);
                Notifier.LogFile(LogMessageMainExp, "ERROR");
                StrHTML.AppendLine("</BR><p><span style=\"color: #0000ff;\"><strong>Exception Information:</strong></span></p>");
                StrHTML.AppendLine(string.Format("<BR><strong><span style=\"color: {0};\"> {1}</span></strong></td></tr>", "#ff0000", LogMessageMainExpHtml));

                StrHTML.AppendLine("</body> </HTML>");



                // Sent regardless of Notify and /d. Because Status is false, the subject becomes
                // "***Health Warning*** - Exception Occoured Cluster Health Report".
                Notifier.SendEmail(StrHTML, Status, "Exception Occoured");
                Console.WriteLine((ExMain.InnerException ?? ExMain).Message);
            }
            Notifier.LogFile("Elastc Health Reporter - Report generation completed..... ", "INFO");
            Notifier.LogFile("*************************** END ***************************", "INFO");

        }
    }
}
