using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CLI
{
    /// <summary>
    /// Receives the headset's samples over TCP, keeps the last fs samples of every row in a
    /// window for the GUI, records them to CSV on demand and sends the user's commands.
    /// </summary>
    public class EEG_Package_Receiver
    {
        // Sample line from the headset: counter, N_CH channels, 10 impedances (ohm), battery (mV).
        // Window rows: 0-7 channels, 8-17 impedances, 18 battery, 19 counter.
        public readonly int fs = 250;
        public volatile int data_ready = 0;
        public volatile int fft_ready = 0;
        public volatile int timeout = 0;
        public bool data_read_failed = false;
        public bool fft_read_failed = false;

        private volatile int N_CH = 4;
        private int[,] window;
        private int[,] last_data;
        private int[,] last_fft;
        private readonly object window_lock = new object();
        private readonly object record_lock = new object();
        private StreamWriter recorder;
        private TcpClient client;

        public EEG_Package_Receiver()
        {
            window = new int[20, fs];
            last_data = new int[20, fs];
            last_fft = new int[8, fs];
        }

        /// <summary>
        /// Copy of the whole window. When the receiver holds the lock, the previous copy is
        /// returned and data_read_failed is set.
        /// </summary>
        public int[,] measurement_data
        {
            get
            {
                data_read_failed = !Monitor.TryEnter(window_lock);
                if (!data_read_failed)
                {
                    last_data = (int[,])window.Clone();
                    Monitor.Exit(window_lock);
                }
                return last_data;
            }
        }

        /// <summary>
        /// Copy of the channel rows 0-7 of the window, with fft_read_failed as above.
        /// </summary>
        public int[,] fft_data
        {
            get
            {
                fft_read_failed = !Monitor.TryEnter(window_lock);
                if (!fft_read_failed)
                {
                    last_fft = new int[8, fs];
                    Array.Copy(window, last_fft, 8 * fs);
                    Monitor.Exit(window_lock);
                }
                return last_fft;
            }
        }

        public void Set_channel_number(int n)
        {
            N_CH = n;
        }

        public void clear_data_ready()
        {
            data_ready = 0;
        }

        public void clear_fft_ready()
        {
            fft_ready = 0;
        }

        public void clear_timeout()
        {
            timeout = 0;
        }

        /// <summary>
        /// Connects to the headset at EEG_HEADSET (host:port, default localhost:5025) and reads
        /// sample lines until the connection ends; then sets timeout to 1 and returns.
        /// </summary>
        public void neverending_function()
        {
            string address = Environment.GetEnvironmentVariable("EEG_HEADSET") ?? "localhost:5025";
            int colon = address.LastIndexOf(':');
            int package_length = fs / 25;
            int[,] package = new int[20, package_length];
            int n_package = 0;

            try
            {
                client = new TcpClient();
                client.Connect(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int n_ch = N_CH;
                    string[] values = line.Split(',');
                    if (values.Length != n_ch + 12) continue;
                    int[] sample = new int[values.Length];
                    bool valid = true;
                    for (int i = 0; i < values.Length && valid; i++) valid = int.TryParse(values[i], out sample[i]);
                    if (!valid) continue;

                    lock (record_lock)
                    {
                        if (recorder != null) recorder.WriteLine(line);
                    }

                    // Channels go to rows 0..n_ch-1, the rest of the line to rows 8-18, the
                    // counter to row 19.
                    for (int i = 0; i < 8; i++) package[i, n_package] = i < n_ch ? sample[1 + i] : 0;
                    for (int i = 0; i < 11; i++) package[8 + i, n_package] = sample[1 + n_ch + i];
                    package[19, n_package] = sample[0];
                    n_package++;

                    if (n_package == package_length)
                    {
                        lock (window_lock)
                        {
                            for (int i = 0; i < 20; i++)
                            {
                                Array.Copy(window, i * fs + package_length, window, i * fs, fs - package_length);
                                Array.Copy(package, i * package_length, window, (i + 1) * fs - package_length, package_length);
                            }
                            data_ready++;
                            fft_ready++;
                        }
                        n_package = 0;
                    }
                }
            }
            catch (Exception)
            {
                // No headset, or Shut_down closed the connection.
            }
            client.Close();
            timeout = 1;
        }

        public void Record(string path)
        {
            lock (record_lock)
            {
                recorder = new StreamWriter(path);
            }
        }

        public void Save()
        {
            lock (record_lock)
            {
                if (recorder != null) recorder.Close();
                recorder = null;
            }
        }

        public void Shut_down()
        {
            // Closing the connection ends a read that blocks neverending_function.
            if (client != null) client.Close();
        }

        public void Beep() { Send_command("beep"); }
        public void Boop() { Send_command("boop"); }
        public void EEG_mode() { Send_command("eeg"); }
        public void Impedance_mode() { Send_command("impedance"); }
        public void Test_signal() { Send_command("test"); }
        public void External_signal() { Send_command("external"); }
        public void Start_stream() { Send_command("start"); }
        public void End_stream() { Send_command("stop"); }

        /// <summary>
        /// Sends one command word as a line. Without a connection the command is dropped.
        /// </summary>
        private void Send_command(string command)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(command + "\n");
            try
            {
                client.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
            }
        }
    }
}
