/*
 * Receives framed messages over TCP or by drag and drop, turns each complete frame into text, and
 * maps its pipe-separated segments onto the items configured in wpc.KeyItemList before passing
 * numeric data and alarms to wpc. Frames use MLLP-style bytes: the payload starts after VT and
 * ends at FS followed by CR. The fields recvData, preOffs, inFrame and recvOverflow carry a partly
 * received frame from one ParseRecvData call to the next, so network reads and dropped data share
 * one frame state. The constructor checks the environment file and finds the host address.
 * Window_Loaded then reads the configuration and creates the listener, which starts at once when
 * wpc.IsStartByPaperChart is set and otherwise through btnOpen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using PpcCtrls;

namespace Accm
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Helper used here for environment checks, configuration (Env.Conf, KeyItemList), the
        /// status bar, the timer and sending numeric data and alarms.
        /// </summary>
        WpfPpcCtrl wpc;
        const string RegAppName = "Accumil";

        /// <summary>
        /// Port used when the ListenPort parameter is missing or is not an integer.
        /// </summary>
        const int TCP_LISTEN_PORT = 4601;
        int ModuleType = (int)ModuleMode.Listen;

        int ListenPort;
        TcpListener listenSocket;
        TcpClient clientSocket;

        /// <summary>
        /// ipaHost ends up as the first IPv4 address not starting with "127.", or stays null if
        /// there is none; ipstrHost holds the last IPv4 string examined.
        /// </summary>
        IPAddress ipaHost;
        string ipstrHost;
        IPEndPoint ipRemote;
        string MonitorIP;
        int DestPort;

        string RecvDataFileName;

        /// <summary>
        /// A frame's payload is every byte between VT and FS, and a CR must follow FS for the frame
        /// to be accepted.
        /// </summary>
        const byte VT = 0x0b;
        const byte FS = 0x1c;
        const byte CR = 0x0d;
        /// <summary>
        /// Inside a frame, CR separates segments, '|' separates fields and '^' separates
        /// components.
        /// </summary>
        readonly char SEP_LINE = '\r';
        readonly char SEP1 = '|';
        readonly char SEP2 = '^';

        /// <summary>
        /// Holds the payload of the frame being assembled, with preOffs as the next write position;
        /// bytes beyond 64000 are not stored and set recvOverflow so the whole frame is dropped.
        /// </summary>
        byte[] recvData = new byte[64000];
        int preOffs = 0;
        bool inFrame = false;
        bool recvOverflow = false;
        public MainWindow()
        {
            InitializeComponent();

            wpc = new WpfPpcCtrl(this);
            // If the environment file check fails the application shuts down, and return skips the
            // rest of the setup.
            if(!wpc.CheckEnvFile("Accumil.txt")) {
                Application.Current.Shutdown();
                return;
            }
            try {
                foreach(IPAddress ipAddress in Dns.GetHostAddresses(Dns.GetHostName())) {
                    if(ipAddress.AddressFamily == AddressFamily.InterNetwork) {
                        ipstrHost = ipAddress.ToString();
                        if(!ipstrHost.StartsWith("127.")) {
                            ipaHost = ipAddress;
                            break;
                        }
                    }
                }
            }
            catch(Exception e) {
                // A DNS failure is only logged, so the window still opens with ipaHost null, and
                // the status bar then shows an empty own address.
                CtrlBase.Log(e.Message);
            }
            Title = "サンプルメディカル Accumil データ収集モジュール for paperChart";
            AllowDrop = true;
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The window closes only when CheckClosingEnvironment agrees, and only then are
            // monitoring and wpc closed; otherwise closing is cancelled.
            if(wpc.CheckClosingEnvironment(RegAppName)) {
                wpc.MonitorStop();
                wpc.Close();
            }
            else
                e.Cancel = true;
            base.OnClosing(e);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            wpc.CheckStartupEnvironment(RegAppName);

            // A RawDataFile entry in Env.Conf takes precedence over a key item of the same name;
            // with neither, raw data is not saved.
            if(wpc.Env.Conf.ContainsKey("RawDataFile")) RecvDataFileName = wpc.Env.Conf["RawDataFile"];
            else if(wpc.KeyItemList.ContainsKey("RawDataFile")) RecvDataFileName = GetParam("RawDataFile");

            if(GetParam("ModuleType") == "V") ModuleType = (int)ModuleMode.VTListen;
            ModuleType = (int)ModuleMode.Listen;

            MonitorIP = GetParam("MonitorIP");
            // For example "5000" gives 5000, while a missing key gives null, TryParse fails, and
            // the port is 4601.
            ListenPort = int.TryParse(GetParam("ListenPort"), out int tcpport) ? tcpport : TCP_LISTEN_PORT;

            wpc.Init();
            // The listener is only created here; it accepts connections after Start in the block
            // below or in btnOpen_Click.
            if(ModuleType == (int)ModuleMode.Listen) {
                listenSocket = new TcpListener(IPAddress.Any, ListenPort);
                clientSocket = null;
                ipstrHost += ":" + ListenPort.ToString();
                }
            tbxRawData.IsReadOnly = true;
            tbxResult.IsReadOnly = true;

            // When started by the host, the manual buttons are hidden, listening starts at once,
            // and a 2000 ms timer shuts the application down once CtrlBase.IsPpcMonitoring reports
            // false.
            if(wpc.IsStartByPaperChart) {
                btnOpen.Visibility = Visibility.Hidden;
                btnClose.Visibility = Visibility.Hidden;

                if(ModuleType == (int)ModuleMode.Listen) {
                    listenSocket.Start();
                    ListenAsync();
                }

                wpc.OnTimer += delegate (object o, ElapsedEventArgs ev)
                 {
                     if(!CtrlBase.IsPpcMonitoring()) Application.Current.Shutdown();
                 };
                wpc.SetTimer(2000);
            }

            wpc.InitStatBar(SSbar, new string[] {	ipaHost?.ToString() + "|自分のIP",
				MonitorIP   + "|接続先",
				ListenPort.ToString() + "|ポート番号" } );
        }
        /// <summary>
        /// Returns the Text of the named key item, or def (null by default) when the key is absent.
        /// </summary>
        string GetParam(string key, string def = null)
        {
            return !wpc.KeyItemList.ContainsKey(key) ? def : wpc.KeyItemList[key].Text;
        }
        protected override void OnPreviewDragOver(DragEventArgs e)
        {
            base.OnPreviewDragOver(e);
            wpc.Window_PreviewDragOver(this, e);
        }
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            byte[] data;

            // Dropped text is converted as ASCII and dropped files are read as raw bytes; either
            // way it goes through the same frame parser as network data.
            if(e.Data.GetDataPresent(typeof(System.String)))
                data = Encoding.ASCII.GetBytes((System.String)e.Data.GetData(typeof(System.String)));
            else if(e.Data.GetDataPresent(DataFormats.FileDrop)) {
                System.String[] fileNames = (System.String[])e.Data.GetData(DataFormats.FileDrop, false);
                if(fileNames.Length > 1) MessageBox.Show("最初のファイル以外は無視されます", "複数ファイル", MessageBoxButton.OK, MessageBoxImage.Information);
                // Only the first dropped file is read; the message box just warns that the rest
                // are ignored.
                data = File.ReadAllBytes(fileNames[0]);
            }
            else return;
            ParseRecvData(data);
        }
        private void btnOpen_Click(object sender, RoutedEventArgs e)
        /* クライアントからの接続を開く */
        {
            listenSocket.Start();
            ListenAsync();
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            listenSocket.Stop();
        }
        //クライアントからの接続を受け付ける
        async Task ListenAsync()
        {
            // Accepts connections without end; each one starts a receive loop that is not awaited,
            // so several loops can run at once.
            while(true) {
                // Each accepted connection gets its own receive loop. When clientSocket already
                // holds a connection, the old one is closed and clientSocket is set to the new one.
                TcpClient tcp = await listenSocket.AcceptTcpClientAsync();
                if(clientSocket != null) {
                    if(clientSocket != tcp) {
                        CtrlBase.Log("TCP接続が使用されています．新しい接続に変更します");
                        clientSocket.Close();
                        clientSocket = tcp;
                    }
                }
                else clientSocket = tcp;
                // ipRemote is overwritten on each accepted connection and is only logged.
                ipRemote = (System.Net.IPEndPoint)tcp.Client.RemoteEndPoint;
                CtrlBase.Log(" Remote - " + ipRemote.ToString());
                RecvDataAsync(tcp);
            }
        }
        //データを受信する
        async Task RecvDataAsync(TcpClient tcp)
        {
            // Each read takes at most 16000 bytes.
            byte[] recv = new byte[8000 * 2];
            NetworkStream ns = tcp.GetStream();
            MemoryStream ms = new MemoryStream();
            //クライアントから送られたデータを受信する
            do {
                int resSize;
                // A reset or closed connection makes the read throw: the error is logged and this
                // connection is closed.
                try {
                    resSize = await ns.ReadAsync(recv, 0, recv.Length);
                }
                catch(Exception e) {
                    CtrlBase.Log(e.Message);
                    tcp.Close();
                    ms.Close();
                    return;
                }
                // A zero-byte read means the peer closed the connection. The loop ends here, and
                // clientSocket is cleared only when it is this connection.
                if(resSize == 0) {
                    MessageBox.Show("クラアントから接続が切断されました", "接続終了", MessageBoxButton.OK, MessageBoxImage.Information);
                    tcp.Close();
                    ms.Close();
                    if(clientSocket == tcp) clientSocket = null;
                    return;
                }
                // Reading continues while DataAvailable is true, so one batch can hold several
                // frames or only part of one; ParseRecvData handles both.
                ms.Write(recv, 0, resSize);
            } while(ns.DataAvailable);
            byte[] received = ms.ToArray();
            ms.Close();
            ms.Dispose();

            if(received.Length > 0) ParseRecvData(received);

            // Starts the next receive round on the same connection with a new MemoryStream.
            RecvDataAsync(tcp); //非同期データ受信再帰
        }
        public void ParseRecvData(byte[] data)
        {
            int dataSize = data.Length;
            int n;
            CtrlBase.Log("Recv Size=" + dataSize);
            // Each batch is appended unchanged to a file named from RawDataFile plus a timestamp
            // and ".dat" before any parsing.
            if(!String.IsNullOrEmpty(RecvDataFileName)) {
                using(FileStream fs = new FileStream(RecvDataFileName + CtrlBase.NowToTimeStamp() + ".dat", FileMode.Append)) {
                    fs.Write(data, 0, dataSize);
                    fs.Close();
                }
            }
            // Example: bytes VT 'A' 'B' FS CR. The VT scan stops at index 0 and n becomes 1. A and
            // B are copied (preOffs 2), FS is found at 3 and n becomes 4, data[4] is CR, so
            // SetRecvData gets "AB", and n reaches 5 and the loop ends.
            n = 0;
            // A frame may be split across calls: inFrame is set when the previous buffer ended
            // inside a frame, so the scan for VT is skipped and bytes are appended to what
            // recvData already holds.
            do {
                if(!inFrame) {
                    while(n < dataSize && data[n] != VT) n++;
                    // Bytes before VT, or a whole buffer without VT, are discarded while no frame
                    // is open.
                    if(n >= dataSize) return;
                    n++;	// step over VT
                    inFrame = true;
                }
                while(n < dataSize && data[n] != FS) {
                    if(preOffs < recvData.Length) recvData[preOffs++] = data[n];
                    else recvOverflow = true;
                    n++;
                }
                // The buffer ended before FS: return with inFrame still true and preOffs kept, so
                // the next buffer continues this frame.
                if(n >= dataSize) return;
                n++;    // step over FS
                // If FS is the last byte, its CR comes in the next buffer: the frame is complete,
                // and the next call's scan for VT skips that CR.
                if(recvOverflow) {
                    CtrlBase.Log("受信データがバッファサイズを超えたため破棄しました");
                }
                else if(n >= dataSize || data[n] == CR) {
                    SetRecvData(Encoding.UTF8.GetString(recvData, 0, preOffs));
                }
                else CtrlBase.Log("最後のデータが CRで終わっていません");
                // The state is reset so the next frame is written from recvData[0].
                preOffs = 0;
                inFrame = false;
                recvOverflow = false;
                n++;    // step over CR
            } while(n < dataSize);
        }
        /// <summary>
        /// The first segment must contain "MSH" or the whole message is ignored, though it still
        /// appears in tbxRawData.
        /// </summary>
        void SetRecvData(string recvString)
        {
            tbxRawData.Text = recvString;
            const int MIN_SEGMENT = 7;

            string[] segments = recvString.Split(SEP_LINE);
            if(segments[0].IndexOf("MSH") < 0) {
                CtrlBase.Log("Message Header is not start MSH");
                return;
            }
            int OBRlineCount = 0;
            bool isEndOfData = false;
            List<PpcNumData> ppcData = new List<PpcNumData>();
            foreach(string segment in segments) {
                string[] items = segment.Split(SEP1);
                // Segments with fewer than 7 fields are skipped, which keeps the items[2] to
                // items[6] lookups below inside the array.
                if(items.Length < MIN_SEGMENT) continue;
                switch(items[0].Trim()) {
                    case "MSH":
                    case "PID":
                    case "PV1":
                        break;
                    case "OBR":
                        // The segment with the second OBR ends the loop, so later segments are not
                        // read.
                        if(++OBRlineCount >= 2) isEndOfData = true;
                        break;
                    case "OBX":
                        // For numeric OBX segments, the first component of field 3 is the key
                        // looked up in KeyItemList; unknown keys are skipped.
                        if(items[2] == "NM") {
                            string key = items[3].Split(SEP2)[0];
                            if(wpc.KeyItemList.ContainsKey(key)) {
                                PpcItemUnit keyItem = wpc.KeyItemList[key];
                                string matchName = keyItem.Item;    // ppc項目名
                                bool isPaired = false;              // 対データかどうか
                                int arrayIndex = 0;                 // 項目名の配列添字
                                // An item name such as "BP|s" gives matchName "BP", isPaired true
                                // and slot 1; "BP|d" gives slot 2; any other suffix gives slot 0.
                                string[] keyItems = matchName.Split('|');
                                if(keyItems.Length > 1) {
                                    matchName = keyItems[0];
                                    isPaired = true;
                                    switch(keyItems[1].ToLower().Substring(0, 1)) {
                                        case "s":   // 収縮期
                                            arrayIndex = 1;
                                            break;
                                        case "d":   // 拡張期
                                            arrayIndex = 2;
                                            break;
                                        default:
                                            break;
                                    }
                                }

                                // データの単位
                                double value = keyItem.Trans(items[5]);
                                uint unit = 0x0200;                    // デフォルト 単位なし
                                // A configured unit other than 0 or 0x0200 wins; otherwise the
                                // first component of field 6 is parsed and masked to 16 bits, so
                                // "266^mmHg" gives 0x010A, and text that does not parse gives 0.
                                if(keyItem.Unit != 0x0200 && keyItem.Unit != 0) unit = keyItem.Unit;   // 項目の単位が定義されている
                                else if(!String.IsNullOrEmpty(items[6])) {
                                    keyItems = items[6].Split(SEP2);
                                    uint.TryParse(keyItems[0], out unit);
                                    unit &= 0xffff;
                                }
                                // The first OBX for a name creates the entry and fixes its unit;
                                // later ones with the same name fill only their slot when paired
                                // and are ignored when not paired.
                                PpcNumData nd = ppcData.Find(x => x.Item.Equals(matchName));
                                if(nd == null) {
                                    nd = new PpcNumData(matchName, unit, value, arrayIndex);
                                    nd.isPaired = isPaired;
                                    ppcData.Add(nd);
                                }
                                else if(isPaired)
                                    nd.Data[arrayIndex] = new PpcFloat(value);
                            }
                        }
                        else if(items[2] == "CE") {
                            // Field 5 must have a second component holding the alarm text, and the
                            // first character of field 3 sets the marker: '4' none, '3' to '1' one
                            // to three ※, anything else '?'.
                            string[] itm = items[5].Split(SEP2);
                            if(itm.Length > 1 && !String.IsNullOrEmpty(items[3])) {
                                string alarmMessage = itm[1];
                                string attentionLevel = "";
                                switch(items[3][0]) {
                                    case '4': attentionLevel = ""; break;
                                    case '3': attentionLevel = "※"; break;
                                    case '2': attentionLevel = "※※"; break;
                                    case '1': attentionLevel = "※※※"; break;
                                    default: attentionLevel = "?"; break;
                                }
                                // Text starting with '*' is sent with every '*' replaced by ※ and
                                // no marker added.
                                string ppcMessage = itm[1].StartsWith("*") ? itm[1].Replace('*', '※') : attentionLevel + alarmMessage;
                                wpc.SendAlarm(ppcMessage, DateTime.Now);
                            }
                        }
                        break;
                    default:
                        break;
                }
                if(isEndOfData) break;
            }
            // Every collected entry is sent in one call with the current time, even when the list
            // is empty.
            wpc.SendNumData(ppcData.ToArray(), DateTime.Now);

            wpc.SetStatBarTime();

            StringBuilder message = new StringBuilder(2048);
            // Builds lines such as "BP (0x010A) = mantissa^exponent" with a tab after each value;
            // paired entries print slots 0 to 2 and skip null slots.
            foreach(PpcNumData nd in ppcData) {
                message.Append(nd.Item + " (0x" + nd.Unit.ToString("X4") + ") = ");
                int loopCount = nd.isPaired ? 3 : 1;
                for(int i = 0 ; i < loopCount ; i++)
                    if(nd.Data[i] != null) {
                        message.Append(nd.Data[i].Mantissa + "^" + nd.Data[i].Exponent + "\t");
                    }
                message.AppendLine();
            }
            tbxResult.Text = message.ToString();

            // When RecvDataFile is configured, the summary is appended to a file named from it
            // plus a timestamp and ".rcv".
            if(wpc.Env.Conf.ContainsKey("RecvDataFile")) {
                using(StreamWriter sw = new StreamWriter(wpc.Env.Conf["RecvDataFile"] + CtrlBase.NowToTimeStamp() + ".rcv", true)) {
                    sw.Write(message.ToString());
                    sw.Close();
                }
            }
        }
        //データを送信する(async and await pattern)
        public async Task SendDataAsync(TcpClient tcp, Byte[] data)
        {
            // Writes the whole array to the connection's stream without waiting for the caller's
            // thread.
            NetworkStream ns = tcp.GetStream();
            await ns.WriteAsync(data, 0, data.Length);
        }
        //データを送信する
        public void SendData(TcpClient tcp, Byte[] data)
        {
            // Blocking form of SendDataAsync: writes the whole array before returning.
            NetworkStream ns = tcp.GetStream();
            ns.Write(data, 0, data.Length);
        }
    }
}
