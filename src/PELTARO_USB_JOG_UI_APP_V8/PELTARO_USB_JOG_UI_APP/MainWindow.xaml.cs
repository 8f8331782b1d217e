/*
 * Provides a WPF window for configuring a jog unit over a serial port, in two exclusive sessions:
 * an axis session for eight axes of speed, limit and ramp settings, and a sequence session for a
 * table of Upload_cmd.num_sequences steps. Each session opens the port chosen in the combo box,
 * sends a start command, and waits a fixed time for an acknowledgement flag on the Upload_Ser
 * helper before enabling its transfer buttons. The grids are bound to axis_list and seq_list,
 * which transfers and file loads update in place before rebinding. The mode field gates which file
 * type Open and Save handle. Transfers block the UI thread with Thread.Sleep between frames.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Diagnostics;

namespace DalmeVex
{
    //Major Modes

    public enum Mode {Wait, Idle, Seq, SeqUpload, SeqWait, AxisUpload, AxisWait};


    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Set true when either the axis or the sequence handshake is acknowledged. Transfers and
        /// the terminate command sent on exit and on close test this flag.
        /// </summary>
        public bool upload_mode;

        /// <summary>
        /// Set only by a successful sequence handshake. It gates sequence downloads and the
        /// sequence terminate command.
        /// </summary>
        public bool seq_upload_mode;

        /// <summary>
        /// Created anew on each connect attempt and disposed on exit. port_write and
        /// port_chars_write dereference it, so they must only run after a connect attempt.
        /// </summary>
        public Upload_Ser upload_serial;
        /// <summary>
        /// One flag for both sessions. Each connect button's handler reads it to decide between
        /// connecting and disconnecting, while the other session's button is disabled.
        /// </summary>
        public bool connected = false;
        public Mode mode = Mode.Wait;

        /// <summary>
        /// Starts as "COM1", but the connect handlers take the port name from the combo box
        /// instead.
        /// </summary>
        public string selectedPort = "COM1";
        /// <summary>
        /// Eight rows, one per axis. Index i holds the axis with address i + 1, and the axis grid
        /// binds to this list.
        /// </summary>
        public List<Axis> axis_list = new List<Axis>();
        /// <summary>
        /// Holds the axis data that is serialized to and from .jog files. The constructor fills its
        /// axes array with the same objects it puts in axis_list, and Save copies the grid values
        /// into it before writing.
        /// </summary>
        public Axis_state axis_params = new Axis_state();

        /// <summary>
        /// One row per sequence step. Index i holds Seq_no i + 1, and the sequence grid binds to
        /// this list.
        /// </summary>
        public List<Seq> seq_list = new List<Seq>();
        /// <summary>
        /// Holds the sequence data that is serialized to .seq files and written to the s.sq binary
        /// file.
        /// </summary>
        public Seq_state sequence_state = new Seq_state();

        public int jog_functionality_version = 1;

        public MainWindow()
        {
            // The port list is read once at startup, so ports plugged in later do not appear until
            // the window is recreated.
            InitializeComponent();
            comboBox.Items.Clear();
            foreach (String port in SerialPort.GetPortNames()) comboBox.Items.Add(port);
            {

                // Each default axis has all numeric settings at zero and address i + 1, so the
                // axis grid shows addresses 1 to 8.
                for (int i = 0; i < 8; i++)
                {
                    Axis jog_axis = new Axis();
                    jog_axis.address = i + 1;
                    jog_axis.min_speed = 0;
                    jog_axis.max_speed = 0;
                    jog_axis.default_speed = 0;
                    jog_axis.ccw_limit = 0;
                    jog_axis.cw_limit = 0;
                    jog_axis.deceleration = 0;
                    jog_axis.acceleration = 0;
                    axis_list.Add(jog_axis);
                    // Putting the same object into both collections means grid edits are visible
                    // through axis_params until a file load or a download replaces entries.
                    axis_params.axes[i] = jog_axis;
                }
                // Transfer buttons stay disabled until a handshake succeeds.
                axis_param_list.ItemsSource = axis_list;
                download_button.IsEnabled = false;
                upload_button.IsEnabled = false;

                for (int i = 0; i < Upload_cmd.num_sequences; i++)
                {
                    Seq seq = new Seq();
                    seq.Seq_no = i + 1;
                    // Integer division assigns four consecutive steps to each axis. For example, i
                    // = 0..3 gives "1" and i = 4..7 gives "2".
                    seq.Axis = ((i / 4) + 1).ToString();
                    seq.Cmd = "FP";
                    // Speed is left at its default here; only Seq_no, Axis, Cmd and Value are set.
                    seq.Value = "";
                    seq_list.Add(seq);
                    sequence_state.sequences[i] = seq;
                }
                seq_param_list.ItemsSource = seq_list;
                seq_download_button.IsEnabled = false;
                seq_upload_button.IsEnabled = false;
                exit_axis_mode_button.IsEnabled = false;
                return_to_main_tab_button.IsEnabled = false;
            }
        }

        // Initiate Axis Mode

        private void initiate_upload_mode_button_Click(object sender, RoutedEventArgs e)
        {
            // Connects when no session is active; otherwise it tears down the axis session.
            string[] ports = SerialPort.GetPortNames();
                string selSerialPort = null;
                bool found = false;
                if (connected == false) // Connect
                {
                    // The port name comes from the combo box. With no selection selSerialPort
                    // stays null, and the loop below compares the ports against null.
                    if (comboBox.SelectedValue != null) selSerialPort = comboBox.SelectedValue.ToString();
                    else
                    {
                        for (int i = 0; i < ports.Length; i++)
                        {
                            if (ports[i] == selSerialPort) found = true;
                        }
                    }
                    if ((selSerialPort != null) || found)
                    {
                        // A fresh helper is built for each attempt and receives this window.
                        upload_serial = new Upload_Ser(selSerialPort, this);
                        //		grab the number selected and set the port name appropriately!!
                        if (!upload_serial.serPort.IsOpen)
                        { // only if the serial port isnt in use!
                            upload_serial.serPort.PortName = selSerialPort;
                            try
                            {
                                // Only IO and access errors are caught and shown. The IsOpen check
                                // that follows then decides whether to continue.
                                upload_serial.serPort.Open();
                            }
                            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                            {   // the port is in use by another program or was unplugged
                                MessageBox.Show(ex.Message, "Jog Upload App");
                            }
                        }
                        if (upload_serial.serPort.IsOpen)
                        {
                            // The flag is cleared before the start command, so only an
                            // acknowledgement that arrives during the one-second wait counts.
                            upload_serial.ack_received = false;
                            mode = Mode.Idle;
                            // port_write appends a carriage return to the command string.
                            port_write(Upload_cmd.usb_upload_command);
                            // Blocks the UI thread. The acknowledgement must arrive within this
                            // second or the port is closed and the session is not started.
                            Thread.Sleep(1000);
                            if (upload_serial.ack_received)
                            {
                                upload_mode = true;
                                status_label1.Background = new SolidColorBrush(Colors.Red);
                                status_label1.Content = "Axis mode enabled";
                                upload_serial.ack_received = false;
                                download_button.IsEnabled = true;
                                upload_button.IsEnabled = true;
                                  
                                initiate_upload_mode_button.Content = "Disconnect";
                                connected = true;
                                // AxisWait is the state that lets File Open and Save handle .jog
                                // files.
                                mode = Mode.AxisWait;
                                exit_axis_mode_button.IsEnabled = true;
                                // Disabling the sequence button keeps the two sessions from
                                // sharing the port and the connected flag.
                                initiate_seq_mode_button.IsEnabled = false;
                                this.Dispatcher.Invoke(() =>
                                {
                                    // Switches to the second tab, index 1.
                                    PELTAROTabs1.SelectedIndex = 1;
                                });              
                            }
                            else upload_serial.serPort.Close();
                        }
                    }
                    //		if no port selected, tell the user to select one				
                    else
                    {
                        // Reached when the combo box has no selection.
                        MessageBox.Show("Select a valid COM port.", "Jog Upload App");
                        upload_mode = false;
                    }
                } 
                else	// Disconnect
                {
                   axis_mode_exit();
                }
        }

        /// <summary>
        /// Shared by the disconnect path of the connect button and by the exit button. The
        /// terminate command is sent before the port is closed because port_write does nothing on a
        /// closed port.
        /// </summary>
        private void axis_mode_exit()
        {
            // upload_mode is not cleared here, so it stays true after the axis session ends.
            if (upload_mode) port_write(Upload_cmd.usb_upload_terminate);
            if (upload_serial != null)
            {
                if (upload_serial.serPort.IsOpen) upload_serial.serPort.Close();
                upload_serial.Dispose();
            }
            initiate_upload_mode_button.Content = "Initiate Axis Upload Mode";
            connected = false;
            initiate_upload_mode_button.IsEnabled = true;
            initiate_seq_mode_button.IsEnabled = true;
            status_label1.Background = new SolidColorBrush(Colors.Yellow);
            status_label1.Content = "Jog Unit Not Connected";
            // Returning to Wait makes File Open and Save refuse until a new session starts.
            mode = Mode.Wait;
            upload_button.IsEnabled = false;
            download_button.IsEnabled = false;
            exit_axis_mode_button.IsEnabled = false;
        }



        private void check_axes_button_event(object sender, RoutedEventArgs e)
        {
            // Clamps and rounds the grid values on request, the same step the axis upload runs
            // first.
            check_axes();
        }

        private void exit_axis_mode_button_Click(object sender, RoutedEventArgs e)
        {
            axis_mode_exit();
        }



        /// <summary>
        /// The current mode selects the dialog, the file extension and the serialized type. A file
        /// is loadable only while a session is open and idle.
        /// </summary>
        private void param_file_open(object sender, RoutedEventArgs e)
        {
            if (mode == Mode.AxisWait)
            {
                var dlg = new OpenFileDialog();
                dlg.FileName = "default"; // Default file name
                dlg.DefaultExt = ".jog"; // Default file extension
                dlg.Filter = "Config documents (.jog)|*.jog"; // Filter files by extension

                // Show open file dialog box
                bool? result = dlg.ShowDialog();

                // Process open file dialog box results
                if (result == true)
                {
                    // Load document
                    string filename = (dlg.FileName);
                    // XmlSerializer replaces axis_params with a new object, so it no longer shares
                    // Axis objects with axis_list.
                    var serializer = new XmlSerializer(typeof(Axis_state));
                    var reader = new StreamReader(filename);
                    axis_params = (Axis_state)serializer.Deserialize(reader);
                    // The reader is closed only on this path; an exception from Deserialize
                    // propagates.
                    reader.Close();
                }

                // Runs even if the dialog was cancelled, re-copying whatever axis_params currently
                // holds. Address is not copied, so each row keeps its position-based address.
                for (int i = 0; i < 8; i++)
                {
                    axis_list[i].min_speed = axis_params.axes[i].min_speed;
                    axis_list[i].max_speed = axis_params.axes[i].max_speed;
                    axis_list[i].default_speed = axis_params.axes[i].default_speed;
                    axis_list[i].ccw_limit = axis_params.axes[i].ccw_limit;
                    axis_list[i].cw_limit = axis_params.axes[i].cw_limit;
                    axis_list[i].deceleration = axis_params.axes[i].deceleration;
                    axis_list[i].acceleration = axis_params.axes[i].acceleration;
                }
                // Clearing and reassigning ItemsSource makes the grid rebuild its rows from the
                // list. That is how the changed values become visible.
                axis_param_list.ItemsSource = null;
                axis_param_list.ItemsSource = axis_list;
            }
            else if (mode == Mode.SeqWait)
            {
                var dlg = new OpenFileDialog();
                dlg.FileName = "default"; // Default file name
                dlg.DefaultExt = ".seq"; // Default file extension
                dlg.Filter = "Config documents (.seq)|*.seq"; // Filter files by extension

                // Show open file dialog box
                bool? result = dlg.ShowDialog();

                // Process open file dialog box results
                if (result == true)
                {
                    // Load document
                    string filename = (dlg.FileName);
                    var serializer = new XmlSerializer(typeof(Seq_state));
                    var reader = new StreamReader(filename);
                    sequence_state = (Seq_state)serializer.Deserialize(reader);
                    reader.Close();
                }
                // Copies field by field into the existing Seq rows, assuming the loaded file has
                // at least num_sequences entries.
                for (int i = 0; i < Upload_cmd.num_sequences; i++)
                {
                    seq_list[i].Seq_no = sequence_state.sequences[i].Seq_no;
                    seq_list[i].Axis = sequence_state.sequences[i].Axis;
                    seq_list[i].Cmd = sequence_state.sequences[i].Cmd;
                    seq_list[i].Value = sequence_state.sequences[i].Value;
                    seq_list[i].Speed = sequence_state.sequences[i].Speed;
                }
                seq_param_list.ItemsSource = null;
                seq_param_list.ItemsSource = seq_list;
            }
            else
            {
                MessageBox.Show("Files can only be opened when in the appropriate mode", "File Open Message");
            }
        }

        /// <summary>
        /// Before saving, the grid values are always copied into the state objects, whether or not
        /// the dialog was confirmed.
        /// </summary>
        private void param_file_save(object sender, RoutedEventArgs e)
        {
            if (mode == Mode.AxisWait)
            {
                var dlg = new SaveFileDialog();
                dlg.FileName = "default"; // Default file name
                dlg.DefaultExt = ".jog"; // Default file extension
                dlg.Filter = "Config documents (.jog)|*.jog"; // Filter files by extension
                // Show save file dialog box
                bool? result = dlg.ShowDialog();

                // Addresses are rewritten from position, so a saved file numbers the axes 1 to 8
                // in grid order.
                for (int i = 0; i < 8; i++)
                {
                    axis_params.axes[i].address = i + 1;
                    axis_params.axes[i].min_speed = axis_list[i].min_speed;
                    axis_params.axes[i].max_speed = axis_list[i].max_speed;
                    axis_params.axes[i].default_speed = axis_list[i].default_speed;
                    axis_params.axes[i].ccw_limit = axis_list[i].ccw_limit;
                    axis_params.axes[i].cw_limit = axis_list[i].cw_limit;
                    axis_params.axes[i].deceleration = axis_list[i].deceleration;
                    axis_params.axes[i].acceleration = axis_list[i].acceleration;
                }

                // Process save file dialog box results
                if (result == true)
                {
                    // Save document
                    string filename = (dlg.FileName);

                    var serializer = new XmlSerializer(typeof(Axis_state));

                    // The using block closes the writer even if serialization throws.
                    using (TextWriter writer = new StreamWriter(filename))
                    {
                        serializer.Serialize(writer, axis_params);
                    }

                }

            }
            else if (mode == Mode.SeqWait)
            {
                var dlg = new SaveFileDialog();
                dlg.FileName = "default"; // Default file name
                dlg.DefaultExt = ".seq"; // Default file extension
                dlg.Filter = "Config documents (.seq)|*.seq"; // Filter files by extension
                // Show save file dialog box
                bool? result = dlg.ShowDialog();

                // Copies all five fields, Speed included, so the XML and the binary file below
                // reflect the grid.
                for (int i = 0; i < Upload_cmd.num_sequences; i++)
                {
                    sequence_state.sequences[i].Seq_no = seq_list[i].Seq_no;
                    sequence_state.sequences[i].Axis = seq_list[i].Axis;
                    sequence_state.sequences[i].Cmd = seq_list[i].Cmd;
                    sequence_state.sequences[i].Value = seq_list[i].Value;
                    sequence_state.sequences[i].Speed = seq_list[i].Speed;
                }

                // Process save file dialog box results
                if (result == true)
                {
                    // Save document
                    string filename = (dlg.FileName);

                    var serializer = new XmlSerializer(typeof(Seq_state));

                    using (TextWriter writer = new StreamWriter(filename))
                    {
                        serializer.Serialize(writer, sequence_state);
                    }
                }
                // Write the sequence data to the sequence data binary file s.sq
                {
                    // Process save file dialog box results
                    if (result == true)
                    {
                        // Save document
                        string filename = (dlg.FileName);
                        // Finds the folder of the chosen .seq file by whichever separator appears
                        // last. s.sq is then written into that folder, next to the XML file.
                        int pos = filename.LastIndexOf('\\');        //This assumes there will be a backslash somewhere
                        int pos2 = filename.LastIndexOf('/');        //OR a foreward slash!
                        string seq_filename = ("s.sq");
                        if (pos > pos2)
                            filename = filename.Substring(0, pos);
                        else if (pos2 > pos)
                            filename = filename.Substring(0, pos2);
                        // File layout: one header byte, then per step a sequence digit, one axis
                        // char, two command chars and a value field of seq_msg_value_part_len
                        // chars padded with filler_byte. After that comes the text "<Speed>" and
                        // one "<ddd.dd>" group per step.
                        using (FileStream fs = File.OpenWrite(filename + "\\" + seq_filename))
                        {
                            fs.WriteByte(0xdf);   // Binary header for sequence file as ß
                            for (int i = 0; i < Upload_cmd.num_sequences; i++)
                            {
                                // Hex formatting gives "0"–"9" and "A"–"F" for the first sixteen
                                // steps; only the first character is written.
                                string seq_char = i.ToString("X");
                                fs.Write(System.Text.Encoding.ASCII.GetBytes(seq_char), 0, 1);
                                // PadRight only lengthens, so an empty Axis becomes one filler
                                // char. A longer string still has only its first byte written.
                                fs.Write(System.Text.Encoding.ASCII.GetBytes(sequence_state.sequences[i].Axis.PadRight(1, (char)Upload_cmd.filler_byte)), 0, 1);
                                fs.Write(System.Text.Encoding.ASCII.GetBytes(sequence_state.sequences[i].Cmd.PadRight(2, (char)Upload_cmd.filler_byte)), 0, 2);
                                // The value is padded to the fixed field width and then exactly
                                // that many bytes are written. A value of "50" fills two chars and
                                // the rest is filler.
                                fs.Write(System.Text.Encoding.ASCII.GetBytes((sequence_state.sequences[i].Value)
                                    .PadRight(Upload_cmd.seq_msg_value_part_len, (char)Upload_cmd.filler_byte)),   //^ char
                                    0, Upload_cmd.seq_msg_value_part_len);
                            }
                            string speed_string = "<Speed>";
                            fs.Write(System.Text.Encoding.ASCII.GetBytes(speed_string), 0, speed_string.Length);
                            for (int i = 0; i < Upload_cmd.num_sequences; i++)
                            {
                                fs.Write(System.Text.Encoding.ASCII.GetBytes("<"), 0, 1);
                                decimal d = sequence_state.sequences[i].Speed;
                                // Invariant culture keeps the decimal point a period. For example,
                                // a speed of 5 gives "005.00" and 12.5 gives "012.50", and six
                                // bytes are written.
                                byte[] mybytes = System.Text.Encoding.ASCII.GetBytes(String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:000.00}", d));
                                fs.Write(mybytes, 0, 6);
                                fs.Write(System.Text.Encoding.ASCII.GetBytes(">"), 0, 1);
                            }
                        }


                    }


                }       // End of writing the binary sequence data file




            }
            else
            {
                MessageBox.Show("Files can only be saved when in the appropriate mode", "File Save Message");
            }
        }

        /// <summary>
        /// Maps 0–9 to Upload_cmd.zero plus the number, and 10–15 to 'A'–'F'. For example, 11 gives
        /// 'B', and any other input falls through to '0'. It names steps in the sequence upload and
        /// download frames.
        /// </summary>
        private char seq_int_to_char (int seq_number)
        {
            char rv = '0';
            switch (seq_number)
            {
                case (0):
                case (1):
                case (2):
                case (3):
                case (4):
                case (5):
                case (6):
                case (7):
                case (8):
                case (9):
                    rv = (char)(seq_number + Upload_cmd.zero);
                    break;
                case (10):
                    rv = ('A');
                    break;
                case (11):
                    rv = ('B');
                    break;
                case (12):
                    rv = ('C');
                    break;
                case (13):
                    rv = ('D');
                    break;
                case (14):
                    rv = ('E');
                    break;
                case (15):
                    rv = ('F');
                    break;
            }
            return rv;
        }

        private void check_axes()
        {
            // Each setting is first clamped to its Upload_cmd limit, then to zero on the other
            // side, and only then rounded down to a whole unit. Because rounding down a
            // non-negative value stays between zero and that value, the result remains in range.
            for (int i = 0; i < 8; i++)
            {
                if (axis_list[i].min_speed > Upload_cmd.min_speed) axis_list[i].min_speed = Upload_cmd.min_speed;
                if (axis_list[i].max_speed > Upload_cmd.max_speed) axis_list[i].max_speed = Upload_cmd.max_speed;
                if (axis_list[i].default_speed > Upload_cmd.default_speed) axis_list[i].default_speed = Upload_cmd.default_speed;

                if (axis_list[i].ccw_limit < Upload_cmd.ccw_pos_max) axis_list[i].ccw_limit = Upload_cmd.ccw_pos_max;
                if (axis_list[i].cw_limit > Upload_cmd.cw_pos_max) axis_list[i].cw_limit = Upload_cmd.cw_pos_max;

                if (axis_list[i].deceleration > Upload_cmd.deceleration) axis_list[i].deceleration = Upload_cmd.deceleration;
                if (axis_list[i].acceleration > Upload_cmd.acceleration) axis_list[i].acceleration = Upload_cmd.acceleration;

                // Zero is the floor for speeds, accelerations and the CW limit.
                if (axis_list[i].min_speed < 0) axis_list[i].min_speed = 0;
                if (axis_list[i].max_speed < 0) axis_list[i].max_speed = 0;
                if (axis_list[i].default_speed < 0) axis_list[i].default_speed = 0;

                if (axis_list[i].ccw_limit > 0) axis_list[i].ccw_limit = 0;
                if (axis_list[i].cw_limit < 0) axis_list[i].cw_limit = 0;

                if (axis_list[i].deceleration < 0) axis_list[i].deceleration = 0;
                if (axis_list[i].acceleration < 0) axis_list[i].acceleration = 0;

                // round off the division's error first, so that an exact multiple of a unit keeps its last unit
                axis_list[i].min_speed = Upload_cmd.speed_unit * Math.Floor(Math.Round(axis_list[i].min_speed / Upload_cmd.speed_unit, 9));
                // Each speed becomes a whole number of speed units, rounded down. For example,
                // with a unit of 0.5, a value of 1.3 gives 0.5 × floor(2.6) = 1.0.
                axis_list[i].max_speed = Upload_cmd.speed_unit * Math.Floor(Math.Round((axis_list[i].max_speed) / Upload_cmd.speed_unit, 9));
                axis_list[i].default_speed = Upload_cmd.speed_unit * Math.Floor(Math.Round((axis_list[i].default_speed) / Upload_cmd.speed_unit, 9));

                // Acceleration and deceleration are quantized the same way with acc_unit. Limits
                // are not quantized.
                axis_list[i].deceleration = Upload_cmd.acc_unit * Math.Floor(Math.Round(axis_list[i].deceleration / Upload_cmd.acc_unit, 9));
                axis_list[i].acceleration = Upload_cmd.acc_unit * Math.Floor(Math.Round(axis_list[i].acceleration / Upload_cmd.acc_unit, 9));

            }
            // Rebinding shows the clamped values in the grid.
            axis_param_list.ItemsSource = null;
            axis_param_list.ItemsSource = axis_list;
        }

        // Event handler for app exit
        private void app_closing(object sender, CancelEventArgs e)
        {
            // On window close the terminate command goes out first, while the port is still open,
            // then the port is closed.
            if (upload_mode && upload_serial != null &&
                upload_serial.serPort.IsOpen == true) port_write(Upload_cmd.usb_upload_terminate);
            if (upload_serial != null && upload_serial.serPort.IsOpen == true) upload_serial.serPort.Close();
        }

        /// <summary>
        /// Requests each axis in turn with "&lt;Cn&gt;" for n = 1..8. Acknowledged replies are
        /// merged into axis_list by their address.
        /// </summary>
        private void dowload_from_jog_click(object sender, RoutedEventArgs e)
        {

            mode = Mode.AxisUpload;
            if (upload_mode)
            {
                upload_serial.ack_received = false;
                // Gives any earlier traffic time to settle before the flag is relied on.
                Thread.Sleep(250);

                for (int i = 0; i < 8; i++)
                {
                    // A request is sent only when no acknowledgement is pending. Each request then
                    // gets a 250 ms window.
                    if (upload_serial.ack_received == false) port_write("<C" + (i + 1).ToString() + ">"); //address: 1-8
                    Thread.Sleep(250);

                    if (upload_serial.ack_received)
                    {
                        foreach (Axis s in upload_serial.download_axis_list)
                        {
                            // The received object replaces the row, so an axis reporting address 3
                            // lands in axis_list[2]. An address outside 1–8 would index out of
                            // range.
                            axis_list[s.address - 1] = s;
                        }
                        // Clearing the list and the flag keeps one reply from being applied again
                        // on the next iteration.
                        upload_serial.download_axis_list.Clear();
                        upload_serial.ack_received = false;
                        axis_param_list.ItemsSource = null;
                        axis_param_list.ItemsSource = axis_list;
                    }
                }
                MessageBox.Show("Download success!", "Jog Upload App");
            }
            else MessageBox.Show("Fail. Not in Upload (& Download) mode!", "Jog Upload App");
            // Returns to AxisWait even on failure, so File Open and Save keep working.
            mode = Mode.AxisWait;
        }



        /// <summary>
        /// Sends one 19-byte frame per axis: open, axis char, close, open, the binary payload,
        /// close at index 17, and br at index 18.
        /// </summary>
        private void upload_to_jog_click(object sender, RoutedEventArgs e)
        {
            mode = Mode.AxisUpload;
            // Clamping first guarantees that each division below yields a whole number that fits
            // the payload fields.
            check_axes();
            if (upload_mode)
            {
                upload_serial.ack_received = false;
                for (int i = 0; i < 8; i++)
                {
                    byte[] output_bytes = new byte[20], input_bytes = new byte[20];
                    // Each speed is sent as a count of speed units, and the byte cast keeps its
                    // low eight bits. For example, 3 units gives byte 3.
                    uint short_value = (uint)Math.Round(axis_list[i].min_speed / Upload_cmd.speed_unit, 9);
                    output_bytes[0] = (byte)short_value;                   // Minimum Input Speed

                    short_value = (uint)Math.Round(axis_list[i].max_speed / Upload_cmd.speed_unit, 9);
                    output_bytes[1] = (byte)short_value;                   // Maximum Input Speed

                    short_value = (uint)Math.Round(axis_list[i].default_speed / Upload_cmd.speed_unit, 9);
                    output_bytes[2] = (byte)short_value;                   // Default Input Speed

                    // The CCW limit is sent negated, as a positive 24-bit big-endian value. For
                    // example, -70000 becomes 70000 = 0x011170, sent as 0x01, 0x11, 0x70.
                    int inputValue = (-1)* axis_list[i].ccw_limit;
                    output_bytes[3] = (byte)(inputValue >> 16);       // Three byte Counter Clockwise Motion Limit
                    output_bytes[4] = (byte)(inputValue >> 8);
                    output_bytes[5] = (byte)inputValue;

                    // The CW limit uses the same three-byte big-endian order without negation.
                    inputValue = axis_list[i].cw_limit;
                    output_bytes[6] = (byte)(inputValue >> 16);           // Three byte Clockwise Motion Limit
                    output_bytes[7] = (byte)(inputValue >> 8);
                    output_bytes[8] = (byte)inputValue;

                    // Ramp rates are counts of acc_unit, sent as two bytes with the high byte
                    // first.
                    inputValue = (int)Math.Round(axis_list[i].acceleration / Upload_cmd.acc_unit, 9);
                    output_bytes[9] = (byte)(inputValue >> 8);           // Acceleration
                    output_bytes[10] = (byte)inputValue;

                    inputValue = (int)Math.Round(axis_list[i].deceleration / Upload_cmd.acc_unit, 9);
                    output_bytes[11] = (byte)(inputValue >> 8);           // Deceleration
                    output_bytes[12] = (byte)inputValue;

                    //  The next three lines create the address of the axis for the UART to configure

                    input_bytes[0] = Upload_cmd.delimiter_open_byte;
                    // The axis number 1–8 is offset by Upload_cmd.zero, as seq_int_to_char does
                    // for digits.
                    input_bytes[1] = (byte)((i + 1) + Upload_cmd.zero); 
                    input_bytes[2] = Upload_cmd.delimiter_close_byte;

                    // The next line creates the '<' symbol to denote the start of the binary data being transmitted

                    input_bytes[3] = Upload_cmd.delimiter_open_byte;

                    // The payload starts at index 4. The close delimiter and br sit at fixed
                    // positions 17 and 18, whatever axis_upload_msg_len is.
                    for (int j = 0; j < Upload_cmd.axis_upload_msg_len; j++)
                        input_bytes[j + 4] = output_bytes[j];
                    
                    input_bytes[17] = Upload_cmd.delimiter_close_byte;

                    // The next line creates the carriage return (ends the binary data for the UART to decode and process)

                    input_bytes[18] = Upload_cmd.br;

                    port_chars_write(input_bytes, 19);

                    // Paces the frames 200 ms apart. No acknowledgement is checked between axes.
                    Thread.Sleep(200);
                }
                MessageBox.Show("Success.  Parameters uploaded.", "Jog Upload App");
            }
            else MessageBox.Show("Fail. Not in Upload mode!", "Jog Upload App");
            mode = Mode.AxisWait;
        }

        /// <summary>
        /// Appends a carriage return to each text command. Writes are skipped silently when the
        /// port is closed, but upload_serial must not be null.
        /// </summary>
        public void port_write(String msg)
        {
            if (upload_serial.serPort.IsOpen) upload_serial.serPort.Write(msg + "\r");
        }

        /// <summary>
        /// Sends raw bytes with no terminator added; callers put br into the frame themselves.
        /// </summary>
        public void port_chars_write( byte[] msg,  int len)
        {
            if (upload_serial.serPort.IsOpen) upload_serial.serPort.Write(msg, 0, len);
        }

        private void param_file_about(object sender, RoutedEventArgs e)
        {
            AppAboutForm1 appAboutForm1 = new AppAboutForm1();
            appAboutForm1.Show();   
        }

        /// <summary>
        /// Standard dispose pattern: managed cleanup runs only when disposing is true, which
        /// disposes the serial helper.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                upload_serial.Dispose();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }





        /// <summary>
        /// Mirrors the axis connect handler, but sends seq_upload_command, waits two seconds, and
        /// checks seq_ack_received.
        /// </summary>
        private void initiate_seq_upload_mode_button_Click(object sender, RoutedEventArgs e)
        {
            string[] ports = SerialPort.GetPortNames();
            string selSerialPort = null;
            bool found = false;
            if (connected == false) // Connect
            {
                if (comboBox.SelectedValue != null) selSerialPort = comboBox.SelectedValue.ToString();
                else
                {
                    for (int i = 0; i < ports.Length; i++)
                    {
                        if (ports[i] == selSerialPort) found = true;
                    }
                }
                if ((selSerialPort != null) || found)
                {
                    upload_serial = new Upload_Ser(selSerialPort, this);
                    //		grab the number selected and set the port name appropriately!!
                    if (!upload_serial.serPort.IsOpen)
                    { // only if the serial port isnt in use!
                        upload_serial.serPort.PortName = selSerialPort;
                        try
                        {
                            upload_serial.serPort.Open();
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {   // the port is in use by another program or was unplugged
                            MessageBox.Show(ex.Message, "Seq Upload App");
                        }
                    }
                    if (upload_serial.serPort.IsOpen)
                    {
                        upload_serial.seq_ack_received = false;
                        // Unlike the axis handshake, the mode is already SeqWait while waiting for
                        // the acknowledgement.
                        mode = Mode.SeqWait;
                        port_write(Upload_cmd.seq_upload_command);
                        // Blocks the UI thread for two seconds; the acknowledgement must arrive in
                        // that window.
                        Thread.Sleep(2000);
                        if (upload_serial.seq_ack_received)
                        {
                            // Sets both upload_mode and seq_upload_mode. Upload checks
                            // upload_mode, while download and exit check seq_upload_mode.
                            upload_mode = true;
                            upload_serial.seq_ack_received = false;
                            seq_download_button.IsEnabled = true;
                            seq_upload_button.IsEnabled = true;
                            initiate_seq_mode_button.Content = "Disconnect";
                            initiate_upload_mode_button.IsEnabled = false;
                            connected = true;
                            seq_upload_mode = true;
                            mode = Mode.SeqWait;
                            return_to_main_tab_button.IsEnabled = true;
                            this.Dispatcher.Invoke(() =>
                            {
                                // Switches to the third tab, index 2.
                                PELTAROTabs1.SelectedIndex = 2;
                            });              

                        }
                        else
                        {
                            upload_serial.serPort.Close();
                            // A failed handshake drops back to Wait so file operations are
                            // refused.
                            mode = Mode.Wait;
                        }
                    }
                }
                //		if no port selected, tell the user to select one				
                else
                {
                    MessageBox.Show("Select a valid COM port.", "Seq Upload App");
                    upload_mode = false;
                }
            }
            else	// Disconnect
            {
                seq_mode_exit();
            }
        }

        private void return_to_main_tab_button_Click(object sender, RoutedEventArgs e)
        {
            seq_mode_exit();
        }
        /// <summary>
        /// Sends the sequence terminate command while the port is still open, then releases the
        /// port and resets the sequence controls.
        /// </summary>
        private void seq_mode_exit()
        {
            if (seq_upload_mode == true) port_write(Upload_cmd.seq_upload_terminate);
            if (upload_serial != null)
            {
                if (upload_serial.serPort.IsOpen) upload_serial.serPort.Close();
                upload_serial.Dispose();
            }
            initiate_seq_mode_button.Content = "Initiate Sequence Upload Mode";
            connected = false;
            mode = Mode.Wait;
            seq_upload_mode = false;
            seq_download_button.IsEnabled = false;
            seq_upload_button.IsEnabled = false;
            initiate_upload_mode_button.IsEnabled = true;
            return_to_main_tab_button.IsEnabled = false;            
        }


        /// <summary>
        /// Builds one variable-length text frame per step: open, step char, axis char, two command
        /// chars, the value padded with zero bytes to seq_msg_value_part_len, close, then the speed
        /// in its own open/close pair and br.
        /// </summary>
        private void seq_upload_to_jog_click(object sender, RoutedEventArgs e)
        {
            mode = Mode.SeqUpload;
            if (upload_mode)
            {
                upload_serial.seq_ack_received = false;
                for (int i = 0; i < Upload_cmd.num_sequences; i++)
                {
                    // Fifty bytes hold the frame as long as the value field plus the eleven fixed
                    // and speed bytes fit.
                    byte[] seq_input = new byte[50];

                    int seq_index = 5;
                    int length = 0;

                    seq_input[0] = Upload_cmd.delimiter_open_byte;
                    seq_input[1] = (byte)seq_int_to_char(i);   // Sequence number 0 to F 
                    // PadRight with '\0' makes an empty Axis send a zero byte rather than failing
                    // on index 0. A one-letter Cmd likewise sends '\0' as its second char.
                    seq_input[2] = (byte)seq_list[i].Axis.PadRight(1, '\0')[0];                                // Jog Axis 1 to 8 
                    seq_input[3] = (byte)seq_list[i].Cmd.PadRight(2, '\0')[0];// Jog command, padded like the value when short
                    seq_input[4] = (byte)seq_list[i].Cmd.PadRight(2, '\0')[1];
                    
                    // seq_index counts the value chars written, so padding starts right after the
                    // last one.
                    for (int j = 0; j < seq_list[i].Value.Length; j++ )
                    {
                        seq_input[5 + j] = (byte)seq_list[i].Value[j];
                        ++seq_index;
                    }

                    // The padding loop runs zero times when the value already fills or exceeds the
                    // field width.
                    for (int j=0; j<(Upload_cmd.seq_msg_value_part_len - seq_list[i].Value.Length); j++)
                    {
                        seq_input[seq_index++] = 0;
                    }

                    seq_input[seq_index++] = Upload_cmd.delimiter_close_byte;

                    // Copy to the speed for the sequence
                    seq_input[seq_index++] = Upload_cmd.delimiter_open_byte;

                    // Formats like the binary file: 12.5 gives "012.50". A speed of 1000 or more
                    // formats to seven chars, so only its first six are sent.
                    string temp_speed = seq_list[i].Speed.ToString("000.00", System.Globalization.CultureInfo.InvariantCulture);
                    length = temp_speed.Length;
                    if (length > 6) length = 6; // Send at most 6 speed chars
                    for (int j = 0; j < length; j++)
                        seq_input[seq_index++] = (byte)temp_speed[j];
                    
                    seq_input[seq_index++] = Upload_cmd.delimiter_close_byte;
                    seq_input[seq_index++] = Upload_cmd.br;

                    // seq_index is the frame length. With a value field of width L and a value no
                    // longer than L, it comes to 5 + L + 10 bytes.
                    port_chars_write(seq_input, seq_index);
                    

                    // Frames are paced 200 ms apart and no acknowledgement is awaited.
                    Thread.Sleep(200);
                }
                MessageBox.Show("Success.  Sequences uploaded.", "Seq Upload App");
            }
            else MessageBox.Show("Fail. Not in Upload mode!", "Seq Upload App");
            mode = Mode.SeqWait;            
        }


        /// <summary>
        /// Requests each step with "&lt;S" plus its step character and "&gt;". Acknowledged replies
        /// are merged into seq_list by Seq_no.
        /// </summary>
        private void seq_download_from_jog_click(object sender, RoutedEventArgs e)
        {
            mode = Mode.SeqUpload;
            if (seq_upload_mode)
            {
                upload_serial.seq_ack_received = false;
                for (int i = 0; i < Upload_cmd.num_sequences; i++)
                {
                    String seq_letter = seq_int_to_char(i).ToString();
                    port_write("<S" + seq_letter + ">");  //seq_address: 0-9, A-F (sequence list number)
                    Thread.Sleep(200);

                    if (upload_serial.seq_ack_received)
                    {
                        foreach (Seq s in upload_serial.download_seq_list)
                        {
                            // A reply with Seq_no n replaces row n - 1, so Seq_no 1 lands in
                            // seq_list[0].
                            seq_list[s.Seq_no - 1] = s;
                        }
                        // Clearing the list and the flag prevents a reply from being applied
                        // twice.
                        upload_serial.download_seq_list.Clear();
                        upload_serial.seq_ack_received = false;
                        seq_param_list.ItemsSource = null;
                        seq_param_list.ItemsSource = seq_list;
                    }
                }
                MessageBox.Show("Download success!", "Seq Upload App");
            }
            else MessageBox.Show("Fail. Not in Upload (& Download) mode!", "Seq Upload App");
            // Returns to SeqWait so sequence file operations stay available.
            mode = Mode.SeqWait;
        }
    }

}
