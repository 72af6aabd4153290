// Stand-in for the host charting program's control library, which can't be had here. It
// holds only the members that src/MainWindow.xaml.cs calls. Where the real library would talk
// to the host program, this one writes what it would hand on to the log file (PpcCtrls.log
// beside the exe) instead.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PpcCtrls
{
    public enum ModuleMode
    {
        Listen,
        VTListen
    }

    public class CtrlBase
    {
        const string HostProcessName = "paperChart";
        static readonly object logLock = new object();

        public static void Log(string message)
        {
            lock(logLock) {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PpcCtrls.log"),
                    DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
        public static string NowToTimeStamp()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }
        public static bool IsPpcMonitoring()
        {
            return Process.GetProcessesByName(HostProcessName).Length > 0;
        }
    }

    // 設定ファイルの [KeyItem] の一行: "ppc項目名,単位"
    public class PpcItemUnit
    {
        public string Text { get; }
        public string Item { get; }
        public uint Unit { get; }

        public PpcItemUnit(string text)
        {
            Text = text;
            string[] parts = text.Split(',');
            Item = parts[0].Trim();
            if(parts.Length > 1) {
                string unit = parts[1].Trim();
                if(unit.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    Unit = uint.Parse(unit.Substring(2), NumberStyles.HexNumber);
                else
                    Unit = uint.Parse(unit);
            }
        }
        public double Trans(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : double.NaN;
        }
    }

    // value = Mantissa x 10^Exponent
    public class PpcFloat
    {
        const long NaNMantissa = 0x7FFFFF;
        public long Mantissa { get; }
        public int Exponent { get; }

        public PpcFloat(double value)
        {
            // NaN, infinities and values beyond int range are sent as NaN.
            if(!(Math.Abs(value) <= int.MaxValue)) {
                Mantissa = NaNMantissa;
                return;
            }
            decimal d = (decimal)value;
            while(d != decimal.Truncate(d)) {
                d *= 10;
                Exponent--;
            }
            Mantissa = (long)d;
        }
    }

    public class PpcNumData
    {
        public string Item { get; }
        public uint Unit { get; }
        public bool isPaired;
        public PpcFloat[] Data { get; } = new PpcFloat[3];

        public PpcNumData(string item, uint unit, double value, int index)
        {
            Item = item;
            Unit = unit;
            Data[index] = new PpcFloat(value);
        }
    }

    public class PpcEnv
    {
        public Dictionary<string, string> Conf { get; } = new Dictionary<string, string>();
    }

    public class WpfPpcCtrl : CtrlBase
    {
        readonly Window window;
        Timer timer;
        StatusBarItem statBarTime;

        public PpcEnv Env { get; } = new PpcEnv();
        public Dictionary<string, PpcItemUnit> KeyItemList { get; } = new Dictionary<string, PpcItemUnit>();
        public bool IsStartByPaperChart { get; private set; }
        public event ElapsedEventHandler OnTimer;

        public WpfPpcCtrl(Window window)
        {
            this.window = window;
        }
        // key=value lines under [Conf] go to Env.Conf, under [KeyItem] to KeyItemList; '#' starts a comment line.
        public bool CheckEnvFile(string fileName)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if(!File.Exists(path)) {
                MessageBox.Show("設定ファイル " + path + " がありません", "設定ファイル", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            string section = "";
            foreach(string rawLine in File.ReadAllLines(path)) {
                string line = rawLine.Trim();
                if(line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if(line.StartsWith("[")) section = line;
                else if(eq > 0) {
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    if(section == "[Conf]") Env.Conf[key] = value;
                    else if(section == "[KeyItem]") KeyItemList[key] = new PpcItemUnit(value);
                }
            }
            return true;
        }
        public void CheckStartupEnvironment(string appName)
        {
            Log(appName + " 開始");
            IsStartByPaperChart = IsPpcMonitoring();
        }
        public bool CheckClosingEnvironment(string appName)
        {
            if(IsStartByPaperChart && IsPpcMonitoring()) return false;
            Log(appName + " 終了");
            return true;
        }
        public void Init()
        {
            Log("ホストとの接続を開きます");
        }
        public void MonitorStop()
        {
            timer?.Stop();
            Log("ホストとの接続を閉じます");
        }
        public void Close()
        {
            timer?.Dispose();
        }
        public void SetTimer(double interval)
        {
            timer = new Timer(interval);
            timer.Elapsed += (o, e) => window.Dispatcher.BeginInvoke(new Action(() => OnTimer?.Invoke(o, e)));
            timer.Start();
        }
        // Each item is "value|label".
        public void InitStatBar(StatusBar statBar, string[] items)
        {
            foreach(string item in items) {
                string[] parts = item.Split('|');
                statBar.Items.Add(new StatusBarItem { Content = parts[1] + ": " + parts[0] });
            }
            statBarTime = new StatusBarItem();
            statBar.Items.Add(statBarTime);
        }
        public void SetStatBarTime()
        {
            if(statBarTime != null) statBarTime.Content = "最終データ: " + DateTime.Now.ToString("HH:mm:ss");
        }
        public void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            bool accepted = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(string));
            e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }
        public void SendNumData(PpcNumData[] data, DateTime time)
        {
            foreach(PpcNumData nd in data) {
                StringBuilder line = new StringBuilder("SendNumData " + time.ToString("HH:mm:ss") + " " + nd.Item + " (0x" + nd.Unit.ToString("X4") + ")");
                foreach(PpcFloat value in nd.Data)
                    if(value != null) line.Append(" " + value.Mantissa + "^" + value.Exponent);
                Log(line.ToString());
            }
        }
        public void SendAlarm(string message, DateTime time)
        {
            Log("SendAlarm " + time.ToString("HH:mm:ss") + " " + message);
        }
    }
}
