/*
 * Runs a Windows service that answers discovery requests. OnStart launches a worker thread that
 * waits ten seconds, creates the single TerminalInquireHandler and then logs a heartbeat every
 * four seconds. The handler's thread blocks on UDP port 8038 and reads each datagram as an IP
 * address in text. It connects back to that address on TCP port 8037 and writes the machine name
 * with its first IPv4 address. OnStop aborts the worker, then the receive thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace TerminalService
{
    class TerminalInquireHandler
    {
        private UdpClient udpReceiver = null;
        /// <summary>
        /// The instance is a singleton kept in static fields: the first call opens the socket and
        /// starts the receive thread, and later calls just return the same instance.
        /// </summary>
        public static TerminalInquireHandler start()
        {
            if (handler == null)
            {
                handler = new TerminalInquireHandler();
            }
            return handler;
        }

        /// <summary>
        /// Does nothing before start; otherwise it aborts the receive thread, whose catch logs the
        /// abort.
        /// </summary>
        public static void stop()
        {
            if (handler == null)
                return;
            receiveThread.Abort();
        }

        private TerminalInquireHandler()
        {
            if (udpReceiver == null)
            {
                // IPv4 only; if binding port 8038 throws, handler stays null and the exception
                // propagates out of start.
                udpReceiver = new UdpClient(8038, AddressFamily.InterNetwork);
            }
            if (receiveThread == null)
            {
                // Receive blocks until a datagram arrives, so the loop gets its own thread instead
                // of holding up the service worker.
                receiveThread = new Thread(new ThreadStart(this.receiveInquire));
                receiveThread.Start();
                MyLoger.WriteEntry("TerminalInquireHandler.TerminalInquireHandler", DateTime.Now.ToLongTimeString() + " - Thread starting.");
            }
        }
        private void receiveInquire()
        {
            try
            {
                while (receiving)
                {
                    if (udpReceiver != null)
                    {
                        IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
                        // Any failure with one datagram, including an unparsable address thrown
                        // from sendHostInfos, is logged and the loop receives again.
                        try
                        {
                            byte[] data = udpReceiver.Receive(ref endPoint);
                            MyLoger.WriteEntry("TerminalInquireHandler.receiverInquire", "received UDP data:" + Encoding.Default.GetString(data));
                            sendHostInfos(data);
                        }
                        catch (Exception e2)
                        {
                            MyLoger.WriteEntry("TerminalInquireHandler.receiverInquire", e2.ToString());
                        }
                    }
                }
            }
            catch (ThreadAbortException tae)
            {
                MyLoger.WriteEntry("TerminalInquireHandler.receiverInquire", DateTime.Now.ToLongTimeString() + " - Thread abort signaled.");
            }
        }

        private void sendHostInfos(byte[] hostIp)
        {
            string sIp= Encoding.Default.GetString(hostIp);
            IPAddress sendIp = IPAddress.Parse(sIp);
            IPEndPoint sendPoint = new IPEndPoint(sendIp, 8037);
            TcpClient tcpSender = new TcpClient();
            try
            {
                tcpSender.Connect(sendPoint);
                NetworkStream stream = tcpSender.GetStream();
                StreamWriter writer = new StreamWriter(stream);
                string myIp = getLocalIp();
                if (myIp != null)
                {
                    string msg = Environment.MachineName + "(" + myIp + ")";
                    writer.Write(msg);
                    MyLoger.WriteEntry("TerminalInquireHandler.sendHostInfos", "to: " + sIp + ":8037;" + msg + DateTime.Now.ToLongTimeString());
                }
                else
                {
                    MyLoger.WriteEntry("TerminalInquireHandler.sendHostInfos", "Could not get local IP address!" + DateTime.Now.ToLongTimeString());
                }
                // Closing the writer flushes its buffered message to the stream before the
                // connection is closed.
                writer.Close();
                stream.Close();
            }
            catch (Exception e2) {
                MyLoger.WriteEntry("TerminalInquireHandler.sendHostInfos", e2.ToString());
            }
            finally
            {
                // tcpSender is created before the try, so this runs even when Connect throws.
                tcpSender.Close();
            }
        }

        /// <summary>
        /// Logs every address the DNS lookup returns, then takes the first IPv4 one; the result is
        /// null if only IPv6 addresses come back.
        /// </summary>
        private string getLocalIp()
        {
            string hostName = "";
            string myIp=null;
            IPAddress[] myIpAddresses = Dns.GetHostAddresses(hostName);
            for (int i = 0; i < myIpAddresses.Length; i++)
            {
                MyLoger.WriteEntry("getLocalIp", myIpAddresses[i].ToString());
            }
            for (int i = 0; i < myIpAddresses.Length; i++)
            {
                if (myIpAddresses[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    myIp = myIpAddresses[i].ToString();
                    break;
                }
            }
            return myIp;
        }

        private string getMachineName()
        {
            return Environment.MachineName;
        }

        private static TerminalInquireHandler handler = null;
        private static Thread receiveThread = null;
        private static bool receiving = true;
    }

    public class TerminalService : ServiceBase
    {
        Thread listenAndSendIpThread;
        private IContainer components;
        public TerminalService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            MyLoger.WriteEntry("TerminalService.OnStart", "service started.");
            // A new worker starts only when none exists or the old one is unstarted or finished;
            // ThreadState is a flag set, hence the bitwise test.
            if (listenAndSendIpThread == null || (listenAndSendIpThread.ThreadState
                       & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped)) != 0)
            {
                MyLoger.WriteEntry("TerminalService.OnStart", DateTime.Now.ToLongTimeString() + " - Starting the listenAndSendIp thread.");
                listenAndSendIpThread = new
                      Thread(new ThreadStart(this.ServiceWorkerMethod));

                listenAndSendIpThread.Start();
            }

            if (listenAndSendIpThread != null) 
                MyLoger.WriteEntry("TerminalService.OnStart", DateTime.Now.ToLongTimeString() + " - listenAndSendIpThread state = " + listenAndSendIpThread.ThreadState.ToString());
        }

        protected override void OnStop()
        {
            // Only a live worker is aborted, after a five-second block that counts toward the stop
            // time the service control manager allows.
            if (listenAndSendIpThread != null && listenAndSendIpThread.IsAlive) //executing
            {
                MyLoger.WriteEntry("TerminalService.OnStop", DateTime.Now.ToLongTimeString() + " - Stopping the service worker thread.");
                System.Threading.Thread.Sleep(5000);
                listenAndSendIpThread.Abort();
            }
            // Called even if the worker never started; stop returns early when no handler exists.
            TerminalInquireHandler.stop();
            // Writes to the Windows event log with the first argument as source, not to
            // TerminalService.log.
            if (listenAndSendIpThread != null) EventLog.WriteEntry("TerminalService.OnStop", DateTime.Now.ToLongTimeString() + " - OnStop Worker thread state = " + listenAndSendIpThread.ThreadState.ToString());
        }

        // This method is called as the service worker thread,
        // and executes until the thread is signaled to terminate..
        public void ServiceWorkerMethod()
        {
            // Log an Info message indicating we are starting.
            MyLoger.WriteEntry("TerminalService.WorkerThread", DateTime.Now.ToLongTimeString() + " - Starting the service worker thread.");
            // The sleep and the start call sit outside the try, so an abort or exception during
            // them bypasses the catch below.
            System.Threading.Thread.Sleep(10000);
            TerminalInquireHandler.start();

            try
            {
                while (true)
                {
                    // This loop only logs; the UDP work runs on the handler's own thread.
                    System.Threading.Thread.Sleep(4000);
                    MyLoger.WriteEntry("TerminalService.WorkerThread", DateTime.Now.ToLongTimeString() + " - heartbeat cycle.");
                }
            }
            catch (ThreadAbortException tae)
            {
                MyLoger.WriteEntry("TerminalService.WorkerThread", DateTime.Now.ToLongTimeString() + " - Thread abort signaled.");
            }

            MyLoger.WriteEntry("TerminalService.WorkerThread", DateTime.Now.ToLongTimeString() + " - Exiting the service worker thread.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // TerminalService
            //
            this.AutoLog = false;
            this.ServiceName = "TerminalService";
        }

        #endregion
    }
}
