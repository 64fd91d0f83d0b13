// A plain stand-in for the ModBus TCP adapter in configuration mode, not the device:
// it takes the configuration frame that the 下载 button sends and answers as the adapter would.
using System;
using System.Net;
using System.Net.Sockets;

namespace AdapterStub
{
    /// <summary>
    /// 配置模式下的 ModBus TCP 适配器替身
    /// </summary>
    public static class Program
    {
        /**
		 * @brief 在 127.0.0.1:9990 上监听，每个连接读一帧、应答后关闭
		 * @param 
		 * @return 
		 */
        public static void Main()
        {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, 9990));
            listener.Listen(1);
            Console.WriteLine("adapter stand-in listening on 127.0.0.1:9990");
            while (true)
            {
                Socket socket = listener.Accept();
                try
                {
                    byte[] bytes = new byte[1024 * 4];
                    int count = socket.Receive(bytes);
                    String problem = Decode(bytes, count, out String[] addresses);
                    if (problem == null)
                    { Console.WriteLine("IP " + addresses[1] + " mask " + addresses[2] + " gateway " + addresses[3]); }
                    else
                    { Console.WriteLine(problem); }
                    socket.Send(new byte[] { 0, 1, 0, (byte)(problem == null ? 1 : 0) });
                }
                catch (SocketException ex)
                { Console.WriteLine(ex.Message); }
                finally
                { socket.Close(); }
            }
        }


        /**
		 * @brief 按协议解析配置帧
		 * @param bytes 收到的数据, count 字节数, addresses 按类型(1 IP, 2 掩码, 3 网关)存放的地址
		 * @return 不合规之处，帧正确时为 null
		 */
        private static String Decode(byte[] bytes, int count, out String[] addresses)
        {
            addresses = new String[4];
            if (count < 5) return ("frame of " + count + " bytes is too short");
            if (bytes[0] != 0) return ("byte 0 is " + bytes[0] + ", not 0");
            int frameLength = bytes[1] | bytes[2] << 8;
            if (frameLength != count - 3) return ("frame length says " + frameLength + " but " + (count - 3) + " bytes follow");
            int paraLength = bytes[3] | bytes[4] << 8;
            if (paraLength != count - 5) return ("parameter length says " + paraLength + " but " + (count - 5) + " bytes follow");
            int pos = 5;
            while (pos < count)
            {
                if (pos + 3 > count) return ("entry at byte " + pos + " is cut short");
                int type = bytes[pos];
                int length = bytes[pos + 1] | bytes[pos + 2] << 8;
                if (pos + 3 + length > count) return ("entry of type " + type + " says " + length + " bytes but the frame ends first");
                if (type < 1 || type > 3) return ("entry type " + type + " is not 1, 2 or 3");
                if (length != 4) return ("entry of type " + type + " is " + length + " bytes, not 4");
                addresses[type] = new IPAddress(new byte[] { bytes[pos + 3], bytes[pos + 4], bytes[pos + 5], bytes[pos + 6] }).ToString();
                pos += 3 + length;
            }
            if (addresses[1] == null) return ("no IP address in the frame");
            if (addresses[2] == null) return ("no subnet mask in the frame");
            if (addresses[3] == null) return ("no gateway in the frame");
            return (null);
        }
    }
}
