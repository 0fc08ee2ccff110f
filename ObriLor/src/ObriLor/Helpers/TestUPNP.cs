/*
 * Sends the port number to a remote HTTP endpoint and counts the test as passed only when the
 * reply text equals that number in decimal. Any other reply fails, and is shown only when show is
 * true. Any exception, such as a network error, always shows a message box and returns false.
 */
using System;
using System.Net;
using System.Windows;

namespace ObriLor.Helpers
{
    static class TestUPNP
    {
        public static bool IsPortConnected(int port, bool show = false)
        {
           
            try
            {
                using (WebClient wc = new WebClient())
                {
                    string datareceived = wc.DownloadString("http://www.service.example/Admin/TestPortForwarded?port=" + port);
                    if (datareceived != port.ToString())
                    {
                        if (show)
                            MessageBox.Show(datareceived);
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format("error connecting to port ({0})\n{1}", port, e.Message));
                return false;
            }
        }

    }
}
