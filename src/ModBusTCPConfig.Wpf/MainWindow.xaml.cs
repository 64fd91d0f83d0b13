/*
 * Builds a configuration frame for a network adapter from the IP address, subnet mask and gateway
 * typed into the window, and sends it over TCP on a background thread. The click handler validates
 * the three text boxes and packs them into one byte array. It stores the array in the static
 * For_Send_Bytes and only then starts SocketThreadHandle, which connects, sends the array and
 * shows the adapter's reply in a message box. The static SocketThread is the shared state that
 * refuses a new click while a download is still running.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace ModBusTCPConfig
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 下发给适配器的数据
        /// </summary>
        public static byte[] For_Send_Bytes { get; set; }
        public Thread mainth=null;
        /// <summary>
        /// Static so the click handler can check IsAlive and turn away a second download while one
        /// is running; it is null until the first valid submit.
        /// </summary>
        public static Thread SocketThread = null;
        public Button sub_button = null;


        /**
		 * @brief 构造函数，window界面构造
		 * @param 
		 * @return 
		 */
        public MainWindow()
        {
            InitializeComponent();
            Man_TextBlock.Text = ("1,将本机IP地址改为192.168.1.1\n2,将拨码开关调至配置模式\n3,输入配置信息并下载\n4,适配器重新上电");
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }


        /**
		 * @brief 子网掩码格式判断
		 * @param 
		 * @return 
		 */
        private bool MaskPass(String maskstr)
        {
            if (maskstr == null) return (false);
            if (maskstr.Length > 15 || maskstr.Length < 7) return (false);
            String[] strs = maskstr.Split('.');
            if (strs.Length != 4) return (false);
            for (int i = 0; i < strs.Length; i++)
            {
                // Convert.ToInt32 throws on an empty or non-numeric part, such as "a.b.c.d" or
                // "1..23.4"; the caller's try/catch shows the same format message for that as for
                // a false return.
                int num = Convert.ToInt32(strs[i]);
                if (num < 0 || num > 255) return (false);
            }
            return (true);
        }


        /**
		 * @brief IP地址格式判断
		 * @param 
		 * @return 
		 */
        private bool IPPass(String ipstr)
        {
            if (ipstr == null) return (false);
            if (ipstr.Length > 15 || ipstr.Length < 7) return (false);
            String[] strs = ipstr.Split('.');
            if (strs.Length != 4) return (false);
            for (int i = 0; i < strs.Length; i++)
            {
                int num = Convert.ToInt32(strs[i]);
                if (num < 0 || num > 255) return (false);
            }
            return (true);
        }


        /**
		 * @brief 网关地址格式判断
		 * @param 
		 * @return 
		 */
        private bool GateWayPass(String gatewaystr)
        {
            if (gatewaystr == null) return (false);
            if (gatewaystr.Length > 15 || gatewaystr.Length < 7) return (false);
            String[] strs = gatewaystr.Split('.');
            if (strs.Length != 4) return (false);
            for (int i = 0; i < strs.Length; i++)
            {
                int num = Convert.ToInt32(strs[i]);
                if (num < 0 || num > 255) return (false);
            }
            return (true);
        }



        /**
		 * @brief 确认按钮点击处理
		 * @param 
		 * @return 
		 */
        private void Submit_Button_Click(object sender, RoutedEventArgs e)
        {
            // 判断线程是否存活
            if (SocketThread != null && SocketThread.IsAlive)
            { System.Windows.MessageBox.Show("配置信息正在下载..."); return; }
            // 判断输入合法性
            try { if (!IPPass(IP_TextBox.Text)) { System.Windows.MessageBox.Show("IP地址格式不正确"); return; } }
            catch (Exception) { System.Windows.MessageBox.Show("IP地址格式不正确"); return; }
            // Each check has its own try, so a parse exception reports the field it came from.
            try { if (!MaskPass(Mask_TextBox.Text)) { System.Windows.MessageBox.Show("子网掩码格式不正确"); return; } }
            catch (Exception) { System.Windows.MessageBox.Show("子网掩码格式不正确"); return; }
            try { if (!GateWayPass(GateWay_TextBox.Text)) { System.Windows.MessageBox.Show("网关地址格式不正确"); return; } }
            catch (Exception) { System.Windows.MessageBox.Show("网关地址格式不正确"); return; }
            // 按照协议封装字符串
            String[] IPSplit = IP_TextBox.Text.Split('.');
            byte[] IPByte = new byte[IPSplit.Length+3];
            IPByte[0] = 1;
            IPByte[1] = 4;
            IPByte[2] = 0;
            for (int i = 0; i < IPSplit.Length; i++)
            {
                IPByte[i+3] = Convert.ToByte(IPSplit[i]);
            }
            String[] SubMaskSplit = Mask_TextBox.Text.Split('.');
            byte[] SubMaskByte = new byte[SubMaskSplit.Length + 3];
            SubMaskByte[0] = 2;
            SubMaskByte[1] = 4;
            SubMaskByte[2] = 0;
            for (int i = 0; i < SubMaskSplit.Length; i++)
            {
                SubMaskByte[i + 3] = Convert.ToByte(SubMaskSplit[i]);
            }
            String[] GateWaySplit = GateWay_TextBox.Text.Split('.');
            byte[] GateWayByte = new byte[GateWaySplit.Length + 3];
            GateWayByte[0] = 3;
            GateWayByte[1] = 4;
            GateWayByte[2] = 0;
            for (int i = 0; i < GateWaySplit.Length; i++)
            {
                GateWayByte[i + 3] = Convert.ToByte(GateWaySplit[i]);
            }
            // The frame is five fixed leading bytes followed by the three blocks, 5 + 7 + 7 + 7 =
            // 26 bytes. The IP block sits at offsets 5 to 11, the mask at 12 to 18 and the gateway
            // at 19 to 25.
            byte[] ParaByteArray = new byte[5+IPByte.Length + SubMaskByte.Length + GateWayByte.Length];
            ParaByteArray[0] = 0;
            ParaByteArray[1] = 23;
            ParaByteArray[2] = 0;
            ParaByteArray[3] = 21;
            ParaByteArray[4] = 0;
            for (int i = 0; i < IPByte.Length; i++)
            {
                ParaByteArray[i+5] = IPByte[i];
            }
            for (int i = 0; i < SubMaskByte.Length; i++)
            {
                ParaByteArray[i + 5 + IPByte.Length] = SubMaskByte[i];
            }
            for (int i = 0; i < GateWayByte.Length; i++)
            {
                ParaByteArray[i + 5 + IPByte.Length + SubMaskByte.Length] = GateWayByte[i];
            }

            //告诉线程
            For_Send_Bytes = ParaByteArray;

            sub_button = Submit_Button;
            mainth = Thread.CurrentThread;
            // For_Send_Bytes has to be assigned before Start, because the static thread method
            // reads the frame only from that property.
            SocketThread = new Thread(new ThreadStart(SocketThreadHandle));
            SocketThread.Start();
            Console.WriteLine("bingo");
        }


        /**
		 * @brief socket通讯线程
		 * @param 
		 * @return 
		 */
        private static void SocketThreadHandle()
        {
            try
            {
                // If the ADAPTER_IP value is malformed, IPAddress.Parse throws, and the catch
                // reports it as a failure to connect.
                String ip = Environment.GetEnvironmentVariable("ADAPTER_IP") ?? "192.168.1.100";
                int port = 9990;
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(ip), port);
                // A silent adapter times out after five seconds; the timeout exception is reported
                // as a connection failure instead of holding the thread.
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { SendTimeout = 5000, ReceiveTimeout = 5000 };
                socket.Connect(endpoint);
                socket.Send(For_Send_Bytes);
                byte[] bytes = new byte[1024 * 4];
                socket.Receive(bytes);

                // Success is judged only by the fourth byte of the reply. The buffer starts
                // zeroed, so a reply shorter than four bytes leaves bytes[3] at 0 and is reported
                // as a failed download.
                if (bytes[3] == 1)
                {System.Windows.MessageBox.Show("配置信息下载成功");}
                else
                {System.Windows.MessageBox.Show("配置信息下载失败");}
                socket.Close();
            }
            catch (Exception)
            {System.Windows.MessageBox.Show("无法连接适配器");}
            finally
            {
                Console.WriteLine("end");
                SocketThread.Abort();
            }

        }
    }
}
