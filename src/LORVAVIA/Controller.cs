/*
 * Drives a serial-attached device and can share it over TCP, either as a listening server or as a
 * client of another instance. Init reads an XML config and then opens the serial port (optionally
 * starting a listener thread) or connects to a server, and finally imports a command list. Send
 * and SendLED either run a handshake on the serial port or, in client mode, forward a text request
 * over TCP. The server thread reads request lines into OnClientRequest, and ProcessNetworkRequest
 * answers LIST, LED and COMMAND requests. m_reader and m_writer are shared by client mode and by
 * the server thread's current client, and the command list travels as XML through
 * getCommandListXml and setCommandListXml.
 */
namespace LORVAVIA
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Net;
    using System.Reflection;
    using System.Diagnostics;
    using System.Text;
    using System.Threading;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Net.Sockets;
    using System.Windows.Forms;

    partial class Controller : IDisposable
    {
        /// <summary>
        /// Request keywords of the text protocol: each request is one UTF-8 line, the keyword
        /// optionally followed by comma-separated arguments.
        /// </summary>
        private static string NETREQ_LIST = "LIST";
        /// <summary>
        /// Marks the end of a LIST reply; Reload stops at the first line exactly equal to it, so no
        /// line of the XML list may equal it.
        /// </summary>
        private static string NETREQ_END_LIST = "<999ENDOFLIST>";
        private static string NETREQ_LED = "LED";
        private static string NETREQ_COMMAND = "COMMAND";

        /// <summary>
        /// Only creates objects: no port is opened and no thread started until Init, OpenSerialPort
        /// or ConnectTo runs. The same TCP port number is used both for listening and for
        /// connecting.
        /// </summary>
        public Controller()
        {
            this.m_serialPort = new SerialPort();
            this.m_keyConfig = new CShortcutKeyConfig();
            this.m_dataModel = new DataModel();
            this.m_tcpPort = 50001;
        }

        /// <summary>
        /// Returns false only when no config file could be loaded; a failed port open or connection
        /// still yields true because those results are not checked here. Exceptions from Import
        /// propagate.
        /// </summary>
        public bool Init()
        {
            XmlDocument doc = null;

            string filename = null;
            {
                // The first argument is the program path, so its bare name picks the config file,
                // e.g. "C:\app\Tool.exe" gives "Tool.xml".
                string commandLine = Environment.GetCommandLineArgs()[0];
                string moduleName = Path.GetFileNameWithoutExtension(Path.GetFileName(commandLine));

                // Candidates are tried in order, first relative to the current working directory
                // and then beside the executable; the first one that loads wins.
                List<string> pathList = new List<string>();
                pathList.Add(moduleName + ".xml");
                {
                    string exePath = Path.GetDirectoryName(commandLine);
                    string xmlPath = Path.Combine(exePath, moduleName + ".xml");
                    pathList.Add(xmlPath);
                }

                XmlTextReader reader = null;
                foreach (string path in pathList) {
                    filename = path;
                    try {
                        // With a null resolver, external DTDs and entities are not fetched.
                        reader = new XmlTextReader(path);
                        reader.XmlResolver = null;
                        reader.WhitespaceHandling = WhitespaceHandling.None;
                        reader.MoveToContent();
                        doc = new XmlDocument();
                        doc.Load(reader);
                        reader.Close();
                        break;
                    } catch (FileNotFoundException e) {
                        System.Diagnostics.Debug.WriteLine(e.Message);
                    }
                }
            }

            if (doc == null) {
                return false;
            }

            // Port takes precedence: when both Port and Server are present the serial mode is used
            // and Server is ignored.
            XmlNode node = doc.SelectSingleNode("Config/Initialize/Port");
            if (node != null) {
                System.Diagnostics.Debug.WriteLine(" port " + node.InnerText);

                bool bAcceptConnection = false;
                XmlNode nodeConnection = doc.SelectSingleNode("Config/Initialize/AcceptConnection");
                if (nodeConnection != null) {
                    // Listening is disabled only by the text "false" in any letter case. "FALSE"
                    // gives false, "no" gives true, and a missing element gives false.
                    bAcceptConnection = (0 != String.Compare(nodeConnection.InnerText.ToLower(), "false"));
                }
                this.OpenSerialPort(node.InnerText, bAcceptConnection);

            } else {
                XmlNode nodeServer = doc.SelectSingleNode("Config/Initialize/Server");
                if (nodeServer != null) {
                    System.Diagnostics.Debug.WriteLine(" nodeServer " + nodeServer.InnerText);
                    this.ConnectTo(nodeServer.InnerText);
                }
            }

            // The command file is read in every mode. In client mode ConnectTo has already filled
            // the model from the server, so these commands are appended and renamed where their
            // names clash.
            XmlNode nodeCommandFile = doc.SelectSingleNode("Config/Initialize/RS-Command");
            if (nodeCommandFile != null) {
                System.Diagnostics.Debug.WriteLine("nodeCommandFile " + nodeCommandFile.InnerText);
                this.Import(nodeCommandFile.InnerText);
            }
            return true;
        }

        public DataModel GetDataModel()
        {
            return this.m_dataModel;
        }

        /// <summary>
        /// Closes any existing serial or network state first, then applies fixed settings of 115200
        /// baud, 8 data bits, no parity and one stop bit. Returns false when Open throws
        /// IOException or ArgumentException; other exception types reach the caller.
        /// </summary>
        public bool OpenSerialPort(string portName, bool acceptConnection)
        {
            // CloseConnection also raises OnConnectionChange with empty strings, so subscribers
            // see a disconnect before the new state is reported.
            this.CloseConnection();

            System.Diagnostics.Debug.WriteLine("portName " + this.m_serialPort.PortName + "->" + portName);
            this.m_serialPort.PortName = portName;
            System.Diagnostics.Debug.WriteLine("BaudRate " + this.m_serialPort.BaudRate + "->" + 115200);
            this.m_serialPort.BaudRate = 115200;
            System.Diagnostics.Debug.WriteLine("DataBits " + this.m_serialPort.DataBits + "->" + 8);
            this.m_serialPort.DataBits = 8;
            System.Diagnostics.Debug.WriteLine(String.Format("Parity {0}->{1}", this.m_serialPort.Parity, Parity.None));
            this.m_serialPort.Parity = Parity.None;
            System.Diagnostics.Debug.WriteLine(String.Format("StopBits {0}->{1}", this.m_serialPort.StopBits, StopBits.One));
            this.m_serialPort.StopBits = StopBits.One;

            if (acceptConnection) {
                this.CloseNetworkConnection();

                // Listens on every local interface on m_tcpPort.
                this.m_listener = new TcpListener(IPAddress.Any, this.m_tcpPort);
                this.m_listener.Start();
                System.Diagnostics.Debug.WriteLine(String.Format("Server started : {0} port {1}", IPAddress.Any.ToString(), this.m_tcpPort));

                // AcceptTcpClient blocks, so the accept loop runs on its own thread instead of the
                // caller's.
                ThreadStart ts = new ThreadStart(this.ServerListen);
                this.m_thread = new Thread(ts);
                this.m_thread.Name = "ServerListen";
                this.m_thread.Start();
            }

            try {
                this.m_serialPort.Open();
            } catch (IOException e) {
                MessageBox.Show(String.Format("failed to open port.\n{0}", e.Message));
                return false;
            } catch (ArgumentException e) {
                MessageBox.Show(String.Format("failed to open port.\n{0}", e.Message));
                return false;
            }

            // An empty remote address tells subscribers that no peer is connected yet.
            this.raise_OnConnectionChange(portName, "");
            return true;
        }

        /// <summary>
        /// The serial port is closed before network teardown; the disconnect event is raised even
        /// when nothing was open.
        /// </summary>
        public void CloseConnection()
        {
            if (this.m_serialPort.IsOpen) {
                this.m_serialPort.Close();
            }
            this.CloseNetworkConnection();
            this.raise_OnConnectionChange("", "");
        }

        /// <summary>
        /// The thread is aborted before the listener and reader are released, so it stops using
        /// them first. Closing m_reader also closes the underlying network stream, which m_writer
        /// shares, so m_writer is only dropped.
        /// </summary>
        public void CloseNetworkConnection()
        {
            if (this.m_thread != null) {
                this.m_thread.Abort();
                this.m_thread = null;
            }

            if (this.m_listener != null) {
                this.m_listener.Stop();
                this.m_listener = null;
            }

            if (this.m_reader != null) {
                this.m_reader.Close();
                this.m_reader = null;
            }

            if (this.m_writer != null) {
                this.m_writer = null;
            }
        }

        /// <summary>
        /// Switches to client mode: CloseConnection shuts the serial port, so IsServer is false and
        /// IsClient depends only on m_reader and m_writer. Only SocketException from connecting is
        /// caught and turned into false.
        /// </summary>
        public bool ConnectTo(string serverAddress)
        {
            NetworkStream stream = null;
            TcpClient client = null;

            this.CloseConnection();

            try {
                client = new TcpClient(serverAddress, this.m_tcpPort);
            } catch (SocketException e) {
                MessageBox.Show(String.Format("failed to connect server.\n{0}", e.Message));
                return false;
            }
            stream = client.GetStream();
            this.m_reader = new StreamReader(stream, Encoding.UTF8);
            this.m_writer = new StreamWriter(stream, Encoding.UTF8);

            // Must run after m_reader and m_writer are set, because Reload's IsClient check needs
            // both.
            this.Reload();

            IPEndPoint endpoint = (IPEndPoint)client.Client.RemoteEndPoint;
            // The reported port name is the last name of the serial port, which is closed at this
            // point.
            this.raise_OnConnectionChange(this.m_serialPort.PortName, String.Format("{0}", endpoint.Address));
            return true;
        }

        /// <summary>
        /// True only while the serial port is open and the listener thread exists and is alive. A
        /// listener that stopped leaves the controller counted as local, not server.
        /// </summary>
        public bool IsServer()
        {
            if (!this.IsSerialPortOpen()) {
                Debug.Print("LORVAVIA::Controller::IsServer" + " Serial port closed");
                return false;
            }

            if ((this.m_thread == null) || (this.m_listener == null)) {
                Debug.Print("LORVAVIA::Controller::IsServer" + " thread listner null");
                return false;
            }

            if (!this.m_thread.IsAlive) {
                Debug.Print("LORVAVIA::Controller::IsServer" + " thread not alive");
                return false;
            }

            Debug.Print("LORVAVIA::Controller::IsServer" + " Yes");
            return true;
        }

        /// <summary>
        /// Server mode is excluded first because the server thread also assigns m_reader and
        /// m_writer for its current client.
        /// </summary>
        public bool IsClient()
        {
            if (this.IsServer()) {
                Debug.Print("LORVAVIA::Controller::IsClient" + " Server");
                return false;
            }

            if ((this.m_reader == null) || (this.m_writer == null)) {
                Debug.Print("LORVAVIA::Controller::IsClient" + " reader writer null");
                return false;
            }

            Debug.Print("LORVAVIA::Controller::IsClient" + " Yes");
            return true;
        }

        /// <summary>
        /// Serial port open without a live listener thread.
        /// </summary>
        public bool IsLocal()
        {
            return (this.IsSerialPortOpen() && !this.IsServer());
        }

        /// <summary>
        /// True when any of the three modes applies.
        /// </summary>
        public bool IsOpen()
        {
            if (!this.IsServer() && !this.IsClient() && !this.IsLocal()) {
                return false;
            }
            return true;
        }

        public bool HasCommandName(string name)
        {
            return this.HasCommandName(name, -1);
        }

        public bool HasCommandName(string name, int excludeIdx)
        {
            return (0 <= this.GetCommandIdx(name, excludeIdx));
        }

        public int GetCommandIdx(string name)
        {
            return this.GetCommandIdx(name, -1);
        }

        /// <summary>
        /// Linear search for the first exact, case-sensitive name match, skipping excludeIdx. An
        /// excludeIdx of -1 skips nothing, which is what the one-argument overloads pass.
        /// </summary>
        public int GetCommandIdx(string name, int excludeIdx)
        {
            for (int i = 0; i < this.m_dataModel.Count; i++) {
                if (excludeIdx == i) {
                    continue;
                }
                if (this.m_dataModel[i].GetName() == name) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The duplicate check skips idx itself, so renaming an item to its current name succeeds.
        /// The check runs before the bounds check, and both failures return false.
        /// </summary>
        public bool SetCommandName(int idx, string name)
        {
            if (this.HasCommandName(name, idx)) {
                return false;
            }

            if ((idx < 0) || (this.m_dataModel.Count <= idx)) {
                return false;
            }

            this.m_dataModel[idx].SetName(name);
            // Lets the model report that the item at idx changed.
            this.m_dataModel.ResetItem(idx);
            return true;
        }

        /// <summary>
        /// Opening the file is outside the try, so a missing or locked file throws instead of
        /// returning false. Loaded commands are appended to the current list, and clashing names
        /// are renamed.
        /// </summary>
        public bool Import(string fileName)
        {
            FileStream inFS = null;
            inFS = new FileStream(fileName, FileMode.Open, FileAccess.Read);

            try {
                this.setCommandListXml(inFS, true);
            } finally {
                inFS.Close();
            }
            return true;
        }

        /// <summary>
        /// Writes the list as indented UTF-8 XML under an RSCommand root element; FileMode.Create
        /// replaces any existing file.
        /// </summary>
        public bool Export(string fileName)
        {
            FileStream outFS = null;
            MemoryStream inFS = null;

            System.Diagnostics.Debug.WriteLine("FileName:" + fileName);
            inFS = this.getCommandListXml();

            outFS = new FileStream(fileName, FileMode.Create);
            inFS.WriteTo(outFS);
            outFS.Flush();
            outFS.Close();
            return true;
        }

        /// <summary>
        /// Out-of-range indexes yield an empty string instead of throwing.
        /// </summary>
        public string GetDisplayString(int idx)
        {
            if ((0 <= idx) && (idx < this.m_dataModel.Count)) {
                return this.m_dataModel[idx].GetDetailString();
            }
            return "";
        }

        /// <summary>
        /// An unmatched key yields "", which Send finds only if a command has an empty name.
        /// </summary>
        public bool ExecuteShortcutKey(KeyEventArgs e)
        {
            string strCommand = null;
            strCommand = this.GetCommand(e);
            return this.Send(strCommand);
        }

        /// <summary>
        /// In client mode only the command name is forwarded, so the server resolves it in its own
        /// list and picks the out port itself. In serial mode the method runs a three-stage
        /// exchange: a start byte, then the out port, then the command bytes, each followed by
        /// polling for a reply letter. A stage that times out just moves on, so true is returned
        /// once the serial port is open.
        /// </summary>
        public bool Send(int idx, int outPort)
        {
            RSCommand com = null;
            string receive = null;
            if ((idx < 0) || (this.m_dataModel.Count <= idx)) {
                return false;
            }

            com = this.m_dataModel[idx];
            Debug.Print("LORVAVIA::Controller::Send command[{0}] {1}", idx, com.ToString());

            if (this.IsClient()) {
                string strCommand = Controller.NETREQ_COMMAND + "," + com.GetName();
                this.m_writer.WriteLine(strCommand);
                this.m_writer.Flush();
                return true;
            }

            if (!this.m_serialPort.IsOpen) {
                return false;
            }

            this.m_serialPort.Write("t"); // - プロポ起動シーケンス

            int cnt = 0;
            receive = "";
            // Polls at most 100 times with a 1 ms sleep each. Each ReadExisting replaces the
            // previous text, so "Y" must appear in a single chunk.
            while (!receive.Contains("Y")) {
                if (100 <= cnt++) {
                    break;
                }
                if (0 < this.m_serialPort.BytesToRead) receive = this.m_serialPort.ReadExisting();
                System.Threading.Thread.Sleep(1);
            }
            Debug.Print("[{0}]ret {1} cnt {2}", 0x1e0, receive, cnt);

            // An outPort of 0 means use the command's stored port and tell listeners about it,
            // while any other value overrides it. For example, Send(3, 0) with a stored port of 2
            // writes "2".
            int iOutPort = outPort;
            if (iOutPort == 0) {
                iOutPort = com.GetOutPort();
                this.raise_OnOutPortSelectionChange(iOutPort);
            }

            // Sent as decimal text, so port 12 goes out as the two characters "12".
            this.m_serialPort.Write(Convert.ToString(iOutPort));

            receive = "";
            cnt = 0;
            while (!receive.Contains("Y")) {
                if (100 <= cnt++) {
                    break;
                }
                if (0 < this.m_serialPort.BytesToRead) receive = this.m_serialPort.ReadExisting();
                System.Threading.Thread.Sleep(1);
            }
            Debug.Print("[{0}]ret {1} cnt {2}", 0x1f6, receive, cnt);

            // Sends exactly COMMAND_SIZE items from the start of the command's buffer, so Get must
            // return at least that many.
            this.m_serialPort.Write(com.Get(), 0, (int)RSCommand.COMMAND_SIZE);

            receive = "";
            cnt = 0;
            // This wait allows up to 1000 polls and appends chunks, so "E" is found even if it
            // arrives after other text.
            while (!receive.Contains("E")) {
                if (1000 <= cnt++) {
                    break;
                }
                if (0 < this.m_serialPort.BytesToRead) receive = receive + this.m_serialPort.ReadExisting();
                Debug.Print(receive + cnt);
                System.Threading.Thread.Sleep(1);
            }
            Debug.Print("[{0}]ret {1} cnt {2}", 0x20a, receive, cnt);
            return true;
        }

        /// <summary>
        /// Looks the name up and raises the selection event before sending with out port 0. Returns
        /// true whenever the name exists, even if the send itself did not go through.
        /// </summary>
        public bool Send(string strCommand)
        {
            int cmdIdx = this.GetCommandIdx(strCommand);
            if (0 <= cmdIdx) {
                this.raise_OnCommandSelectionChange(cmdIdx);
                this.Send(cmdIdx, 0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The serial port wins, so a server with an open port lights the LED locally. A client
        /// forwards the request, and when neither mode applies nothing is done and true is
        /// returned. Locally, false is returned only when "O" is not seen within 1000 polls.
        /// </summary>
        public bool SendLED()
        {
            int cnt;
            string receive = null;

            if (this.IsSerialPortOpen()) {
                this.m_serialPort.Write("i"); // - 受信機LED点灯シーケンス

                cnt = 0;
                receive = "";
                while (!receive.Contains("O")) {
                    if (1000 <= cnt++) {
                        break;
                    }
                    if (0 < this.m_serialPort.BytesToRead) receive = this.m_serialPort.ReadExisting();
                    System.Threading.Thread.Sleep(1);
                }
                if (!receive.Contains("O")) {
                    return false;
                }
            } else if (this.IsClient()) {
                this.m_writer.WriteLine(Controller.NETREQ_LED);
                this.m_writer.Flush();
            }
            return true;
        }

        /// <summary>
        /// Always empties the model first, so in local or server mode it just clears the list and
        /// returns true. In client mode it requests LIST and buffers lines until the end marker.
        /// The reads block the calling thread, and a closed connection returns false with the model
        /// left empty.
        /// </summary>
        public bool Reload()
        {
            this.Clear();
            System.IO.TextWriter writer = null;
            MemoryStream outStream = null;
            string receive = null;

            if (this.IsClient()) {
                this.m_writer.WriteLine(Controller.NETREQ_LIST);
                this.m_writer.Flush();
                outStream = new System.IO.MemoryStream();
                writer = new System.IO.StreamWriter(outStream);
                while (true) {
                    System.Diagnostics.Debug.WriteLine(System.DateTime.UtcNow + " "
                        + System.Reflection.MethodInfo.GetCurrentMethod().Name
                        + " start ReadLine");
                    receive = this.m_reader.ReadLine();
                    System.Diagnostics.Debug.WriteLine(System.DateTime.UtcNow + " "
                        + System.Reflection.MethodInfo.GetCurrentMethod().Name
                        + " end ReadLine : " + receive);
                    if (receive == null) {
                        return false;
                    }
                    if (String.Equals(receive, Controller.NETREQ_END_LIST)) {
                        break;
                    }
                    writer.WriteLine(receive);
                    writer.Flush();
                }
                // No rewind is needed here because setCommandListXml seeks to the start itself;
                // the duplicate check is off for a list taken from the server.
                this.setCommandListXml(outStream, false);
            }
            return true;
        }

        public void Clear()
        {
            this.m_dataModel.Clear();
        }

        public Keys ToKeys(bool bAlt, bool bCtrl, bool bShift, string keyName)
        {
            return this.m_keyConfig.ToKeys(bAlt, bCtrl, bShift, keyName);
        }

        /// <summary>
        /// Compares the full KeyData, key plus modifiers, so a command bound to Ctrl+F1 does not
        /// fire on plain F1. The first command in list order wins.
        /// </summary>
        public string GetCommand(KeyEventArgs e)
        {
            foreach (RSCommand cmd in this.m_dataModel) {
                if (cmd.ShortcutKey == e.KeyData) {
                    return cmd.GetName();
                }
            }
            return "";
        }

        /// <summary>
        /// Handles one request line from a connected client and writes replies to m_writer.
        /// </summary>
        public bool ProcessNetworkRequest(string netReq)
        {
            string[] reqs = netReq.Split(new char[] { ',' });
            if (reqs.Length < 1) {
                Debug.Print(" Invalid network command : {0}", netReq);
                return false;
            }

            if (String.Equals(reqs[0], Controller.NETREQ_LIST)) {
                MemoryStream stream = this.getCommandListXml();
                System.IO.StreamReader reader = new System.IO.StreamReader(stream);
                string strLine = null;
                // Copies the indented XML to the client line by line; as a do-while it sends at
                // least one line before checking EndOfStream.
                do {
                    strLine = reader.ReadLine();
                    this.m_writer.WriteLine(strLine);
                    this.m_writer.Flush();
                } while (!reader.EndOfStream);
                this.m_writer.WriteLine(Controller.NETREQ_END_LIST);
                this.m_writer.Flush();
            } else if (String.Equals(reqs[0], Controller.NETREQ_LED)) {
                // The LED result is not reported back to the client.
                this.SendLED();
            } else if (String.Equals(reqs[0], Controller.NETREQ_COMMAND)) {
                if (reqs.Length < 2) {
                    Debug.Print(" Invalid command : type:{0} in {1}", reqs[0], netReq);
                    return false;
                }

                // Pieces after the keyword are rejoined with commas, so a command name containing
                // commas survives: "COMMAND,a,b" gives "a,b".
                string cmdName = reqs[1];
                for (int i = 2; i < reqs.Length; i++) {
                    cmdName = cmdName + "," + reqs[i];
                }
                if (!this.HasCommandName(cmdName)) {
                    Debug.Print(" Unknown command : {0} type:{1} in {2}", cmdName, reqs[0], netReq);
                    return false;
                }
                // Send resolves the name to an index again and uses the command's stored out port.
                this.Send(cmdName);
            } else {
                Debug.Print(" Unknown network command type : {0} in {1}", reqs[0], netReq);
                return false;
            }
            return true;
        }

        public SerialPort GetPort()
        {
            return this.m_serialPort;
        }

        /// <summary>
        /// OnConnectionChange and OnClientRequest are also raised from the ServerListen thread, so
        /// their handlers can run off the thread that created the controller.
        /// </summary>
        public event OnConnectionChangeHandler OnConnectionChange;
        /// <summary>
        /// Copying the delegate to a local first means an unsubscribe between the null check and
        /// the call cannot leave a null to invoke; the same pattern is used by each raise method
        /// below.
        /// </summary>
        protected void raise_OnConnectionChange(string portName, string remoteAddress)
        {
            OnConnectionChangeHandler ev = null;
            ev = this.OnConnectionChange;
            if (ev != null) {
                ev.Invoke(portName, remoteAddress);
            }
        }
        public event OnCommandSelectionChangeHandler OnCommandSelectionChange;
        protected void raise_OnCommandSelectionChange(int idx)
        {
            OnCommandSelectionChangeHandler ev = null;
            ev = this.OnCommandSelectionChange;
            if (ev != null) {
                ev.Invoke(idx);
            }
        }
        public event OnOutPortSelectionChangeHandler OnOutPortSelectionChange;
        protected void raise_OnOutPortSelectionChange(int idx)
        {
            OnOutPortSelectionChangeHandler ev = null;
            ev = this.OnOutPortSelectionChange;
            if (ev != null) {
                ev.Invoke(idx);
            }
        }
        public event OnStatusTextChangeHandler OnStatusTextChange;
        protected void raise_OnStatusTextChange(string statusText)
        {
            OnStatusTextChangeHandler ev = null;
            ev = this.OnStatusTextChange;
            if (ev != null) {
                ev.Invoke(statusText);
            }
        }
        public event OnClientRequestHandler OnClientRequest;
        /// <summary>
        /// Raised once for each line the server thread reads, while that thread holds the
        /// Controller's monitor.
        /// </summary>
        protected void raise_OnClientRequest(string netReq)
        {
            OnClientRequestHandler ev = null;
            ev = this.OnClientRequest;
            if (ev != null) {
                ev.Invoke(netReq);
            }
        }

        /// <summary>
        /// Serves one client at a time: it accepts a client, reads its lines until the stream ends,
        /// closes it and waits for the next. The loop ends only through an exception, for example
        /// when CloseNetworkConnection stops the listener or aborts the thread; it is caught and
        /// logged and the thread exits.
        /// </summary>
        private void ServerListen()
        {
            System.Diagnostics.Debug.WriteLine(System.DateTime.UtcNow + " "
                + System.Reflection.MethodInfo.GetCurrentMethod().Name
                + " enter");

            TcpClient client = null;
            try {
                while (true) {
                    System.Diagnostics.Debug.WriteLine(System.DateTime.UtcNow + " "
                        + System.Reflection.MethodInfo.GetCurrentMethod().Name
                        + " start waiting connection");
                    // Reports the serial port with no peer while waiting for a connection.
                    this.raise_OnConnectionChange(this.m_serialPort.PortName, "");
                    System.Diagnostics.Debug.WriteLine(System.DateTime.UtcNow + " "
                        + System.Reflection.MethodInfo.GetCurrentMethod().Name
                        + " end waiting connection");

                    client = this.m_listener.AcceptTcpClient();
                    IPEndPoint endpoint = (IPEndPoint)client.Client.RemoteEndPoint;
                    System.Diagnostics.Debug.WriteLine("Client : " + endpoint.Address);
                    this.raise_OnConnectionChange(this.m_serialPort.PortName, String.Format("{0}", endpoint.Address));

                    NetworkStream stream = client.GetStream();
                    // These replace the shared reader and writer. While this thread is alive
                    // IsServer is true, so Send and SendLED still treat the controller as
                    // serial-attached.
                    this.m_reader = new StreamReader(stream, Encoding.UTF8);
                    this.m_writer = new StreamWriter(stream, Encoding.UTF8);
                    try {
                        System.Diagnostics.Debug.WriteLine(System.DateTime.UtcNow + " "
                            + System.Reflection.MethodInfo.GetCurrentMethod().Name
                            + " start of ProcessMessage LOOP");
                        String message = null;
                        while (client.Connected) {
                            Monitor.Enter(this);

                            // EndOfStream blocks until data arrives or the peer closes, so a
                            // closed connection ends the session here.
                            if (this.m_reader.EndOfStream) {
                                System.Diagnostics.Debug.WriteLine(System.DateTime.UtcNow + " "
                                    + System.Reflection.MethodInfo.GetCurrentMethod().Name
                                    + " EndOfStream");
                                break;
                            }
                            System.Diagnostics.Debug.WriteLine(System.DateTime.UtcNow + " "
                                + System.Reflection.MethodInfo.GetCurrentMethod().Name
                                + " start ReadLine");
                            message = this.m_reader.ReadLine();
                            System.Diagnostics.Debug.WriteLine(System.DateTime.UtcNow + " "
                                + System.Reflection.MethodInfo.GetCurrentMethod().Name
                                + " end ReadLine : " + message);
                            this.raise_OnClientRequest(message);

                            Monitor.Exit(this);
                        }
                        System.Diagnostics.Debug.WriteLine(System.DateTime.UtcNow + " "
                            + System.Reflection.MethodInfo.GetCurrentMethod().Name
                            + " end of ProcessMessage LOOP");
                    } catch (Exception e) {
                        System.Diagnostics.Debug.WriteLine("Caught exception in ProcessMessage LOOP\r\n" + e.Message + "\r\n" + e.StackTrace);
                    }
                    // Ends the session before looping back to accept the next client.
                    client.Close();
                }
            } catch (Exception e) {
                System.Diagnostics.Debug.WriteLine("Caught exception in AcceptTcpClient Loop\r\n" + e.Message + "\r\n" + e.StackTrace);
            }
            System.Diagnostics.Debug.WriteLine(System.DateTime.UtcNow + " "
                + System.Reflection.MethodInfo.GetCurrentMethod().Name
                + " exit");
        }

        /// <summary>
        /// Returns a new stream rewound to position 0, so callers can read it from the start. The
        /// root element holds each command's Save output in list order, and no XML declaration is
        /// written.
        /// </summary>
        private MemoryStream getCommandListXml()
        {
            XmlTextWriter writer = null;
            MemoryStream outStream = null;

            outStream = new MemoryStream();
            writer = new XmlTextWriter(outStream, Encoding.UTF8);
            writer.Formatting = Formatting.Indented;

            writer.WriteStartElement("RSCommand");

            DataModel model = this.m_dataModel;
            for (int i = 0; i < model.Count; i++) {
                model[i].Save(writer);
            }
            writer.WriteFullEndElement();
            writer.Flush();
            outStream.Seek(0, SeekOrigin.Begin);
            return outStream;
        }

        /// <summary>
        /// Rewinds the stream, walks every node and appends one RSCommand for each Command element,
        /// loaded through its Load method. Nothing already in the model is removed, and the method
        /// always returns true.
        /// </summary>
        private bool setCommandListXml(Stream stream, bool checkDuplicatedName)
        {
            RSCommand com = null;

            stream.Seek(0, SeekOrigin.Begin);
            XmlTextReader reader = new XmlTextReader(stream);
            reader.XmlResolver = null;
            List<int> setList = new List<int>();
            int ignoreWarning = 0;
            while (true) {
                // The reader starts before its first node, so the Read at the bottom of the loop
                // supplies each node, including the first.
                if (XmlNodeType.Element == reader.NodeType) {
                    Debug.Print("{0} Name:{1} Value:{2}", "LORVAVIA::Controller::setCommandListXml", reader.Name, reader.Value);
                    if (reader.Name == "Command") {
                        com = new RSCommand();
                        com.Load(reader);
                        if (checkDuplicatedName) {
                            if (this.HasCommandName(com.GetName())) {
                                string newName = com.GetName();
                                // Tries name_0 through name_99 and keeps the first free one, e.g.
                                // "Stop" with "Stop" and "Stop_0" taken becomes "Stop_1". If all
                                // 100 are taken, "name_99" is used anyway.
                                for (int f = 0; f < 100; f++) {
                                    newName = com.GetName() + "_" + f;
                                    if (!this.HasCommandName(newName)) {
                                        break;
                                    }
                                }
                                // ignoreWarning counts the warnings shown. From the fifth one on,
                                // the user is asked after each warning, and Yes sets it to -1,
                                // which silences the rest of this import.
                                if (0 <= ignoreWarning) {
                                    MessageBox.Show(
                                          String.Format("Duplicated command name found.\nCommand name has changed {0} -> {1}", com.GetName(), newName)
                                        , "Warning"
                                    );
                                    if (5 <= (++ignoreWarning)) {
                                        if (DialogResult.Yes == MessageBox.Show(
                                                     "Ignore warning message?"
                                                   , "Confirm"
                                                   , MessageBoxButtons.YesNo
                                            )) {
                                            ignoreWarning = -1;
                                        }
                                    }
                                }
                                com.SetName(newName);
                            }
                        }
                        this.m_dataModel.Add(com);
                        setList.Add(this.m_dataModel.Count - 1);
                    }
                }
                if (!reader.Read()) {
                    break;
                }
            }
            reader.Close();

            return true;
        }

        /// <summary>
        /// Serial state alone, without regard to network mode.
        /// </summary>
        private bool IsSerialPortOpen()
        {
            return this.m_serialPort.IsOpen;
        }
        /// <summary>
        /// The single SerialPort instance is reconfigured and reopened on every mode change and
        /// disposed only by Dispose.
        /// </summary>
        private readonly SerialPort m_serialPort;

        private CShortcutKeyConfig m_keyConfig;
        private DataModel m_dataModel;

        private int m_tcpPort;
        /// <summary>
        /// The listener and thread are non-null only between OpenSerialPort with listening and
        /// CloseNetworkConnection.
        /// </summary>
        private TcpListener m_listener;
        private Thread m_thread;

        /// <summary>
        /// The reader and writer belong to whichever TCP connection is current, the client's own or
        /// the server's accepted one.
        /// </summary>
        private StreamWriter m_writer;
        private StreamReader m_reader;

        /// <summary>
        /// Releases only the network side; the serial port is handled in Dispose.
        /// </summary>
        public void DisposeManaged() { this.CloseNetworkConnection(); }

        /// <summary>
        /// The serial port is disposed in the finally block, so it is released even if network
        /// teardown throws. A false argument does nothing.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing) {
                try {
                    this.DisposeManaged();
                }
                finally {
                    this.m_serialPort.Dispose();
                }
            }
        }

        /// <summary>
        /// Suppressing finalization follows the standard dispose pattern once resources are
        /// released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
