// Stand-in for the EEG headset, which these machines lack. It serves one receiver at a time on
// EEG_HEADSET (host:port, default localhost:5025) and, after "start", sends a package of 10 sample
// lines "counter,ch1..chN,z1..z10,battery" every 40 ms. Its first argument is the channel count.
using System.Net;
using System.Net.Sockets;

int N_CH = args.Length > 0 ? int.Parse(args[0]) : 4;
int fs = 250;
string address = Environment.GetEnvironmentVariable("EEG_HEADSET") ?? "localhost:5025";
int colon = address.LastIndexOf(':');
TcpListener listener = new TcpListener(Dns.GetHostAddresses(address.Substring(0, colon))[0], int.Parse(address.Substring(colon + 1)));
listener.Start();
Console.WriteLine("Headset stand-in with " + N_CH + " channels on " + address);

// Impedances in ohm in impedance mode, spread over drawimp's three colour bands.
int[] impedance_defaults = { 50000, 120000, 200000, 300000, 450000, 100000, 380000, 140000, 600000, 90000 };
double[] band_frequencies = { 2, 6, 10, 20, 40 };
double[] band_amplitudes = { 60, 40, 80, 25, 12 };

while (true)
{
    using TcpClient client = listener.AcceptTcpClient();
    Console.WriteLine("Receiver connected");
    NetworkStream stream = client.GetStream();
    bool streaming = false, test_signal = false, impedance_mode = false;
    int counter = 0;

    Task commands = Task.Run(() =>
    {
        StreamReader reader = new StreamReader(stream);
        string command;
        while ((command = reader.ReadLine()) != null)
        {
            if (command == "start") streaming = true;
            if (command == "stop") streaming = false;
            if (command == "test") test_signal = true;
            if (command == "external") test_signal = false;
            if (command == "impedance") impedance_mode = true;
            if (command == "eeg") impedance_mode = false;
            if (command == "beep" || command == "boop") Console.WriteLine(command);
        }
    });

    try
    {
        while (!commands.IsCompleted)
        {
            Thread.Sleep(40);
            if (!streaming) continue;
            StringWriter package = new StringWriter();
            for (int n = 0; n < fs / 25; n++, counter++)
            {
                double t = (double)counter / fs;
                List<int> sample = new List<int> { counter };
                for (int i = 0; i < N_CH; i++)
                {
                    double value = 0;
                    // Test signal: a 2 Hz square wave; otherwise a simulated EEG, one sine per band.
                    if (test_signal) value = Math.Sin(2 * Math.PI * 2 * t) >= 0 ? 100 : -100;
                    else for (int b = 0; b < 5; b++) value += band_amplitudes[b] * Math.Sin(2 * Math.PI * band_frequencies[b] * t + i);
                    sample.Add((int)value);
                }
                for (int j = 0; j < 10; j++) sample.Add(impedance_mode ? impedance_defaults[j] : 0);
                sample.Add(3900);
                package.Write(string.Join(",", sample) + "\n");
            }
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(package.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }
    }
    catch (IOException)
    {
    }
    Console.WriteLine("Receiver disconnected");
}
