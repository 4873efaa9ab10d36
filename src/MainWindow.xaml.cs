/*
 * Drives an EEG headset receiver from a WPF window. A background thread runs the receiver's loop,
 * while a DispatcherTimer polls its counters and pulls new samples, FFT frames and the battery
 * reading onto the UI thread. Each tick copies new samples into a running ring buffer and a sweep
 * buffer, padding with held values after failed reads and overwriting that padding once real data
 * arrives. It then renders the channel traces, the band-power charts or the impedance bars. The
 * view state lives in the mode buttons' text, which the click handlers, key handler and tick all
 * read to decide what to draw.
 */
using System;

using System.CodeDom;
using System.Linq;
using System.Threading;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using Bitmap = System.Drawing.Bitmap;
using System.Diagnostics;
using Emgu;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Microsoft.Win32;


namespace GUI
{
    public partial class MainWindow
    {

        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap creates for each rendered frame;
        /// without it every redraw would hold one more GDI handle.
        /// </summary>
        [DllImport("gdi32")]
        private static extern int DeleteObject(IntPtr o);

        /// <summary>
        /// True selects the sweep view, drawn from drawing_buffer2 at fixed positions; false
        /// selects the running view, read backwards from the ring buffer.
        /// </summary>
        private bool fill_screen=true;
        /// <summary>
        /// Pixels per raw sample unit for the traces and the band-power history; the buttons and
        /// keys change it only by factors of ten.
        /// </summary>
        private double zoom;
        /// <summary>
        /// Visible timespan of the trace in seconds, kept between 1 and 20 by the stretch buttons
        /// and keys.
        /// </summary>
        private int seconds;
        /// <summary>
        /// Active channel count, limited to 4, 6 or 8 when read from the config file.
        /// </summary>
        private int N_CH;
        /// <summary>
        /// Reference to the receiver's sample array: one row per signal, newest sample in the last
        /// column.
        /// </summary>
        private int[,] measurement_data;
        private int[,] fft_buffer;
        /// <summary>
        /// Ring buffer of the most recent 20000 samples per row; drawing_buffer_pointer is the next
        /// slot to write.
        /// </summary>
        private int[,] drawing_buffer;
        private int drawing_buffer_pointer;
        private int drawing_buffer_length;
        /// <summary>
        /// Sweep buffer whose write pointer wraps at seconds*fs rather than at its full length, so
        /// traces drawn from it stay in place while the pointer sweeps across.
        /// </summary>
        private int[,] drawing_buffer2;
        private int drawing_buffer2_pointer;
        private int drawing_buffer2_length;
        /// <summary>
        /// Number of receiver packages (fs/25 samples each) that were filled with held values after
        /// failed reads and still await real data.
        /// </summary>
        private int n_invalid;
        /// <summary>
        /// Counts FFT frames from 0 to 9; the bar chart is refreshed when it reaches 9, once every
        /// ten frames.
        /// </summary>
        private int fft_barchart_counter = 0;
        private Label[] chlabels;
        private Label[] implabels;
        private Label[] fftlabels;
        /// <summary>
        /// Band edges in Hz; consecutive pairs give the five bands summed in compute_fft.
        /// </summary>
        private int[] bands = {0, 4, 7, 13, 30, 100};
        /// <summary>
        /// Band-power history, one row per band and intlen columns, with the newest value last.
        /// </summary>
        private double[,] intensities;
        /// <summary>
        /// Latest bar-chart values, each a ten-frame average scaled so the largest is 1.
        /// </summary>
        private double[] fft_bar;
        private int intlen = 20;
        private string ofn = "proba.csv";
        private string cfn = "config.txt";
        /// <summary>
        /// Fill brushes for the impedance bars, picked by the thresholds in drawimp.
        /// </summary>
        private Brush red=(Brush)(new BrushConverter().ConvertFrom("#FFDD4400"));
        private Brush yellow=(Brush)(new BrushConverter().ConvertFrom("#FFFFCC00"));
        private Brush green=(Brush)(new BrushConverter().ConvertFrom("#FF44AA00"));

        /// <summary>
        /// Receiver whose neverending_function runs on thr; timer_Tick polls its counters and
        /// arrays.
        /// </summary>
        private CLI.EEG_Package_Receiver epr;
        private Thread thr;
        private DispatcherTimer timer;

        /// <summary>
        /// Reads the channel count, wires the label arrays, and starts the receiver thread and
        /// polling timer. It then allocates the drawing buffers, sized from the receiver's arrays.
        /// </summary>
        public MainWindow()
        {

            InitializeComponent();
            Show();


            // A missing or unreadable config file falls back to four channels. Only the first line
            // is parsed, and any value other than 4, 6 or 8 also becomes 4.
            try {
                using (StreamReader sr = File.OpenText(cfn))
                {
                    string s = sr.ReadLine();
                    
                    Int32.TryParse(s, out N_CH);
                    if (N_CH != 4 && N_CH != 6 && N_CH != 8) N_CH = 4;
                }
            }
            catch {
                N_CH = 4;
            }
        


            zoom = 1.0;
            seconds = 2;


            implabels = new Label[10];
            chlabels = new Label[N_CH];
            fftlabels = new Label[10];

            implabels[0] = implabel1;
            implabels[1] = implabel2;
            implabels[2] = implabel3;
            implabels[3] = implabel4;
            implabels[4] = implabel5;
            implabels[5] = implabel6;

            implabels[6] = implabel7;
            implabels[7] = implabel8;
            implabels[8] = implabel9;
            implabels[9] = implabel10;

            // All eight channel labels are created and added to the canvas hidden. drawimg shows
            // only the first N_CH of them, so a later switch to more channels needs no new labels.
            chlabels = new Label[8];
            for (int i = 0; i < 8; i++)
            {
                chlabels[i] = new Label();
                chlabels[i].Content = "CH" + (i + 1).ToString();
                chlabels[i].Height = 30;
                chlabels[i].VerticalContentAlignment = VerticalAlignment.Center;
                chlabels[i].Visibility = Visibility.Hidden;
                Measurement_View.Children.Add(chlabels[i]);
            }


            fftlabels[0] = deltalabel1;
            fftlabels[1] = thetalabel1;
            fftlabels[2] = alphalabel1;
            fftlabels[3] = betalabel1;
            fftlabels[4] = gammalabel1;

            fftlabels[5] = deltalabel2;
            fftlabels[6] = thetalabel2;
            fftlabels[7] = alphalabel2;
            fftlabels[8] = betalabel2;
            fftlabels[9] = gammalabel2;


            epr = new CLI.EEG_Package_Receiver();


            thr = new Thread(epr.neverending_function);


            // The count is passed before the thread begins running the receiver loop.
            epr.Set_channel_number(N_CH);


            thr.Start();


            // The tick handler runs on this same dispatcher thread, so it cannot fire until the
            // constructor returns and the buffers below exist.
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1);
            timer.Tick += timer_Tick;
            timer.Start();


            measurement_data = epr.measurement_data;
            drawing_buffer_length = 20000;
            // Both buffers get a row for every receiver row, not only the N_CH EEG channels, so
            // the row count follows measurement_data.
            drawing_buffer = new int[measurement_data.GetLength(0), drawing_buffer_length];
            drawing_buffer_pointer = 0;
            drawing_buffer2_length = 20000;
            drawing_buffer2 = new int[measurement_data.GetLength(0), drawing_buffer2_length];
            drawing_buffer2_pointer = 0;
            // fft_buffer mirrors the receiver's FFT array and is re-read in timer_Tick when a new
            // frame is signalled.
            fft_buffer = epr.fft_data;

            intensities = new double[5, intlen];
            fft_bar = new double[5];


            switch_to_graph();
            
            
        }


        /// <summary>
        /// Runs on each timer tick: handles receiver timeouts, merges new samples into the drawing
        /// buffers, redraws the current view and refreshes the battery reading. Nothing is drawn on
        /// ticks where data_ready is zero.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {


            
            // On timeout the receiver thread is joined and Connect is re-enabled. Join returns at
            // once after the thread has ended, so later ticks with the flag still set only repeat
            // the button update.
            if (epr.timeout==1)
            {
                thr.Join();
                Connect_Button.Background = new SolidColorBrush(Color.FromArgb(255,255,80,0));
                Connect_Button.IsEnabled = true;
            }



            if (epr.data_ready > 0) {


                int n_ch = measurement_data.GetLength(0);
                int n = measurement_data.GetLength(1);
                // The previous array's last column is kept before the reference is re-read, so a
                // failed read can repeat each row's last known value.
                int[] last_samples = new int[n_ch];
             
                for (int i = 0; i < n_ch; i++) last_samples[i] = measurement_data[i, n-1];
               
                measurement_data = epr.measurement_data;
                int dr = epr.data_ready;
                // Clearing data_ready after reading it marks these packages as taken, so the next
                // tick counts only packages that arrive later.
                epr.clear_data_ready();

                n_ch = measurement_data.GetLength(0);
                n = measurement_data.GetLength(1);

                // Each package counts as fs/25 samples. Padded packages are counted again, so
                // their samples are taken from the end of the array to replace the padding.
                // Example with fs 250: dr 2 and n_invalid 1 give 3*10 = 30 samples, capped at the
                // array width n.
                int new_data_length = (dr+n_invalid)*(epr.fs/25);
                new_data_length = new_data_length > n ? n : new_data_length;

                // Equals seconds*fs, the sweep wrap point; 2 s at 250 Hz gives 500.
                int draw_length_2 = drawing_buffer2_length * seconds * epr.fs / 20000;

                if (epr.data_read_failed) {
                   
                    // On a failed read, hold each channel flat at its last value so the trace
                    // keeps moving in time. Packages already padded by an earlier failed read
                    // (n_invalid) are not padded again.
                    for (int j = n_invalid * (epr.fs / 25); j < new_data_length; j++) {
                        for (int i = 0; i < n_ch; i++) {
                            drawing_buffer[i, drawing_buffer_pointer] = last_samples[i];
                            drawing_buffer2[i, drawing_buffer2_pointer] = last_samples[i];
                        }

                        drawing_buffer_pointer = drawing_buffer_pointer == (drawing_buffer_length - 1) ? 0 : drawing_buffer_pointer + 1;
                        draw_length_2 = drawing_buffer2_length * seconds * epr.fs / 20000;
                        drawing_buffer2_pointer = drawing_buffer2_pointer >= (draw_length_2 - 1) ? 0 : drawing_buffer2_pointer + 1;
                    }
                    // Records how many packages' worth of samples are now padding. With fs 250, a
                    // failed dr 2 from n_invalid 0 pads 20 samples and sets n_invalid to 2. A
                    // second failed dr 1 gives 30, pads only 20..29 and sets 3.
                    n_invalid = 25 * new_data_length/epr.fs;

                } else {
                    // On a successful read, both pointers first move back over the padded samples
                    // so the real data written next overwrites them. Continuing the example,
                    // n_invalid 3 rewinds 30 slots. Then dr 1 writes (1+3)*10 = 40 real samples:
                    // the 30 replaced plus 10 new.
                    int lastind = n_invalid * (epr.fs / 25);
                    for (int j = 0; j < lastind; j++) {
                        drawing_buffer_pointer = drawing_buffer_pointer == 0 ? (drawing_buffer_length - 1) : drawing_buffer_pointer - 1;
                        draw_length_2 = drawing_buffer2_length * seconds * epr.fs / 20000;
                        drawing_buffer2_pointer = drawing_buffer2_pointer == 0 ? (draw_length_2 - 1) : drawing_buffer2_pointer - 1;
                    }

    
                    for (int j = 0; j < new_data_length; j++) {
                        for (int i = 0; i < n_ch; i++) {
                            drawing_buffer[i, drawing_buffer_pointer] = measurement_data[i, n - new_data_length + j];
                            drawing_buffer2[i, drawing_buffer2_pointer] = measurement_data[i, n - new_data_length + j];
                        }

                        drawing_buffer_pointer = drawing_buffer_pointer==(drawing_buffer_length-1) ? 0 : drawing_buffer_pointer + 1;

                        drawing_buffer2_pointer = drawing_buffer2_pointer>=(draw_length_2 - 1) ? 0 : drawing_buffer2_pointer + 1;
                    }
                    // The padding has been overwritten, so nothing is left to rewind on the next
                    // read.
                    n_invalid = 0;
                }

              
                // Button text carries the mode. "Impedance" on this button means the EEG views are
                // active, and "Graph" on the FFT/Graph button means the FFT view is shown. The
                // else branch covers only drawimp; the battery update below runs in every mode.
                if ((string)Impedance_EEG_Button.Content == "Impedance") {
                    if ((string)FFT_Graph_Button.Content=="Graph") {
                        if (epr.fft_ready > 0)
                        {


                            int fft_n_ch = fft_buffer.GetLength(0);
                            int fft_n = fft_buffer.GetLength(1);
                            // The snapshot holds the current FFT buffer shifted one column left,
                            // with its last column repeated; it is written back into fft_buffer if
                            // the new read failed.
                            int[,] fft_snapshot = new int[fft_n_ch, fft_n];


                            for (int i = 0; i < fft_n_ch; i++)
                            {
                                for (int j = 0; j < fft_n - 1; j++) fft_snapshot[i, j] = fft_buffer[i, j + 1];
                                fft_snapshot[i, fft_n - 1] = fft_buffer[i, fft_n - 1];
                            }

                            fft_buffer = epr.fft_data;
                            epr.clear_fft_ready();

                            if (epr.fft_read_failed)
                            {
                                for (int i = 0; i < fft_n_ch; i++)
                                {
                                    for (int j = 0; j < fft_n; j++) fft_buffer[i, j] = fft_snapshot[i, j];
                                }
                            }

                            // A new frame advances the band-power history by one step. drawfft
                            // below runs on every data tick, with or without a new frame.
                            compute_fft(fft_buffer);

                        }



                        drawfft();

                    }
                    else
                    {

                       
                    drawimg();
                }
                }else 

                drawimp(measurement_data);

                // Row 18 is averaged over all columns and divided by 1000 to give the voltage
                // shown; a mean of 3850 shows 3.850 V.
                int sumv = 0;
                int n_bat = measurement_data.GetLength(1);

                for (int i = 0; i < n_bat; i++) sumv = sumv + measurement_data[18, i];

                float voltage = (float)sumv / (1000 * n_bat);

                BatteryLabel.Content = string.Format("{0:0.000}", voltage) + " V";

                // The thresholds 3.3, 3.7 and 4.25 V choose one of four icons, checked from the
                // lowest voltage up.
                if (voltage < 3.3) BatteryState.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/DravoFen;component/Resources/GUI_battery_3.png"));
                else if (voltage < 3.7) BatteryState.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/DravoFen;component/Resources/GUI_battery_2.png"));
                else if (voltage < 4.25) BatteryState.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/DravoFen;component/Resources/GUI_battery_1.png"));
                else BatteryState.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/DravoFen;component/Resources/GUI_battery_0.png"));

            }

        
        }

        /// <summary>
        /// The timeout flag is cleared before a new receiver thread starts, because timer_Tick
        /// joins the thread whenever that flag reads 1.
        /// </summary>
        private void Connect(object sender, RoutedEventArgs e)
        {
            epr.clear_timeout();
            thr = new Thread(epr.neverending_function);
            thr.Start();
            Connect_Button.Background = new SolidColorBrush(Color.FromArgb(255, 224, 224, 224));
            Connect_Button.IsEnabled = false;

        }

        /// <summary>
        /// Setting the button text to "EEG" makes Impedance_EEG leave this view through
        /// switch_to_graph. Since Impedance_View stays hidden, that exit does not call EEG_mode.
        /// Ticks during this view take the non-"Impedance" branch and call drawimp.
        /// </summary>
        private void Config(object sender, RoutedEventArgs e)
        {
            Impedance_EEG_Button.Content = "EEG";
            FFT_Graph_Button.IsEnabled = false;
            Test_External_Button.IsEnabled = false;
            Record_Save_Button.IsEnabled = false;
            Stream_Button.IsEnabled = false;
            Fill_Screen_Button.IsEnabled = false;
            Zoom_In_Button.IsEnabled = false;
            Zoom_Default_Button.IsEnabled = false;
            Zoom_Out_Button.IsEnabled = false;
            ZoomLabel.Visibility = Visibility.Hidden;
            Stretch_In_Button.IsEnabled = false;
            Stretch_Out_Button.IsEnabled = false;
            StretchLabel.Visibility = Visibility.Hidden;

            Measurement_View.Visibility = Visibility.Hidden;
            FFT_View.Visibility = Visibility.Hidden;

            Config_View.Visibility = Visibility.Visible;

        }

        private void Beep(object sender, RoutedEventArgs e)
        {
            epr.Beep();
        }

        private void Boop(object sender, RoutedEventArgs e)
        {
            epr.Boop();
        }

        /// <summary>
        /// Labels for the current count are hidden before N_CH changes, so channels beyond a
        /// smaller new count don't stay visible. drawimg shows the new set on its next pass.
        /// </summary>
        private void Update(object sender, RoutedEventArgs e)
        {
            
            for (int i = 0; i < N_CH; i++) chlabels[i].Visibility = Visibility.Hidden;

            
            string headset_type = N_CH_ComboBox.SelectedValue.ToString();

            // An unmatched selection leaves N_CH as it was, but it is still written to the config
            // file and sent to the receiver.
            if (headset_type == "arc") N_CH = 6;
            if (headset_type == "armband") N_CH = 8;
            if (headset_type == "strip") N_CH = 4;
            File.WriteAllText(cfn, N_CH.ToString());
            epr.Set_channel_number(N_CH);

            


            switch_to_graph();


        }

        /// <summary>
        /// Leaves the impedance or config view when the button reads "EEG", otherwise enters
        /// impedance mode. The receiver is switched back to EEG mode only when leaving the
        /// impedance view, since the config view never changed it.
        /// </summary>
        private void Impedance_EEG(object sender, RoutedEventArgs e)
        {
            if ((string)Impedance_EEG_Button.Content == "EEG") {
                if (Impedance_View.IsVisible)
                {
                    epr.EEG_mode();
                }

                switch_to_graph();


            } else {

                // Entering impedance mode disables Config and every EEG control, so this button is
                // the only way out.
                Impedance_EEG_Button.Content = "EEG";
                Config_Button.IsEnabled = false;
                FFT_Graph_Button.IsEnabled = false;
                Test_External_Button.IsEnabled = false;
                Record_Save_Button.IsEnabled = false;
                Stream_Button.IsEnabled = false;
                Fill_Screen_Button.IsEnabled = false;
                Zoom_In_Button.IsEnabled = false;
                Zoom_Default_Button.IsEnabled = false;
                Zoom_Out_Button.IsEnabled = false;
                ZoomLabel.Visibility = Visibility.Hidden;
                Stretch_In_Button.IsEnabled = false;
                Stretch_Out_Button.IsEnabled = false;
                StretchLabel.Visibility = Visibility.Hidden;

                Measurement_View.Visibility = Visibility.Hidden;
                FFT_View.Visibility = Visibility.Hidden;

                Impedance_View.Visibility = Visibility.Visible;

                epr.Impedance_mode();

                // Draws at once from the current samples so the view isn't blank until the next
                // data tick.
                drawimp(measurement_data);

            }
        }


        /// <summary>
        /// Toggles between the FFT and trace views; the button shows the view it will switch to.
        /// The fill and timespan controls apply only to the traces.
        /// </summary>
        private void FFT_Graph(object sender, RoutedEventArgs e)
        {
            if ((string)FFT_Graph_Button.Content=="Graph")
            {
                FFT_Graph_Button.Content = "FFT";

                FFT_View.Visibility = Visibility.Hidden;
                Measurement_View.Visibility = Visibility.Visible;

                Fill_Screen_Button.IsEnabled = true;
                if (seconds < 20) Stretch_In_Button.IsEnabled = true;
                if (seconds > 1) Stretch_Out_Button.IsEnabled = true;
                StretchLabel.Visibility = Visibility.Visible;

            }
            else {

                FFT_Graph_Button.Content = "Graph";

                FFT_View.Visibility = Visibility.Visible;
                Measurement_View.Visibility = Visibility.Hidden;

                Fill_Screen_Button.IsEnabled = false;
                Stretch_In_Button.IsEnabled = false;
                Stretch_Out_Button.IsEnabled = false;
                StretchLabel.Visibility = Visibility.Hidden;

            }

        }

        /// <summary>
        /// Toggles the receiver between external and test signal; the button text names the source
        /// the next click selects.
        /// </summary>
        private void Test_External(object sender, RoutedEventArgs e)
        {
            if ((string)Test_External_Button.Content=="External source")
            {
                Test_External_Button.Content = "Generate test signal";
                epr.External_signal();
            }
            else
            {
                Test_External_Button.Content = "External source";
                epr.Test_signal();
            }
        }

        /// <summary>
        /// While recording, the button reads "Save" and a click stops the recording; otherwise a
        /// file is chosen and recording starts. Cancelling the dialog leaves the state unchanged.
        /// </summary>
        private void Record_Save(object sender, RoutedEventArgs e)
        {
            if ((string)Record_Save_Button.Content=="Save")
            {
                Record_Save_Button.Content = "Record";
                Record_Save_Button.Background = new SolidColorBrush(Color.FromArgb(255, 224, 224, 224));
                epr.Save();
            }
            else
            {
               
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Filter = "CSV file (*.csv)|*.csv";
                dlg.InitialDirectory = Directory.GetCurrentDirectory();
                if (dlg.ShowDialog() == true)
                {
                    ofn = dlg.FileName;
                    epr.Record(ofn);
                    Record_Save_Button.Content = "Save";
                    Record_Save_Button.Background = new SolidColorBrush(Color.FromArgb(255, 255, 80, 0));
                }

            }


        }

        /// <summary>
        /// Toggles streaming; the button text names the next action, and an orange background marks
        /// an active stream.
        /// </summary>
        private void Stream(object sender, RoutedEventArgs e)
        {
            if ((string)Stream_Button.Content=="End stream")
            {
                epr.End_stream();
                Stream_Button.Content = "Start stream";
                Stream_Button.Background = new SolidColorBrush(Color.FromArgb(255, 224, 224, 224));
            }
            else
            {
                Stream_Button.Content = "End stream";
                Stream_Button.Background = new SolidColorBrush(Color.FromArgb(255, 255, 80, 0));
                epr.Start_stream();
            }
        }

        /// <summary>
        /// Switches between the sweep view and the running view; the button text names the mode the
        /// next click selects.
        /// </summary>
        private void Fill_Screen(object sender, RoutedEventArgs e)
        {
            if (fill_screen)
            {
                fill_screen = false;
                Fill_Screen_Button.Content = "Fill screen";
            }
            else
            {
                fill_screen = true;
                Fill_Screen_Button.Content = "Running view";
            }
        }

        /// <summary>
        /// Zoom has no bounds; each click scales it by ten, so 1 becomes 10, then 100.
        /// </summary>
        private void Zoom_In(object sender, RoutedEventArgs e)
        {

            zoom = 10 * zoom;
            ZoomLabel.Content = "Zoom: " + zoom.ToString() + "*Raw";

                       
        }

        private void Zoom_Default(object sender, RoutedEventArgs e)
        {
            zoom = 1;
            ZoomLabel.Content = "Zoom: " + zoom.ToString() + "*Raw";

        }

        private void Zoom_Out(object sender, RoutedEventArgs e)
        {

            zoom = 0.1 * zoom;
            ZoomLabel.Content = "Zoom: " + zoom.ToString() + "*Raw";
            
        }

        /// <summary>
        /// The button is disabled at 20 so seconds cannot pass it. draw_length_2 and
        /// draw_buffer_now are recomputed from seconds, so the sweep wrap point and the plotted
        /// span change on the next tick.
        /// </summary>
        private void Stretch_In(object sender, RoutedEventArgs e)
        {

            seconds = seconds + 1;
            if (seconds == 20) Stretch_In_Button.IsEnabled = false;
            Stretch_Out_Button.IsEnabled = true;
            StretchLabel.Content = "Timespan: " + seconds.ToString() + " s";


        }

        /// <summary>
        /// Mirror of Stretch_In, with the lower bound 1.
        /// </summary>
        private void Stretch_Out(object sender, RoutedEventArgs e)
        {

            seconds = seconds - 1;
            if (seconds == 1) Stretch_Out_Button.IsEnabled = false;
            Stretch_In_Button.IsEnabled = true;
            StretchLabel.Content = "Timespan: " + seconds.ToString() + " s";

        }

        /// <summary>
        /// Asks the receiver to stop, then blocks until its thread has ended before the window
        /// closes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            
            epr.Shut_down();
            thr.Join();


        }


        /// <summary>
        /// Renders N_CH traces into an OpenCV image, one horizontal band per channel, and shows it
        /// in imgtodisp. Depending on fill_screen, it reads the sweep buffer at fixed positions or
        /// the ring buffer backwards from the write pointer.
        /// </summary>
        private void drawimg() {

          
            int width = (int)(Measurement_View.ActualWidth-30);
            int height = (int)Measurement_View.ActualHeight;
            int strip_height = height / (2 * N_CH);
            int x_offset = 40;
            Mat dp = new Mat(height, width, DepthType.Cv8U, 3);
            dp.SetTo(new Bgr(255,255,255).MCvScalar);
            MCvScalar gray = new Bgr(192,192,192).MCvScalar;
            // Number of samples plotted, seconds*fs; 2 s at 250 Hz is 500 points.
            int draw_buffer_now = drawing_buffer_length * seconds * epr.fs / 20000;

            for (int i = 0; i < N_CH; i++)
            {
                
                // Baselines sit at the centre of every second strip of height height/(2*N_CH).
                // With height 600 and four channels the strip is 75, so the baselines fall at 75,
                // 226, 377 and 528.
                int y_offset = (int)((2 * i + 1) * (strip_height + 0.5));
                CvInvoke.Line(dp, new System.Drawing.Point(x_offset,y_offset), new System.Drawing.Point(x_offset+width,y_offset), gray, 1, LineType.EightConnected, 0);

                Canvas.SetLeft(chlabels[i], 0);
                Canvas.SetTop(chlabels[i], y_offset-15);
                chlabels[i].Visibility=Visibility.Visible;
                // Colour runs from blue toward green with the index. For four channels, channel 0
                // is (255,128,0) and channel 3 is (63,224,0) in BGR order.
                MCvScalar color = new Bgr(255 - i * (256 / N_CH), 128 + i * (128 / N_CH), 0).MCvScalar;
                System.Drawing.Point[] points = new System.Drawing.Point[draw_buffer_now];

                // The write pointer is the next slot to write and holds the oldest sample. Walk back
                // one more than draw_buffer_now samples from it, then step forward while plotting,
                // so the last point is the newest sample.
                int actpointer = drawing_buffer_pointer;
                for (int j = 0; j <= draw_buffer_now; j++) actpointer = actpointer == 0 ? (drawing_buffer_length - 1) : actpointer - 1;

                for (int j = 0; j < draw_buffer_now; j++) {
                    actpointer = actpointer == (drawing_buffer_length - 1) ? 0 : actpointer + 1;
                    // X spreads the points evenly from x_offset toward width. Y is the baseline
                    // minus the scaled sample, so positive values plot upward.
                    points[j].X = j * (width-x_offset) / draw_buffer_now + x_offset;
                    // In the sweep view, index j maps straight to the sweep buffer, so the newest
                    // data sits at the sweep pointer rather than at the right edge.
                    if (fill_screen) points[j].Y = (int)(y_offset - drawing_buffer2[i, j] * zoom);
                    else points[j].Y = (int)(y_offset - drawing_buffer[i,actpointer] * zoom);
                }
                CvInvoke.Polylines(dp, points, false, color, 1, LineType.EightConnected, 0);
            }

            // The Mat is converted through a GDI bitmap handle into a WPF BitmapSource. The
            // handle, the Bitmap and the Mat are released afterwards because a new set is made
            // each frame.
            Bitmap b = dp.Bitmap;
            IntPtr h = b.GetHbitmap();
            BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(h, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            imgtodisp.Source = bitmapSource;

            DeleteObject(h);
            b.Dispose();
            dp.Dispose();



        }


        /// <summary>
        /// Adds one step to each band's power history from an FFT frame and, every tenth frame,
        /// recomputes the bar chart. Power per bin is summed over the N_CH rows; each band then
        /// sums its bins and is averaged over the channels.
        /// </summary>
        private void compute_fft(int[,] data) {
            int[] edge_bins = new int[6];
            int lastind = intlen - 1;


            int w = data.GetLength(1);
            // Maps Hz to bin index. With 256 columns at fs 256 there is one bin per Hz, so the
            // edges are bins 0, 4, 7, 13, 30 and 100.
            float bins_per_hz = (float)w / epr.fs;

            for (int i = 0; i < 6; i++) edge_bins[i] = (int)(bands[i] * bins_per_hz);

            double[] tintensities = new double[w / 2 + 1];
            for (int i = 0; i < w / 2 + 1; i++) tintensities[i] = 0.0;

            for (int i = 0; i < N_CH; i++)
            {
                // The two channels of each row hold the real and imaginary parts; the imaginary
                // part is zero because the input is real.
                Matrix<double> imat = new Matrix<double>(w, 1, 2);
                for (int j = 0; j < w; j++) {
                    imat.Data[j, 0] = data[i, j];
                    imat.Data[j, 1] = 0;
                }

                Emgu.CV.CvInvoke.Dft(imat, imat, Emgu.CV.CvEnum.DxtType.Forward,0);

                // Adds the power of bins 1..w/2, divided by w. Bin 0 is skipped, so
                // tintensities[0] stays zero and the lowest band gets no DC power.
                for (int j = 1; j < w / 2 + 1; j++) tintensities[j] = tintensities[j] + (Math.Pow(imat.Data[j, 0], 2) + Math.Pow(imat.Data[j, 1], 2)) / w;
                imat.Dispose();

            }

            int n_bins;
            for (int i = 0; i < 5; i++)
            {
                // The history shifts left one column, and the newest value goes in the last
                // column.
                for (int j = 0; j < lastind; j++) intensities[i, j] = intensities[i, j + 1];
                intensities[i, lastind] = 0;
                n_bins = edge_bins[i + 1] - edge_bins[i];
                // A band spans from its lower edge up to one bin below the next edge, e.g. bins 4,
                // 5 and 6 for edges 4 and 7.
                for (int j = 0; j < n_bins; j++) intensities[i, lastind] = intensities[i, lastind] + tintensities[edge_bins[i] + j];
                intensities[i, lastind] = intensities[i, lastind] / N_CH;


                // When the counter reaches 9, the bar becomes the mean of the newest ten history
                // values.
                if (fft_barchart_counter == 9)
                {
                    fft_bar[i] = 0;

                    for (int j = 0; j < 10; j++) fft_bar[i] = fft_bar[i] + intensities[i, lastind - j];
                    fft_bar[i] = fft_bar[i] / 10;
                }
                Console.WriteLine(fft_bar[i]);
            }

            fft_barchart_counter = fft_barchart_counter == 9 ? 0 : fft_barchart_counter + 1;

            double fmax = 0;

            // Bars are scaled so the largest equals 1. Calls that don't refresh the bars leave
            // them unchanged, since their largest is already 1, and all-zero bars stay as they
            // are.
            for (int i = 0; i < 5; i++) fmax = fft_bar[i] > fmax ? fft_bar[i] : fmax;

            if (fmax > 0)
            {
                for (int i = 0; i < 5; i++) fft_bar[i] = fft_bar[i] / fmax;
            }

        }


        /// <summary>
        /// Draws the five normalized band bars on the left and the five band-power histories on the
        /// right, each as its own image. The GDI and OpenCV objects are released after each image
        /// is shown.
        /// </summary>
        private void drawfft() {

            int leftheight = (int)(FFT_Instance.ActualHeight - 30);
            int rightheight = (int)FFT_History.ActualHeight;
            int free_space = 15;
            int stepheight = rightheight / 5;
            int leftwidth = (int)FFT_Instance.ActualWidth;
            int rightwidth = (int)(FFT_History.ActualWidth - 90);
            // Five columns share the width, each with a free_space margin on both sides.
            int colwidth = (leftwidth - 10 * free_space) / 5;

            Mat fft_bar_graph = new Mat(leftheight, leftwidth, DepthType.Cv8U, 3);
            fft_bar_graph.SetTo(new Bgr(255, 255, 255).MCvScalar);
            Mat fft_log = new Mat(rightheight, rightwidth, DepthType.Cv8U, 3);
            fft_log.SetTo(new Bgr(255, 255, 255).MCvScalar);



            for (int j = 0; j < 5; j++)
            {
                int x_offset = j * (2 * free_space + colwidth) + free_space;
                // Bars grow up from the bottom; an fft_bar of 1 gives leftheight-30 pixels.
                int bar_height = (int)(fft_bar[j] * (leftheight-30));
                System.Drawing.Rectangle bar = new System.Drawing.Rectangle(x_offset, leftheight-1-bar_height, colwidth, bar_height);
                MCvScalar color = new Bgr(255, 0, j * 51).MCvScalar;

                CvInvoke.Rectangle(fft_bar_graph, bar, color, -1, LineType.EightConnected, 0);



                // Each band gets a row stepheight tall, with its baseline 10 pixels above the
                // row's bottom. The history uses the same zoom as the traces.
                int y_offset = (j + 1) * stepheight - 10;
                CvInvoke.Line(fft_log, new System.Drawing.Point(0, y_offset), new System.Drawing.Point(rightwidth, y_offset), new Bgr(192, 192, 192).MCvScalar, 1, LineType.EightConnected, 0);

                System.Drawing.Point[] points = new System.Drawing.Point[intlen];

                for (int ii = 0; ii < intlen; ii++)
                {
                    // The intlen history values spread evenly across the width, oldest on the
                    // left.
                    points[ii].X = ii * rightwidth / intlen;
                    points[ii].Y = (int)(y_offset - intensities[j, ii]*zoom);
                }

                CvInvoke.Polylines(fft_log, points, false, color, 1, LineType.EightConnected, 0);


            }




            Bitmap b = fft_bar_graph.Bitmap;
            IntPtr h = b.GetHbitmap();
            BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(h, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            ffttodisp1.Source = bitmapSource;
            DeleteObject(h);
            b.Dispose();
            fft_bar_graph.Dispose();

            Bitmap b2 = fft_log.Bitmap;
            IntPtr h2 = b2.GetHbitmap();
            BitmapSource bitmapSource2 = Imaging.CreateBitmapSourceFromHBitmap(h2, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            ffttodisp2.Source = bitmapSource2;
            DeleteObject(h2);
            b2.Dispose();
            fft_log.Dispose();





        }

        /// <summary>
        /// Shows impedance for nine electrode pairs as labels and coloured bars on imptodisp,
        /// rebuilding the canvas on each call. Each value averages every other column of one data
        /// row.
        /// </summary>
        private void drawimp(int[,] data)
        {

            int lend = data.GetLength(0);
            int len = data.GetLength(1);
            int cap = 400;

            int canwidth = (int)MainGrid.ActualWidth;
            int width = (int)(MainGrid.ActualWidth/9);
            int barwidth = (int)(0.7 * width);
            int canheight = (int)(MainGrid.ActualHeight - 90);

            imptodisp.Children.Clear();
            imptodisp.Width = canwidth;
            imptodisp.Height = canheight;

            int offset_y = 10;

            for (int j = 0; j < 10; j++)
            {
                // Index 6 is skipped, so its label and bar are never updated.
                if (j == 6)
                {
                    continue;
                }

                int ztot = 0;
                // The parity of the last row's first value decides whether the even or the odd
                // columns are averaged.
                int startindex = data[lend - 1, 0] % 2 != 0 ? 0 : 1;

                // The row index reduces to 8 + j for any N_CH, so rows 8..17 are read.
                for (int i = startindex; i < len; i += 2) ztot += data[N_CH + (8 - N_CH) + j, i];

                // About half the columns are summed, so dividing by 500*len gives their mean
                // divided by 1000. With 100 columns, 50 summed at 200000 each: 10000000 / 50000 =
                // 200, shown as 200 kOhm. Negative results are shown as 0.
                float ztotf = (float)ztot / (500 * len);
                ztotf = ztotf < 0 ? 0 : ztotf;

                // Pairs after the skipped index move down one slot, so nine slots fill the nine
                // column widths with no gap.
                int realind = j > 6 ? j - 1 : j;

                // Centres the bar in its slot; slot r spans r*width to (r+1)*width.
                int baroffset = ((realind * 2 + 1) * width - barwidth) / 2;
                // Height grows in proportion up to cap (400), where the bar fills the canvas minus
                // its margins; higher values are clipped.
                int barheight = (int)((canheight - 2 * offset_y) * Math.Min(ztotf / cap, 1));

                string prefix = "";
                switch (j)
                {
                    case 0:
                        prefix = "Ch6-REF";
                        break;
                    case 1:
                        prefix = "Ch5-Ch6";
                        break;
                    case 2:
                        prefix = "Ch4-Ch5";
                        break;
                    case 3:
                        prefix = "Ch3-Ch4";
                        break;
                    case 4:
                        prefix = "Ch2-Ch3";
                        break;
                    case 5:
                        prefix = "Ch1-Ch2";
                        break;
                    case 6:
                        prefix = "Ch4-REF";
                        break;
                    case 7:
                        prefix = "DRL-REF";
                        break;
                    case 8:
                        prefix = "Ch3-DRL";
                        break;
                    case 9:
                        prefix = "Ch1-DRL";
                        break;
                }
                int intrep = (int)Math.Round(ztotf);
                implabels[j].Content = prefix + ":\n" + intrep + " kOhm";
                

                Rectangle bar = new Rectangle();
                bar.Width = barwidth;
                bar.Height = barheight;
                bar.RadiusX = 10;
                bar.RadiusY = 10;
                imptodisp.Children.Add(bar);
                Canvas.SetLeft(bar, baroffset);
                Canvas.SetTop(bar, canheight - offset_y - barheight);

                // Green up to 150, yellow up to cap, red above.
                if (ztotf <= 150) bar.Fill = green;
                else if (ztotf <= cap) bar.Fill = yellow;
                else bar.Fill = red;


            }
        }


        /// <summary>
        /// The shift keys zoom only in the EEG views. The ctrl keys change the timespan only in the
        /// trace view, clamped to 1..20, and keep the stretch buttons in step.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift)
            {
                if ((string)Impedance_EEG_Button.Content == "Impedance")
                {
                    zoom = 0.1 * zoom;
                    ZoomLabel.Content = "Zoom: " + zoom.ToString() + "*Raw";
                }

            }

            if (e.Key == Key.RightShift)
            {

                if ((string)Impedance_EEG_Button.Content == "Impedance")
                {
                    zoom = 10 * zoom;
                    ZoomLabel.Content = "Zoom: " + zoom.ToString() + "*Raw";
                }
            }

            if (e.Key == Key.LeftCtrl)
            {
                if ((string)FFT_Graph_Button.Content == "FFT" && (string)Impedance_EEG_Button.Content == "Impedance")
                {
                    // Left Ctrl lengthens and Right Ctrl shortens the timespan.
                    seconds = seconds == 20 ? 20 : seconds + 1;
                    if (seconds == 20) Stretch_In_Button.IsEnabled = false;
                    Stretch_Out_Button.IsEnabled = true;
                    StretchLabel.Content = "Timespan: " + seconds.ToString() + " s";
                }

            }

            if (e.Key == Key.RightCtrl)
            {
                if ((string)FFT_Graph_Button.Content == "FFT" && (string)Impedance_EEG_Button.Content == "Impedance")
                {
                    seconds = seconds == 1 ? 1 : seconds - 1;
                    if (seconds == 1) Stretch_Out_Button.IsEnabled = false;
                    Stretch_In_Button.IsEnabled = true;
                    StretchLabel.Content = "Timespan: " + seconds.ToString() + " s";
                }

            }
        }

        /// <summary>
        /// Restores the EEG trace view and enables its controls. Connect is disabled here and
        /// re-enabled by timer_Tick only on receiver timeout. Impedance is unavailable with eight
        /// channels.
        /// </summary>
        private void switch_to_graph() {
            Impedance_EEG_Button.Content = "Impedance";
            if (N_CH == 8) Impedance_EEG_Button.IsEnabled = false;
            else Impedance_EEG_Button.IsEnabled = true;
            FFT_Graph_Button.Content = "FFT";
            Connect_Button.IsEnabled = false;
            Config_Button.IsEnabled = true;
            FFT_Graph_Button.IsEnabled = true;
            Test_External_Button.IsEnabled = true;
            Record_Save_Button.IsEnabled = true;
            Stream_Button.IsEnabled = true;
            Fill_Screen_Button.IsEnabled = true;
            Zoom_In_Button.IsEnabled = true;
            Zoom_Default_Button.IsEnabled = true;
            Zoom_Out_Button.IsEnabled = true;
            ZoomLabel.Visibility = Visibility.Visible;
            if (seconds < 20) Stretch_In_Button.IsEnabled = true;
            if (seconds > 1) Stretch_Out_Button.IsEnabled = true;
            StretchLabel.Visibility = Visibility.Visible;

            Impedance_View.Visibility = Visibility.Hidden;
            Config_View.Visibility = Visibility.Hidden;
            Measurement_View.Visibility = Visibility.Visible;

        }

    }


}
