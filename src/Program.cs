/*
 * Checks whether any one of the given websites answers, by HTTP GET or ping, and whether every
 * listed TCP port can be opened, then prints yes or no and returns 0 or -1. Main walks the
 * arguments once, in order. It collects -p pairs into a shared static list, sets the static silent
 * and output flags, and tests each other argument as a website until one succeeds. The check
 * methods read those flags, so a flag only affects output for the arguments after it. After the
 * loop, CheckPorts runs each collected pair through CheckPort and the port result is combined with
 * the website result.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PingWebsite
{
    /// <summary>
    /// One -p request: the host name as typed and the port parsed from the argument after it; the
    /// port is not range-checked here.
    /// </summary>
    internal struct PortCheckTestEntry
    {
        public string strServerName;
        public int nPortNumber;
    }

    class Program
    {
        static private bool _bSilentMode = false;
        static private bool _bOutputHTTPResponse = false;
        /// <summary>
        /// Filled by Main while it parses arguments, and read only after the parsing loop ends.
        /// </summary>
        static private List<PortCheckTestEntry> _listPortCheckTestEntries = new List<PortCheckTestEntry>();

        static int Main(string[] saArguments)
        {
            if (saArguments.Length == 0)
            {
                ShowUsage();
                return (-1);
            }

            // bResult becomes true only when a website test succeeds, so with no website and no
            // ports it stays false; an argument list of just -s yields no and -1.
            bool bResult = false;
            bool bWebsiteTried = false;
            for (int nArgument = 0; nArgument < saArguments.Length; ++nArgument)
            {
                if (saArguments[nArgument] == "-p")
                {
                    // -p needs two following arguments: for "-p host 80", 0 + 2 = 2 < 3 passes,
                    // while "-p host" gives 2 >= 2 and ends with usage.
                    if ((nArgument + 2) >= saArguments.Length)
                    {
                        ShowUsage();

                        return (-1);
                    }

                    PortCheckTestEntry ptKeyPair;
                    ptKeyPair.strServerName = saArguments[nArgument + 1];

                    try
                    {
                        // Parse throws on non-numeric or overflowing text, which is caught below;
                        // negative numbers parse and only fail later in CheckPort.
                        ptKeyPair.nPortNumber = Int32.Parse(saArguments[nArgument + 2]);
                    }
                    catch
                    {
                        Console.WriteLine(String.Format("'{0}' is an invalid port number.", saArguments[nArgument + 2]));
                        
                        ShowUsage();
                        return (-1);
                    }

                    _listPortCheckTestEntries.Add(ptKeyPair);
                    // Skips the host and port so they are not taken as website addresses.
                    nArgument += 2;
                }
                else
                if (saArguments[nArgument] == "-s")
                {
                    _bSilentMode = true;
                }
                else
                if (saArguments[nArgument] == "-o")
                {
                    _bOutputHTTPResponse = true;
                }
                else
                {
                    // Set before the attempt. It lets the port check below know a site result must
                    // count.
                    bWebsiteTried = true;
                    if (IsWebsiteAccessible(saArguments[nArgument]))
                    {
                        bResult = true;
                        // Breaking here means later websites are not tried, and any -p, -s or -o
                        // after this argument is never read.
                        break;
                    }
                }
            }

            if (_listPortCheckTestEntries.Count > 0)
            {
                // CheckPorts is evaluated first, so every port is tested even when all websites
                // failed. If no website was named, the port result stands alone; otherwise both
                // must pass, e.g. ports true and site false give false.
                bResult = (CheckPorts(_listPortCheckTestEntries) && (!bWebsiteTried || bResult));
            }

            if (!_bSilentMode)
            {
                Console.WriteLine(bResult ? "yes" : "no");
            }

            if (!bResult)
            {
                return (-1);
            }

            return (0);
        }

        static void ShowUsage()
        {
            Console.WriteLine("Usage:    PingWebSite [-p <server name> <port number>]... [-s]");
            Console.WriteLine("                      [-o] <website address> [<website address>...]");
            Console.WriteLine("          -p specifies to check for whether port <port number>");
            Console.WriteLine("             can be opened on server <server name>.");
            Console.WriteLine("             Note that '-p <server name> <port number>' may be specified");
            Console.WriteLine("             multiple times to check more than one port.");
            Console.WriteLine("          -s specifies to operate in silent mode.");
            Console.WriteLine("          -o specifies to output HTTP responses.");
            Console.WriteLine("          <website address> specifies a site to ping or, if preceded with");
            Console.WriteLine("          'http', a web page URL to retrieve.");
            Console.WriteLine("Output:   'yes' if all tasks successful (0 result code); otherwise 'no'");
            Console.WriteLine("          (-1 result code).");
            Console.WriteLine("");
            Console.WriteLine("Example:  PingWebsite -p localhost 443 http://microsoft.com pingtarget.example");
            Console.WriteLine("          This would specify to first attempt to retrieve the HTML home page of");
            Console.WriteLine("          microsoft.com and then, should an error occur, to ping pingtarget.example.");
            Console.WriteLine("          An attempt would then be made to open port 443 on server 'localhost'.");
        }

        static bool IsWebsiteAccessible(string strWebsiteAddress)
        {
            bool bResult = false;

            // The prefix match is case-sensitive and also covers https; anything else, including
            // HTTP in capitals, is pinged as a host name.
            if (strWebsiteAddress.StartsWith("http"))
            {
                if (!_bSilentMode)
                {
                    Console.WriteLine(String.Format("Performing HTTP GET for URL '{0}'", strWebsiteAddress));
                }

                try
                {
                    // Any exception while creating the request or getting the response is
                    // swallowed below and leaves the result false, with no message. The reader is
                    // disposed when the try block ends, and the body is only read when it is to be
                    // printed.
                    WebRequest req = WebRequest.Create(strWebsiteAddress);
                    using System.IO.StreamReader sr = new System.IO.StreamReader(req.GetResponse().GetResponseStream());
                    if (!_bSilentMode && _bOutputHTTPResponse)
                    {
                        Console.WriteLine("Response:");
                    
                        String strResponseLines = sr.ReadLine();
                        while (strResponseLines != null)
                        {
                            Console.WriteLine("   " + strResponseLines);
                            strResponseLines = sr.ReadLine();
                        }
                    }

                    bResult = true;
                }
                catch
                {
                }

            }
            else
            {
                if (!_bSilentMode)
                {
                    Console.WriteLine(String.Format("Performing ping for URL '{0}'", strWebsiteAddress));
                }

                using Ping pPing = new Ping();
                try
                {
                    // Any reply status other than Success, such as a timeout, counts as failure.
                    bResult = (pPing.Send(strWebsiteAddress).Status == IPStatus.Success);
                }
                catch(Exception exception)
                {
                    // This message is written even in silent mode.
                    Console.WriteLine(String.Format("Caught error '{0}' during attempt to ping website.", exception.Message));
                }
            }

            if (!_bSilentMode)
            {
                Console.WriteLine(String.Format("Request {0}", bResult ? "SUCCEEDED" : "FAILED"));
            }

            return (bResult);
        }

        static bool CheckPort(string strServerName, int nPortNumber)
        {
            bool bResult = false;

            if (!_bSilentMode)
            {
                Console.WriteLine(String.Format("Attempting to open socket on server '{0}' port {1}", strServerName, nPortNumber));
            }

            // Only the first resolved address is tried. A lookup failure, a name with no addresses
            // and a port outside the valid range are reported as a FAILED result.
            try
            {
                IPAddress ipAddress = Dns.GetHostEntry(strServerName).AddressList[0];
                using Socket sSocket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                // Connect blocks until the connection is made or throws; the socket is disposed as
                // soon as the try block ends, so only whether the port accepts a connection is
                // tested.
                sSocket.Connect(ipAddress, nPortNumber);
                bResult = true;
            }
            catch (Exception exception)
            {
                if (!_bSilentMode)
                {
                    Console.WriteLine(String.Format("Error returned:  '{0}'", exception.Message));
                }
            }

            if (!_bSilentMode)
            {
                Console.WriteLine(String.Format("Opening socket {0}", bResult ? "SUCCEEDED" : "FAILED"));
            }

            return (bResult);
        }

        static bool CheckPorts(List<PortCheckTestEntry> listPortCheckTestEntries)
        {
            bool bResult = true;
            // No early exit: every entry is checked and reported even after one has failed.
            foreach (PortCheckTestEntry ptteKeyPair in listPortCheckTestEntries)
            {
                if (!CheckPort(ptteKeyPair.strServerName, ptteKeyPair.nPortNumber))
                {
                    bResult = false;
                }
            }

            return (bResult);
        }

    }
}
