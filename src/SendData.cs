/*
 * Sends commands over a serial port it shares with its creator, packing each with its own
 * PackUnpack.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace App
{
    public class SendData
    {
        public SerialPort m_ComPort;
        private PackUnpack m_cPackUnpack = new PackUnpack();
        public SendData(SerialPort AComPort)
        {
            m_ComPort = AComPort;
        }

        /// <summary>
        /// Changes the caller's list in place: the command goes in front, then the list is padded
        /// and encoded; nothing is sent while the port is closed.
        /// </summary>
        public void SendCmdToMcu(List<byte> Datalst, byte Cmd)
        {
            if (!m_ComPort.IsOpen)
            {
                return;
            }
            //在数据前插入命令字
            Datalst.Insert(0, Cmd);
            //数据打包
            m_cPackUnpack.PackData(ref Datalst);
            //获取数组
            byte[] data = Datalst.ToArray();
            //发送数据
            m_ComPort.Write(data, 0, data.Length);
        }

    }
}
