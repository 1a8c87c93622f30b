/*
 * Drives the main form through its private members: helpers press buttons, run the one-second
 * timer handler and push bytes into the receive routine, then the tests read private fields back.
 * Serial-port tests wrap the form in Device objects opened on a port name, so scanning, opening
 * and wave commands have something to talk to. The packet tests build frames with PackUnpack, feed
 * them byte by byte, tick once, and check which ring slots the tick consumed and what it drew.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static App.Tests.Private;

namespace App.Tests
{
    public class Form1Tests
    {
        static void Click(Form1 form, string button)
        {
            Call(Get<Button>(form, button), "OnClick", EventArgs.Empty);
        }

        static string Status(Form1 form)
        {
            return Get<ToolStripStatusLabel>(form, "toolStripStatusLabelUARTInfo").Text;
        }

        static void Tick(Form1 form)
        {
            Call(form, "timerOneSec_Tick", form, EventArgs.Empty);
        }

        /// <summary>
        /// Flattens the frames and hands each byte to the form's own receive routine in order, the
        /// way bytes from the port would arrive; a frame only counts once its last byte is in.
        /// </summary>
        static void Feed(Form1 form, params byte[][] frames)
        {
            foreach (byte b in frames.SelectMany(f => f))
            {
                Call(form, "UnPackRcvData", b);
            }
        }

        /// <summary>
        /// Prepends the header to the data and lets PackData rewrite the list in place into a full
        /// frame; with the seven data bytes these tests pass, that is ten bytes.
        /// </summary>
        static byte[] Frame(byte header, params byte[] data)
        {
            var pack = new List<byte> { header };
            pack.AddRange(data);
            new PackUnpack().PackData(ref pack);
            return pack.ToArray();
        }

        [Fact]
        public void StartOpensTheMainWindowAndItsTimerTicks()
        {
            string title = null;
            uint lastTick = 0;
            Exception error = null;
            EventHandler idle = null;
            // Runs once, when the message loop started by the entry point first goes idle; it
            // unhooks itself so later idle events do nothing, and closing the form ends the loop
            // so Invoke returns.
            idle = (s, e) =>
            {
                Application.Idle -= idle;
                var form = (Form1)Application.OpenForms[0];
                // Failures are kept and asserted after the loop ends rather than thrown inside the
                // message loop.
                try
                {
                    title = form.Text;
                    Tick(form);
                    lastTick = Get<uint>(form, "m_LastTick");
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                form.Close();
            };
            Application.Idle += idle;
            typeof(Form1).Assembly.EntryPoint.Invoke(null, null);

            Assert.Null(error);
            Assert.Equal("信号采集工具.V1.0", title);
            // GetTickCount counts the milliseconds since the machine started.
            double uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
            // Casting through ulong keeps the low 32 bits, the same wrap a 32-bit tick count has.
            uint expected = (uint)(ulong)(uptime * 1000);
            // Unsigned subtraction wraps, so the smaller difference is the distance either way:
            // expected 1000 and lastTick 900 give 100 and 4294967196, and 100 is taken.
            Assert.True(Math.Min(expected - lastTick, lastTick - expected) < 5000, $"tick {lastTick}, uptime {expected} ms");
        }

        [Fact]
        public void ScanListsThePortsThatOpen()
        {
            using (var form = new Form1())
            {
                var ports = Get<ComboBox>(form, "comboBoxUARTPortNum");
                using (new Device("COM1"))
                using (new Device("COM3"))
                {
                    Click(form, "buttonUARTScan");
                    Assert.Equal(new[] { "COM1", "COM3" }, ports.Items.Cast<string>());
                    Assert.Equal("COM1", ports.Text);
                }
                // Once both devices are disposed, a second scan finds nothing and clears the shown
                // text too.
                Click(form, "buttonUARTScan");
                Assert.Empty(ports.Items);
                Assert.Equal("", ports.Text);
            }
        }

        [Fact]
        public void OpenAndCloseThePort()
        {
            using (new Device("COM1"))
            using (var form = new Form1())
            {
                var open = Get<Button>(form, "buttonUARTOpen");
                Click(form, "buttonUARTOpen");
                // The status lists port, baud rate, data bits, stop bits and parity.
                Assert.Equal("COM1已打开,115200,8,One,None", Status(form));
                Assert.Equal("关闭", open.Text);

                Click(form, "buttonUARTOpen");
                Assert.Equal("串口已关闭", Status(form));
                Assert.Equal("打开", open.Text);
            }
        }

        [Fact]
        public void ChoosingTheWaveTellsTheDeviceOnlyWhileOpen()
        {
            using (var device = new Device("COM1"))
            using (var form = new Form1())
            {
                var wave = Get<ComboBox>(form, "comboBoxWave");
                Click(form, "buttonUARTOpen");
                wave.SelectedIndex = 1;
                Assert.True(device.Printed("wave triangle"));

                // Pressing the button again closes the port; the selection still changes, but
                // nothing reaches the device within 300 ms.
                Click(form, "buttonUARTOpen");
                wave.SelectedIndex = 2;
                Assert.Equal("正弦波", wave.Text);
                Assert.False(device.Printed("wave square", 300));
            }
        }

        [Fact]
        public void ReceivedSamplesAreDrawn()
        {
            using (new Device("COM1"))
            using (var form = new Form1())
            {
                Click(form, "buttonUARTOpen");
                // Nothing is fed here, so any samples must come through the opened port; twenty
                // ticks 30 ms apart leave time for them.
                for (int i = 0; i < 20; i++)
                {
                    Thread.Sleep(30);
                    Tick(form);
                }
                Assert.True(Get<float>(form, "m_fDataXStep") > 0);
                Assert.Single(Get<List<ushort>>(form, "m_listDataWave"));
            }
        }

        [Fact]
        public void OnlySamplePacketsAreDrawnAndTheNewestWaits()
        {
            var other = Frame(0x72, 1, 10, 11, 12, 13, 14, 0);
            var samples = Frame(0x71, 1, 20, 21, 22, 23, 24, 0);
            var otherCommand = Frame(0x71, 2, 30, 31, 32, 33, 34, 0);
            var next = Frame(0x71, 1, 40, 41, 42, 43, 44, 0);
            using (var form = new Form1())
            {
                // The third packet waits in the ring; the first is consumed but not drawn.
                Feed(form, other, samples, otherCommand);
                Tick(form);
                Assert.Equal(4f, Get<float>(form, "m_fDataXStep"));
                // Only the 0x71 subcommand-1 packet is drawn, and the list holds its fifth byte
                // after the subcommand, 24.
                Assert.Equal(new ushort[] { 24 }, Get<List<ushort>>(form, "m_listDataWave"));

                // Subcommand 2 adds no samples.
                Feed(form, next);
                Tick(form);
                Assert.Equal(4f, Get<float>(form, "m_fDataXStep"));
                Assert.Equal(new ushort[] { 24 }, Get<List<ushort>>(form, "m_listDataWave"));
                // This tick read the subcommand-2 packet and left the newest one waiting.
                Assert.Equal(3, Get<int>(form, "m_iPackTail"));
            }
        }

        [Fact]
        public void TheRingWrapsPastItsLastSlot()
        {
            var frames = Enumerable.Range(1, 4).Select(k => Frame(0x71, 1, (byte)k, 0, 0, 0, (byte)(k * 10), 0)).ToArray();
            using (var form = new Form1())
            {
                // Starting both indexes at 1997 puts the four packets in slots 1998, 1999, 0 and
                // 1, so reading must wrap after slot 1999.
                Set(form, "m_iPackHead", 1997);
                Set(form, "m_iPackTail", 1997);
                Feed(form, frames);
                Tick(form);
                // Slots 1998, 1999 and 0 are read; slot 1 waits.
                Assert.Equal(1, Get<int>(form, "m_iPackTail"));
                Assert.Equal(14f, Get<float>(form, "m_fDataXStep"));
                // 30 is the fifth byte after the subcommand in the third frame, the last one read.
                Assert.Equal(new ushort[] { 30 }, Get<List<ushort>>(form, "m_listDataWave"));
            }
        }

        [Fact]
        public void AFullRingKeepsItsPackets()
        {
            // Closes every window except the main form whenever the application goes idle, so a
            // window opened while feeding into a full ring cannot hold the test up.
            EventHandler closeBox = (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1)).ToList())
                {
                    box.Close();
                }
            };
            using (var form = new Form1())
            {
                // Head 1999 with tail 0 leaves no free slot; the fed frame must not overwrite a
                // waiting packet, so the tick still finds slots 0 to 1998 to read.
                Set(form, "m_iPackHead", 1999);
                Set(form, "m_iPackTail", 0);
                Application.Idle += closeBox;
                try
                {
                    Feed(form, Frame(0x71, 1, 0, 0, 0, 0, 0, 0));
                }
                finally
                {
                    Application.Idle -= closeBox;
                }
                Tick(form);
                // Slots 0 to 1998 are read; slot 1999 waits.
                Assert.Equal(1999, Get<int>(form, "m_iPackTail"));
            }
        }
    }
}
