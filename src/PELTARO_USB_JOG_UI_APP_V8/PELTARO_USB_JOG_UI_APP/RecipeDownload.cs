using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace DalmeVex
{
    /// <summary>
    /// One jog axis as decoded from an axis download message and stored in a .jog file.
    /// </summary>
    public class Axis
    {
        public int address { get; set; }
        public double min_speed { get; set; }
        public double max_speed { get; set; }
        public double default_speed { get; set; }
        public int ccw_limit { get; set; }
        public int cw_limit { get; set; }
        public double acceleration { get; set; }
        public double deceleration { get; set; }

    }

    /// <summary>
    /// One sequencer step; Seq_no runs 1 to 16 and indexes the main window's seq_list at Seq_no -
    /// 1.
    /// </summary>
    public class Seq
    {
        public int Seq_no { get; set; }
        public string Axis { get; set; }

        public string Cmd { get; set; }

        public string Value { get; set; }

        public decimal Speed { get; set; }

    }

    public class Axis_state
    {
        /// <summary>
        /// XmlSerializer writes and reads the whole fixed-size array, so the file always carries 8
        /// slots.
        /// </summary>
        public Axis[] axes = new Axis[8];   // the 8 jog axes, saved to and opened from a .jog file
    }

    public class Seq_state
    {
        public Seq[] sequences = new Seq[16];   // the 16 sequencer steps, saved to and opened from a .seq file
    }

    public class Upload_cmd
    {
        public const string usb_upload_command = "<CISUP>";
        public const string usb_upload_terminate = "<CISDN>";
        public const string seq_upload_command = "<SEQUP>";
        public const string seq_upload_terminate = "<SEQDN>";

        public const int num_headers = 2; // looking for <211> or <223> as an upload header beginning.

        public const byte axis_header = 0xd3;     // this is <211> in decimal ASCII.  Corresponds to the original JOG_CONTROL.
        public const byte axis_header_v2 = 0xdf;  // <223> is new, which corresponds to JOG_CONTROL_V2.

        public const byte ack = 0x29;   // 41 in decimal ASCII, byte returned from the upload circuit indicating an ack.
        public const byte ack_seq = 0x23; // 35 in decimal ASCII, byte returned from the upload circuit indicating an ack during sequence uploads.
        public const string ack_str = "<)>";
        public const byte filler_byte = 0x5e;   // 94 or '^' in decimal ASCII.
        public const byte axis_request = 0x43;  // 67 or 'C" in decimal ASCII.
        public const string axis_request_strchar = "C";
        public const byte seq_request = 0x53;   // 83 or 'S' in decimal ASCII.
        public const string seq_request_strchar = "S";
        public const string delimiter_open = "<";  
        public const byte delimiter_open_byte = 0x3c;
        public const string delimiter_close = ">";  
        public const byte delimiter_close_byte = 0x3e;
        public const int axis_upload_msg_len = 13;
        public const int seq_msg_value_part_len = 20;
        public const int seq_upload_msg_len = 33;
        public const int speed_msg_len = 8;
        public const int num_sequences = 16;
        public const int num_axes = 4;

        public const byte br = 0x0d;    // carriage return - <CR> terminating any command "record" sent to the circuit.
        public const byte zero = 0x30;  // 48
        public const byte one = 0x31;    // 49
        public const byte two = 0x32;    // 50
        public const byte three = 0x33;    // 51
        public const byte four = 0x34;    // 52
        public const byte five = 0x35;    // 53
        public const byte six = 0x36;    // 54
        public const byte seven = 0x37;    // 55
        public const byte eight = 0x38;    // 56
        public const byte nine = 0x39;    // 57
        /// <summary>
        /// Step numbers past nine go out as letters: ten is 'A', fifteen is 'F'.
        /// </summary>
        public const byte ten = 0x41;     // 65
        public const byte eleven = 0x42;     // 66
        public const byte twelve = 0x43;     // 67
        public const byte thirteen = 0x44;     // 68
        public const byte fourteen = 0x45;     // 69
        public const byte fifteen = 0x46;     // 70
        public const byte sixteen = 0x47;     // 71

        public const double min_speed = 40.0;
        public const double max_speed = 40.0;
        public const double default_speed = 40.0;
        /// <summary>
        /// A raw speed byte is multiplied by this, e.g. 200 gives 40.0 and 255 gives 51.0.
        /// </summary>
        public const double speed_unit = 0.2;
        /// <summary>
        /// Limits travel as 3-byte magnitudes, so a received limit is at most 16777215 either way.
        /// </summary>
        public const int ccw_pos_max = -16777216;
        public const int cw_pos_max = 16777216;
        public const double acceleration = 10944.512; // decimal value of usb report field "dac"
        public const double deceleration = 10944.512; // decimal value of usb report field "ddc"
        /// <summary>
        /// A raw 16-bit acceleration count is multiplied by this, e.g. 1000 gives 167.0.
        /// </summary>
        public const double acc_unit = 0.167;    // from manual, 0.16962524 if you follow the reasoning of the manual, "About 6 seconds from 0 to 7000 for 12 bit encoders"
    }

    /// <summary>
    /// Owns the serial port and parses what the board sends during axis and sequence downloads.
    /// </summary>
    public class Upload_Ser : IDisposable
    {
        public SerialPort serPort = new SerialPort();
        public bool comm_err = false;
        public bool ack_received = false;

        private byte[] rx_chars = new byte[1000];
        /// <summary>
        /// Number of bytes in rx_chars not yet consumed as complete &lt;CR&gt;-terminated messages.
        /// </summary>
        private int char_counter = 0;
        public byte[] headers = new byte[Upload_cmd.num_headers];

        public bool seq_ack_received = false;

        public List<Axis> download_axis_list = new List<Axis>();
        public List<Seq> download_seq_list = new List<Seq>();
        public MainWindow calling_window;

        /// <summary>
        /// The port is set to 9600 baud, 8 data bits, no parity and one stop bit.
        /// </summary>
        public Upload_Ser(string upload_port, MainWindow main_win)
        {
            serPort.PortName = upload_port;
            serPort.BaudRate = 9600;
            serPort.StopBits = StopBits.One;
            serPort.Parity = Parity.None;
            serPort.DataBits = 8;
            serPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
            serPort.ErrorReceived += new SerialErrorReceivedEventHandler(ErrorReceivedHandler);
            headers[0] = Upload_cmd.axis_header; // <211>
            headers[1] = Upload_cmd.axis_header_v2; // <223>
            calling_window = main_win;
        }

        /// <summary>
        /// SerialPort raises this on a secondary thread, so the main window fields and seq_list
        /// written here are touched off the UI thread.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            // Ten zero-filled 50-byte slots per event; the zeros after a copied message mark its
            // end for the sequence parser.
            var result = new byte[10][];
            for (int n = 0; n < 10; n++)
            {
                result[n] = new byte[50];
            }
            // A full buffer (char_counter of 1000) resets to 0 here, dropping any partial message.
            if (char_counter < 0 || char_counter >= rx_chars.Length)
            {
                char_counter = 0;
            }
            // Reads only what fits after the bytes already buffered.
            int np = Math.Min(sp.BytesToRead, rx_chars.Length - char_counter); //np is number of bytes received by serial port
            np = sp.Read(rx_chars, char_counter, np);    //adds bytes received to  RxString
            char_counter += np;

            // np should contain the data that was received at the port.
            // search the rx_chars for a <CR>  that terminates a message
            int char_counter_internal = 0, msg_start = 0, j = 0;

            // Axis parsing runs in the axis modes and Idle and always returns before the sequence
            // code.
            if (calling_window.mode == Mode.AxisUpload || calling_window.mode == Mode.AxisWait || calling_window.mode == Mode.Idle)
            {
                while (char_counter_internal < char_counter)    // scan for <CR> terminated messages on the port
                {
                        if (rx_chars[char_counter_internal] == Upload_cmd.br)      // implement a terminator
                        {   // store this message
                            // Only messages under 5 or of 18 or more bytes are stored; for 5 to 17
                            // bytes msg_start stays put, so those bytes become part of the next
                            // stored message.
                            if (char_counter_internal - msg_start < 5 || char_counter_internal - msg_start >= 18)
                            {
                                for (int jj = msg_start; jj < char_counter_internal && jj - msg_start < result[j].Length; jj++)   // fill out the queue one message per column at a time
                                {
                                    result[j][jj - msg_start] = rx_chars[jj];
                                }
                                msg_start = char_counter_internal + 1;   // skip past this message and its <CR>
                                j++;     // eliminate index[i] from being included on next round.

                                // Once ten messages are stored j stays at 9, so later ones
                                // overwrite slot 9 and only slots 0 to 8 are parsed below.
                                if (j == 10)
                                {
                                    j = 9;       // queue has a max of 10 messages.
                                }
                            }
                        }
                    char_counter_internal++;
                }

                // Moves the unterminated tail to the front and zeroes the rest, so a message split
                // across events is completed next time; e.g. char_counter 20 and msg_start 14
                // leave 6 bytes at 0 to 5.
                if (msg_start > 0)
                {
                    for (int n = 0; n < rx_chars.Length; n++)
                    {
                        if (n < char_counter - msg_start)
                        {
                            rx_chars[n] = rx_chars[n + msg_start];
                        }
                        else
                        {
                            rx_chars[n] = 0;
                        }
                    }
                }
                char_counter = char_counter - msg_start;

                if (char_counter >= rx_chars.Length)
                {
                    char_counter = 0;
                }

                    // parse the message received.  Look at the first few bytes it will tell you what went on.
                int p;
                int temp;
                byte msg_type;
                for (int n = 0; n < j; n++)
                {
                    // For the address digits '1' to '8' this gives 1 to 8; p is used only in the
                    // axis case.
                    p = (int)Char.GetNumericValue((char)result[n][1]);  // so far n is the only used value here.  If i end up needing to gather stuff from several HID report messages at once, this will be useful.

                    msg_type = result[n][1];
                    // Byte 1 is the message type: ')' ack, '1' to '8' an axis address, or one of
                    // the two version headers.
                    switch (msg_type)
                    {
                        case (Upload_cmd.ack): // successful axis upload ack from transceiver
                            ack_received = true;        // this also works for the seq upload, because the header in all those cases is an ack
                            break;

                        case 0x31:
                        case 0x32:
                        case 0x33:
                        case 0x34:
                        case 0x35:
                        case 0x36:
                        case 0x37:
                        case 0x38:
                            // this is an axis download
                            byte[] temp_values = new byte[Upload_cmd.axis_upload_msg_len];
                            Axis rx_axis = new Axis();
                            for (int k = 0; k < Upload_cmd.axis_upload_msg_len; k++)
                            {
                                // The 13 payload bytes start after the 4-byte header.
                                temp_values[k] = result[n][k + 4];
                            }
                            rx_axis.address = p;        // address or index of the axis
                            temp = (temp_values[0]);
                            // Each speed is one byte in 0.2 units.
                            rx_axis.min_speed = (temp) * Upload_cmd.speed_unit;
                            temp = temp_values[1];
                            rx_axis.max_speed = (temp) * Upload_cmd.speed_unit;
                            temp = temp_values[2];
                            rx_axis.default_speed = (temp) * Upload_cmd.speed_unit;
                            //this is different because it is two's complement.
                            temp = ((temp_values[3] << 16) | (temp_values[4] << 8) | temp_values[5]);
                            // Three bytes, high first, negated so the ccw limit is never positive;
                            // e.g. 0x00 0x10 0x00 gives -4096.
                            rx_axis.ccw_limit = (-1) * temp;
                            temp = ((temp_values[6] << 16) | (temp_values[7] << 8) | temp_values[8]);
                            rx_axis.cw_limit = (temp);

                            // Two bytes, high first, in acc_unit steps; e.g. 0x03 0xE8 is 1000,
                            // giving 167.0.
                            temp = ((temp_values[9] << 8) | (temp_values[10]));
                            rx_axis.acceleration = (temp) * Upload_cmd.acc_unit;
                            temp = ((temp_values[11] << 8) | (temp_values[12]));
                            rx_axis.deceleration = (temp) * Upload_cmd.acc_unit;

                            download_axis_list.Add(rx_axis);
                            ack_received = true;
                            break;
                        case Upload_cmd.axis_header:
                            // Version 0 follows the <211> header and version 1 the <223> header.
                            calling_window.jog_functionality_version = 0;
                            break;
                        case Upload_cmd.axis_header_v2:
                            calling_window.jog_functionality_version = 1;
                            break;
                    }
                }
                return;
            }

            // end axis functionality.

            //
            // start sequencer functionality.

            // there are 18 commands,
            //  axis (4)  <S*>
            //  axis (4)  <*N>
            //  axis (4)  <+->
            //  speed   <Sdddddd> , d = hex number 30 to 39, A to F
            //  finish.   <SEQDN>

            if (calling_window.mode != Mode.SeqUpload && calling_window.mode != Mode.SeqWait) // end queuing if upload mode is not active
            {
                return;
            }

            while (char_counter_internal < char_counter)    // scan for <CR> terminated messages on the port
            {
                if (rx_chars[char_counter_internal] == Upload_cmd.br)
                {   // store this message
                        for (int jj = msg_start; jj < char_counter_internal && jj - msg_start < result[j].Length; jj++)   // fill out the queue one message per column at a time
                        {
                            result[j][jj - msg_start] = rx_chars[jj];
                        }

                        msg_start = char_counter_internal + 1;   // skip past this message and its <CR>
                        j++;     // eliminate index[i] from being included on next round.

                        if (j == 10)
                        {
                            j = 9;       // queue has a max of 10 messages.
                        }
                }
                char_counter_internal++;
            }
            if (msg_start > 0)
            {
                for (int n = 0; n < rx_chars.Length; n++)
                {
                    if (n < char_counter - msg_start)
                    {
                        rx_chars[n] = rx_chars[n + msg_start];
                    }
                    else
                    {
                        rx_chars[n] = 0;
                    }
                }
            }
            char_counter = char_counter - msg_start;

            if (char_counter >= rx_chars.Length)
            {
                char_counter = 0;
            }

            // Cleared on every event, so the list holds only steps parsed from this batch;
            // seq_list keeps the earlier ones.
            download_seq_list.Clear();
            for (int n = 0; n < j; n++)
            {
                // '#' in byte 1 marks a sequence ack rather than a step record.
                if (result[n][1] == Upload_cmd.ack_seq)     // the sequence ack, starting with the ack means it is different from a seq_instruction byte.
                {   // this is not really used anywhere except to set the ack_received flag
                    seq_ack_received = true;
                }
                else
                {
                    // result[n][5] is the axis byte (temp_values[1] below); only '0' to '4' are
                    // step records.
                    switch (result[n][5])   // skip past the header data.. result[n][5] is either a number inside [0,4] or it is an alphabetic character [A,Z], so only the numbers are parsed as sequencer data.
                    {
                        case 0x30:
                        case 0x31:
                        case 0x32:
                        case 0x33:
                        case 0x34:
                            {
                                // this is a seq download
                                int x = 0;
                                byte[] temp_values = new byte[Upload_cmd.seq_upload_msg_len];  //33
                                Seq rx_seq = new Seq();
                                for (int k = 0; k < Upload_cmd.seq_upload_msg_len; k++)
                                {
                                    temp_values[k] = result[n][k + 4];
                                    // Records the first zero byte as the end of the message text;
                                    // if none falls within 33 bytes, x stays 0 and Value is empty.
                                    if (temp_values[k] == 0 && x == 0)
                                        x = k;
                                }

                                // Step byte '0' to '9' maps to 1 to 10 and 'A' to 'F' to 11 to 16;
                                // any other byte leaves Seq_no at 0, rejected below.
                                switch (temp_values[0])
                                {
                                    case 0x30:
                                    case 0x31:
                                    case 0x32:
                                    case 0x33:
                                    case 0x34:
                                    case 0x35:
                                    case 0x36:
                                    case 0x37:
                                    case 0x38:
                                    case 0x39:
                                        rx_seq.Seq_no = temp_values[0] - Upload_cmd.zero + 1;  // Back out the header bytes of 0x30
                                        break;
                                    case 0x41:
                                        rx_seq.Seq_no = 11;
                                        break;
                                    case 0x42:
                                        rx_seq.Seq_no = 12;
                                        break;
                                    case 0x43:
                                        rx_seq.Seq_no = 13;
                                        break;
                                    case 0x44:
                                        rx_seq.Seq_no = 14;
                                        break;
                                    case 0x45:
                                        rx_seq.Seq_no = 15;
                                        break;
                                    case 0x46:
                                        rx_seq.Seq_no = 16;
                                        break;
                                }
                                rx_seq.Axis = System.Text.Encoding.ASCII.GetString(temp_values, 1, 1);  // this should be a number from 1 to 4.
                                rx_seq.Cmd = System.Text.Encoding.ASCII.GetString(temp_values, 2, 2);   // <S+, <S-,  <SN,  (this is the command part)
                                if (x - 4 > 0)
                                    rx_seq.Value = System.Text.Encoding.ASCII.GetString(temp_values, 4, x - 4);   // +16777215 - whatever number goes there..
                                else
                                    rx_seq.Value = "";
                                // Speed is the six characters at 25 to 30, parsed in invariant
                                // culture, e.g. "012.50" gives 12.50; a failed parse drops the
                                // step.
                                decimal seq_speed; // same as speed down there but usable in the string conversion
                                if (!decimal.TryParse(System.Text.Encoding.ASCII.GetString(temp_values, 25, 6), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out seq_speed)) // <ACCDDDDDDDDDDDDDDDDSXXXXXX,dddddd   Speed data were the "dddddd" (excludes the , character)
                                    break;
                                // Keeps the seq_list index below within 0 to 15.
                                if (rx_seq.Seq_no < 1 || rx_seq.Seq_no > Upload_cmd.num_sequences)
                                    break;
                                rx_seq.Speed = seq_speed;

                                download_seq_list.Add(rx_seq);

                                calling_window.seq_list[rx_seq.Seq_no - 1] = rx_seq;    // complete instruction line processed.
                                seq_ack_received = true;
                            }
                            break;
                    }
                }
            }
        }
        /*
        seq_recipe - download:  there are 18 commands,
        //  axis (4)  <S*>
        //  axis (4)  <*N>
        //  axis (4)  <+->
        //  speed   <Sdddddd> , d = hex number 30 to 39, A to F
        //  finish.   <SEQDN>
        */
        private static void ErrorReceivedHandler(object sender, SerialErrorReceivedEventArgs e)
        {
            // Raised on a secondary thread, like DataReceived.
            System.Windows.MessageBox.Show("Serial Port Error " + e.EventType.ToString());

        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose(true) is the only caller shown and closes the port.
                serPort.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }


}
