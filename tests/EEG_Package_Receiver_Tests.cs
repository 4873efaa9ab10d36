/*
 * Tests for EEG_Package_Receiver that play the headset over a loopback TCP connection. Each test
 * that needs a headset opens a listener on a free port, points EEG_HEADSET at it, runs
 * neverending_function on a thread and takes the accepted connection. The test then writes sample
 * lines, closes the connection and joins the thread before it checks the window, the ready
 * counters, the recorded file or the command words it read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    // The tests share the EEG_HEADSET variable, so they stay in one class, which xunit runs in order.
    public class EEG_Package_Receiver_Tests
    {
        private CLI.EEG_Package_Receiver epr = new CLI.EEG_Package_Receiver();
        private Thread thr;

        // Plays the headset: points EEG_HEADSET at a listener on this machine, starts the receiver
        // thread as MainWindow does and returns the accepted connection.
        private TcpClient Connect_headset(int n_ch)
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("EEG_HEADSET", "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            thr = new Thread(epr.neverending_function);
            // Set before the thread starts, so every line is split with n_ch channels.
            epr.Set_channel_number(n_ch);
            thr.Start();
            TcpClient headset = listener.AcceptTcpClient();
            listener.Stop();
            return headset;
        }

        // counter, channel i = 100*i + counter, impedance j = 1000*j ohm, battery 3900 mV.
        private static string Sample_line(int counter, int n_ch)
        {
            return counter + "," + string.Join(",", Enumerable.Range(1, n_ch).Select(i => 100 * i + counter))
                + "," + string.Join(",", Enumerable.Range(1, 10).Select(j => 1000 * j)) + ",3900";
        }

        // Sends the lines, closes the connection and waits for neverending_function to return.
        private void Send_and_close(TcpClient headset, IEnumerable<string> lines)
        {
            headset.GetStream().Write(Encoding.ASCII.GetBytes(string.Join("\n", lines) + "\n"));
            // Closing makes the receiver's ReadLine return null, so neverending_function leaves
            // its loop and sets timeout.
            headset.Close();
            Assert.True(thr.Join(5000));
            Assert.Equal(1, epr.timeout);
        }

        [Fact]
        public void A_package_of_ten_lines_lands_in_the_window_and_nine_lines_do_not()
        {
            TcpClient headset = Connect_headset(4);
            Send_and_close(headset, Enumerable.Range(0, 19).Select(c => Sample_line(c, 4)));

            int[,] data = epr.measurement_data;
            Assert.False(epr.data_read_failed);
            Assert.Equal(1, epr.data_ready);
            Assert.Equal(1, epr.fft_ready);
            Assert.Equal(new[] { 20, epr.fs }, new[] { data.GetLength(0), data.GetLength(1) });
            int last = epr.fs - 1;
            // Channel i+1 at counter 9 is 100*(i+1)+9, e.g. 109 in row 0; rows 4-7 stay 0 with
            // four channels.
            for (int i = 0; i < 8; i++) Assert.Equal(i < 4 ? 100 * (i + 1) + 9 : 0, data[i, last]);
            for (int j = 0; j < 10; j++) Assert.Equal(1000 * (j + 1), data[8 + j, last]);
            Assert.Equal(3900, data[18, last]);
            Assert.Equal(9, data[19, last]);
            // Column last-9 holds counter 0; column last-10 was never written, so its battery is
            // still 0 rather than 3900.
            Assert.Equal(0, data[19, last - 9]);
            Assert.Equal(0, data[18, last - 10]);

            int[,] fft = epr.fft_data;
            Assert.False(epr.fft_read_failed);
            Assert.Equal(new[] { 8, epr.fs }, new[] { fft.GetLength(0), fft.GetLength(1) });
            // Rows 0-7 are copied in row-major order, so row 0 matches the window: 109 for counter
            // 9 and 100 for counter 0.
            Assert.Equal(109, fft[0, last]);
            Assert.Equal(100, fft[0, last - 9]);
        }

        [Fact]
        public void Set_channel_number_while_running_takes_six_channel_lines_and_skips_the_rest()
        {
            TcpClient headset = Connect_headset(4);
            // N_CH is read once per line, so every line sent after this must have 6+12 = 18
            // values.
            epr.Set_channel_number(6);
            List<string> lines = new List<string>();
            for (int c = 0; c < 10; c++)
            {
                // 4+12 = 16 values: dropped by the length check.
                lines.Add(Sample_line(c, 4));
                // "x" fails int.TryParse, so this line is dropped too; only the ten valid lines
                // form the package.
                lines.Add(Sample_line(c, 6).Replace("3900", "x"));
                lines.Add(Sample_line(c, 6));
            }
            Send_and_close(headset, lines);

            int[,] data = epr.measurement_data;
            Assert.Equal(1, epr.data_ready);
            // Row 5 is channel 6 at counter 9: 100*6+9 = 609.
            Assert.Equal(609, data[5, epr.fs - 1]);
            Assert.Equal(1000, data[8, epr.fs - 1]);
            Assert.Equal(3900, data[18, epr.fs - 1]);
        }

        [Fact]
        public void Each_command_method_sends_its_word()
        {
            TcpClient headset = Connect_headset(4);
            epr.Beep();
            epr.Boop();
            epr.EEG_mode();
            epr.Impedance_mode();
            epr.Test_signal();
            epr.External_signal();
            epr.Start_stream();
            epr.End_stream();

            StreamReader reader = new StreamReader(headset.GetStream());
            // Send_command ends each word with "\n", so each ReadLine returns one word in call
            // order.
            string[] words = Enumerable.Range(0, 8).Select(i => reader.ReadLine()).ToArray();
            Assert.Equal(new[] { "beep", "boop", "eeg", "impedance", "test", "external", "start", "stop" }, words);
            Send_and_close(headset, new string[0]);
        }

        [Fact]
        public void Record_then_Save_leaves_the_received_sample_lines_in_the_file()
        {
            string path = Path.GetTempFileName();
            TcpClient headset = Connect_headset(4);
            epr.Record(path);
            // "not a sample" fails validation before the recorder is reached, so it never appears
            // in the file.
            Send_and_close(headset, new[] { Sample_line(0, 4), "not a sample", Sample_line(1, 4) });
            epr.Save();

            Assert.Equal(new[] { Sample_line(0, 4), Sample_line(1, 4) }, File.ReadAllLines(path));
            File.Delete(path);
        }

        [Fact]
        public void Without_a_headset_the_function_returns_with_timeout_and_commands_are_dropped()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // After the listener stops, nothing accepts on this port, so Connect fails.
            listener.Stop();
            Environment.SetEnvironmentVariable("EEG_HEADSET", "127.0.0.1:" + port);

            // No client exists yet; Send_command's catch swallows the failure.
            epr.Beep();
            // Called on the test thread: the failed Connect is caught inside, so it returns at
            // once.
            epr.neverending_function();
            Assert.Equal(1, epr.timeout);
            epr.Start_stream();
        }

        [Fact]
        public void Shut_down_ends_a_neverending_function_blocked_in_a_read()
        {
            TcpClient headset = Connect_headset(4);
            // Gives the thread time to block in ReadLine with no data sent.
            Thread.Sleep(100);
            Assert.True(thr.IsAlive);
            epr.Shut_down();
            Assert.True(thr.Join(5000));
            headset.Close();
        }
    }
}
