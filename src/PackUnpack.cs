/*
 * Frames ten-byte packets for the serial link in both directions: a header below 0x80, then nine
 * bytes with the top bit set. Those nine carry one byte of gathered top bits, seven data bytes and
 * a 7-bit sum check. PackData encodes a list in place. UnPackData takes one byte per call, keeps
 * its position in static fields, and reports when a whole packet has arrived and passed the check;
 * GetUnPackRslt then returns the decoded buffer.
 */
using System;
using System.Collections.Generic;

namespace App
{
    class PackUnpack
    {
        /// <summary>
        /// Static, so shared by every instance; each constructor call resets them, including a
        /// decode in progress in another instance.
        /// </summary>
        static int m_iPackLen;
        static bool m_bGotPackId;  //解包过程解析到包头标识
        static int m_iRestByteNum; //解包剩余需要解析的字节数

        /// <summary>
        /// Filled with ten zeros at construction and then written by index, so the list that
        /// GetUnPackRslt returns is overwritten by the next packet.
        /// </summary>
        public List<byte> m_listBuf = new List<byte>();//解包后的数据

        public const int MAX_PACK_LEN = 10;

        public PackUnpack()
        {
            for (int i = 0; i < MAX_PACK_LEN; i++)
            {
                m_listBuf.Add(0);
            }

            m_iPackLen = 0;
            m_bGotPackId = false;
            m_iRestByteNum = 0;
        }

        //主要打包函数
        public bool PackData(ref List<byte> listPack)
        {
            bool bHasFinish = false;
            //判断首位（包头）最高位为0，才可以打包。
            if (listPack[0] >= 0x80)
            {
                return bHasFinish;
            }

            // Pads to ten bytes with zeros; a longer list is left as is, and PackWithCheckSum then
            // changes nothing.
            while (listPack.Count < MAX_PACK_LEN)
            {
                listPack.Add(0);
            }
            PackWithCheckSum(ref listPack);
            bHasFinish = true;
            //打包完成
            return bHasFinish;
        }

        //主要解包函数
        public bool UnPackData(byte data) //解包
        {
            bool bHasFinish = false;          //解包是否有数据
            // 如果状态机为解包状态
            if (m_bGotPackId == true)
            {
                if (0x80 <= data) //数据字节最高位为1
                {
                    // 分配byte空间给m_listBuf[m_iPackLen]
                    m_listBuf[m_iPackLen] = data;
                    // 用全局的m_iPackLen，指向下一个解包位置
                    m_iPackLen++;
                    // 数据包剩余长度也减小
                    m_iRestByteNum -= 1;

                    // 如果此数据包接收的长度不够 或 数据包长度不等于10
                    if ((m_iRestByteNum > 0) || (MAX_PACK_LEN != m_iPackLen))
                    {
                        // 待续
                        return bHasFinish;
                    }
                    // 解包成功一个数据包
                    bHasFinish = UnpackWithCheckSum(m_listBuf);
                    m_bGotPackId = false;
                }
                else
                {
                    // 收到的字符层次不通过 
                    m_bGotPackId = false;
                    // The partial packet is dropped, and this byte starts a new one.
                    return UnPackData(data);
                }
            }
            else // 如果状态机为：未找到数据包
            {
                // 如果收到的数据不是包头
                if (data >= 0x80)
                {
                    // Top-bit bytes outside a packet are skipped until a header arrives.
                    return bHasFinish;
                }

                // 如果数据包有效
                m_iRestByteNum = MAX_PACK_LEN - 1;
                //对解包后的数据清空
                m_iPackLen = 0;
                m_listBuf[0] = data;
                m_iPackLen++;

                m_bGotPackId = true;
            }

            return bHasFinish;
        }

        public List<byte> GetUnPackRslt()
        {
            return m_listBuf;
        }

        private void PackWithCheckSum(ref List<byte> pack)
        {
            if (MAX_PACK_LEN != pack.Count)
            {
                return;
            }
            UInt16 temBit; //临时存放右移的bit
            int iCheckSum;
            iCheckSum = pack[0];  //提取第一位作为填充
            temBit = 0;

            // Runs from 8 down so each original byte pack[i-1] is read before its slot is
            // overwritten; afterwards bit k of temBit holds the top bit of original pack[k+1].
            // Example: 71 80 02 and then zeros become 71 81 80 82 80 80 80 80 80 F4, because the
            // sum is 0x474.
            for (int i = 8; i > 1; i--)
            {
                temBit = (UInt16)(temBit << 1);
                pack[i] = (byte)(pack[i - 1] | 0x80);
                iCheckSum += pack[i];                     //累加计算校验和
                temBit |= (byte)((pack[i - 1] & 0x80) >> 7);
            }
            pack[1] = (byte)(temBit | 0x80);
            iCheckSum += pack[1];
            pack[9] = (byte)(iCheckSum | 0x80);
            // pack[0]包头
            // pack[1]：原pack[1-7]的最高位集合
            // pack[2-8]：原pack[1-7]，最高位置1
            // pack[9]校验位：pack[0-8]累加和，最高位置1
        }

        private bool UnpackWithCheckSum(List<byte> listPack)
        {
            if (MAX_PACK_LEN != listPack.Count)
            {
                return false;
            }
            byte temBit;
            int iCheckSum;
            iCheckSum = listPack[0];
            temBit = listPack[1];
            iCheckSum += temBit;
            // Reverses the packing in place: bit 0 of byte 1 restores the top bit of the first
            // data byte, and so on. The sum covers wire bytes 0 to 8, since index i + 1 is read
            // before anything writes to it.
            for (int i = 1; i < 8; i++)
            {
                iCheckSum += listPack[i + 1];

                listPack[i] = (byte)((listPack[i + 1] & 0x7f) | ((temBit & 0x01) << 7));
                temBit = (byte)(temBit >> 1);
            }

            // Only the low seven bits are compared, since the sender forces bit 7 of the check
            // byte.
            if ((iCheckSum & 0x7f) != (listPack[9] & 0x7f))
            {
                return false;
            }
            return true;
        }

    }
}
