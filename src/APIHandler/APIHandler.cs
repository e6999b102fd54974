using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Net;

namespace APIHandler
{
    // All network traffic from unpack monitor goes throu this class to handle the web stats and trackers
    public class APIHandler
    {
        // WebClient that holds all global settings
        public static WebClient client = new WebClient();

        // The domain API Calles are Sendt to
        private static string Domain = "https://stats.example/UnpackMonitor/api/index.php?output=xml&";

        /// <summary>
        /// Saves the given password to a filename
        /// </summary>
        /// <param name="password">Password to save</param>
        /// <param name="filename">Rar filename that was unlocked</param>
        public static void SavePassword(string password, string filename)
        {
            SendRequest(Domain + "method=stats.savepassword&" + "password=" + WebUtility.UrlEncode(password) + "&" + "filename=" + WebUtility.UrlEncode(filename)); 
        }


        /// <summary>
        /// Gets a number of passwords from the db
        /// </summary>
        /// <param name="filename">The filename we want the passwords for</param>
        /// <returns>List of passwords</returns>
        public static List<string> GetPasswords(string filename)
        {
            string response = SendRequest(Domain + "method=stats.getpassword&" + "filename=" + WebUtility.UrlEncode(filename));

            List<string> result = new List<string>();

            // Check if somewhere down the track we got an response at all...
            if (!String.IsNullOrEmpty(response))
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(response);

                XmlNodeList nodes = document.GetElementsByTagName("Passwords");
                
                for (int i = 0; i < nodes.Count; i++)
                {
                    result.Add(nodes.Item(i).InnerText);
                }
            } 

            return result;
        }


        /// <summary>
        /// Saves an error message to the DB
        /// </summary>
        public static void SaveError(string message, string id)
        {
            SendRequest(Domain + "method=stats.saveerror&" + "message=" + WebUtility.UrlEncode(message) + "&" + "id=" + WebUtility.UrlEncode(id)); 
        }


        /// <summary>
        /// Registers a user as having used the application
        /// </summary>
        public static void RegisterUser(string timestamp, string status, string version)
        {
            SendRequest(Domain + "method=stats.userregistration&" + "timestamp=" + WebUtility.UrlEncode(timestamp) + "&status=" + WebUtility.UrlEncode(status) + "&version=" + WebUtility.UrlEncode(version)); 
        }

        /// <summary>
        /// Gets the topics used in the help tab
        /// </summary>
        public static  Dictionary<string, string> GetHelpTopics()
        {
            string response = SendRequest(Domain + "method=stats.gethelptopics");

            // Create the result dictionary
            Dictionary<string, string> result = new Dictionary<string, string>();

            // Check if we got anything back at all
            if (!String.IsNullOrEmpty(response))
            {
                // Prepare the body we will parse
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(response);

                // Find all nodes in with the element HelpTopics
                XmlNodeList nodes = document.GetElementsByTagName("HelpTopics");

                // If there is more then 0 nodes loop throug all forund HelpTopic items
                if (nodes.Count > 0)
                {
                    // Gets the first node in the nodeList (most likly just one)
                    XmlNode currentNode = nodes.Item(0);

                    // Loop throug all topics  found one of the help topics
                    for (int i = 0; i < currentNode.ChildNodes.Count; i++)
                    {
                        // Gets the currently itterated node
                        XmlNode temp = currentNode.ChildNodes[i];

                        // As we expect every entry to have both a title and body, this should always equal 2 in length
                        if (temp.ChildNodes.Count == 2)
                        {
                            result.Add(temp.ChildNodes[0].InnerText, temp.ChildNodes[1].InnerText);
                        }
                    }
                }
            } 

            return result;
        }


        /// <summary>
        /// Gets the topics used in the changelog tab
        /// </summary>
        public static Dictionary<string, string> GetChangelogTopics()
        {
            string response = SendRequest(Domain + "method=stats.getchangelogtopics");

            // Create the result dictionary
            Dictionary<string, string> result = new Dictionary<string, string>();

            // Check if we got anything back at all
            if (!String.IsNullOrEmpty(response))
            {
                // Prepare the body we will parse
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(response);

                // Find all nodes in with the element Changelogs
                XmlNodeList nodes = document.GetElementsByTagName("Changelogs");

                // If there is more then 0 nodes loop throug all forund Changelog items
                if (nodes.Count > 0)
                {
                    // Gets the first node in the nodeList (most likly just one)
                    XmlNode currentNode = nodes.Item(0);

                    // Loop throug all changetopics found
                    for (int i = 0; i < currentNode.ChildNodes.Count; i++)
                    {
                        // Gets the currently itterated node
                        XmlNode temp = currentNode.ChildNodes[i];

                        // As we expect every entry to have both a title and body, this should always equal 2 in length
                        if (temp.ChildNodes.Count == 2)
                        {
                            result.Add(temp.ChildNodes[0].InnerText, temp.ChildNodes[1].InnerText);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Central method to send all the requests. Uses the WebClient defined at the very top
        /// </summary>
        private static string SendRequest(string request)
        {
            string result = "";

            try
            {
                result = client.DownloadString(request);
            }
            catch (Exception) { }

            return result;
        }




    }
}
