/*
 * Drives an AT-command modem over a serial port to send, read and delete SMS messages in text
 * mode. OpenSerial creates the port and stores its name and settings so ResetSerial can reopen it;
 * the other methods talk through SendATCommand or ReadExisting on that port. Before reading or
 * deleting, the modem is woken by DesatoraModem, switched to text mode and probed by
 * DetectAndSetDeletionCapabilities, whose result in three fields decides how StripFirstSMS and
 * DeleteAllSMS delete messages. ATSentence separately runs scripted commands with expected replies
 * and retries on any SerialPort.
 */
using System;
using System.Threading;
using System.IO.Ports;
using System.Text;

namespace tools {
    public class Modem {
        /// <summary>
        /// How one message is deleted: use_ATpCMGD_X_0 sends AT+CMGD=index,flag and use_ATpCMGD_X
        /// sends AT+CMGD=index; unknown means detection has not run or failed.
        /// </summary>
        public enum SMS_DELETING_WAY {
            unknown,
            use_ATpCMGD_X_0,
            use_ATpCMGD_X,
        }

        private SMS_DELETING_WAY m_deletionWayOfSMSs = SMS_DELETING_WAY.unknown;
        public SMS_DELETING_WAY DeletionWay { get { return m_deletionWayOfSMSs; } }
        /// <summary>
        /// True when all stored messages can be deleted with one AT+CMGD=1,4; m_ATpCMGD_flag is the
        /// lowest delete flag the modem reported, sent as the second parameter.
        /// </summary>
        private bool m_ATpCMGD_1_4_supported = false;
        private string m_ATpCMGD_flag = "0"; 

        private SerialPort m_port = null;
        private string m_portName = String.Empty;
        private string m_portSettings = String.Empty;
        public SerialPort Port { get { return m_port;  } }

        ~Modem() { CloseSerial(); }
        /// <summary>
        /// Settings are "baud,parity,databits,stopbits"; "9600,E,7,2" gives 9600 baud, even parity,
        /// 7 data bits and two stop bits. Fields are parsed as baud, data bits, parity, stop bits,
        /// so a bad number keeps the defaults for itself and every field after it, and an unknown
        /// parity letter or stop-bit value keeps None or One. Returns null when the port cannot be
        /// created or opened.
        /// </summary>
        public SerialPort OpenSerial(string com, string settings) {
            try {
                // Upper-casing makes the parity letter case-insensitive; a null string ends up
                // with all defaults.
                settings = settings.ToUpper();
            }
            catch (Exception) { }
            bool fault = true;
            // Any earlier port is closed first, so the object holds at most one port.
            CloseSerial();

            //"115200,N,8,1"
            int baudRate = 115200;
            Parity parity = Parity.None;
            int dataBits = 8;
            StopBits stopBits = StopBits.One;

            try {
                string[] settingsN = settings.Split(',');
                if (settingsN.Length == 4) {
                    baudRate = Int32.Parse(settingsN[0]);
                    dataBits = Int32.Parse(settingsN[2]);

                    if (settingsN[1].Equals("N")) { parity = Parity.None; }
                    else if (settingsN[1].Equals("E")) { parity = Parity.Even; }
                    else if (settingsN[1].Equals("O")) { parity = Parity.Odd; }
                    else if (settingsN[1].Equals("M")) { parity = Parity.Mark; }
                    else if (settingsN[1].Equals("S")) { parity = Parity.Space; }

                    float stopBitsN = float.Parse(settingsN[3]);
                    if (stopBitsN == 1.0f) { stopBits = StopBits.One; }
                    else if (stopBitsN == 2.0f) { stopBits = StopBits.Two; }
                    else if (stopBitsN == 1.5f) { stopBits = StopBits.OnePointFive; }
                }
            }
            catch (System.ArgumentNullException) { }
            catch (System.ArgumentException) { }
            catch (System.FormatException) { }
            catch (System.OverflowException) { }
            catch (System.Exception) { }

            m_portName = com;
            m_portSettings = settings;
            try {
                this.m_port = new SerialPort(m_portName, baudRate, parity, dataBits, stopBits);
            }
            catch (System.IO.IOException) { }
            catch (System.Exception) { }

            if (this.m_port == null) return null;

            try {
                this.m_port.DtrEnable = true;
                this.m_port.RtsEnable = true;
                // LF then CR; WriteLine appends this when an ATSentence runs on this port.
                this.m_port.NewLine = "\n\r";
                this.m_port.Handshake = Handshake.None;
                this.m_port.WriteTimeout = 5000;
                this.m_port.ReadTimeout = 5000;
                this.m_port.Open();
                fault = false;
            }
            catch (System.IO.IOException) { fault = true; }
            catch (System.InvalidOperationException) { fault = true; }
            catch (System.ArgumentOutOfRangeException) { fault = true; }
            catch (System.ArgumentException) { fault = true; }
            catch (System.UnauthorizedAccessException) { fault = true; }
            catch (System.Exception) { fault = true; }
            finally
            {
                // CloseSerial clears m_port, so a failed open returns null below.
                if (fault == true) { CloseSerial(); }
            }

            return this.m_port;
        }
        /// <summary>
        /// Close errors are ignored and m_port is cleared either way, so later SendATCommand calls
        /// see no port and return empty strings.
        /// </summary>
        public void CloseSerial() {
            if (Port != null) {
                try {
                    if (Port.IsOpen) {
                        Port.Close();
                    }
                }
                catch (System.ArgumentNullException) { }
                catch (System.ArgumentException) { }
                catch (System.InvalidOperationException) { }
                catch (Exception) { }
                m_port = null;
            }
        }

        /// <summary>
        /// waitTime picks how the reply is read: positive sleeps that many milliseconds and reads
        /// once; 0 polls every 1000 ms and negative every -waitTime ms, appending until a poll
        /// finds nothing. With -200 and a reply arriving over 300 ms, reads at 200 and 400 ms
        /// collect it and the empty read at 600 ms ends the loop. Every failure returns an empty
        /// string.
        /// </summary>
        public string SendATCommand(string at, int waitTime) {
            try {
                if (Port == null || Port.IsOpen == false) return String.Empty;
            }
            catch (System.ArgumentException) { return String.Empty; }

            try {
                // Leftover input is dropped so the reply read afterwards belongs to this command.
                Port.DiscardInBuffer();
                // Ends with CR only, not the port's NewLine.
                Port.Write(at + "\r");
            }
            catch (System.InvalidOperationException) { return String.Empty; }
            catch (System.IO.IOException) { return String.Empty; }
            catch (System.ArgumentNullException) { return String.Empty; }
            catch (System.ArgumentOutOfRangeException) { return String.Empty; }
            catch (System.ArgumentException) { return String.Empty; }
            catch (Exception) { return String.Empty; }

            if (waitTime > 0)
            {
                // wait a bit and get the response
                try {
                    Thread.Sleep(waitTime);
                    string resp = ReadExisting(Port);
                    if (String.IsNullOrEmpty(resp)) return String.Empty;
                    return resp;
                }
                catch (System.InvalidOperationException) { return String.Empty; }
                catch (System.ArgumentOutOfRangeException) { return String.Empty; }
                catch (Exception)
                {
                    Syslog.Syslog.Send(Syslog.Facility.Kernel, Syslog.Level.Error, "ATSMS.SendATCommand() Error recibiendo datos de serial");
                    return String.Empty;
                }
            }

            if (waitTime == 0) { waitTime = 1000; }
            else { waitTime *= -1; }

            try
            {
                StringBuilder concat = new StringBuilder();
                while (true)
                {
                    Thread.Sleep(waitTime);
                    try
                    {
                        string str = ReadExisting(Port);
                        if (string.IsNullOrEmpty(str)) { break; }
                        concat.Append(str);
                    }
                    catch (Exception) { break; }
                }
                return concat.ToString();
            }
            catch (System.IO.IOException) { }
            catch (System.InvalidOperationException) { }
            catch (Exception) { }
            return String.Empty;
        }

        /// <summary>
        /// What has arrived, or an empty string at once when nothing has: Mono's ReadExisting
        /// waits ReadTimeout for data and then throws TimeoutException.
        /// </summary>
        static string ReadExisting(SerialPort port) {
            return port.BytesToRead > 0 ? port.ReadExisting() : String.Empty;
        }

        public string SetTextModeForSMS() {
            return SendATCommand("AT+CMGF=1", 100);
        }

        /// <summary>
        /// Up to three rounds of an empty line, "at" and "AT"; only the reply to the last "AT" is
        /// checked, and OK in any case counts as awake.
        /// </summary>
        public bool DesatoraModem() {
            string resp = string.Empty;
            for (int i = 0; i <= 2; i++) {
                resp = this.SendATCommand("", 200);
                resp = this.SendATCommand("at", 300);
                resp = this.SendATCommand("AT", 300);
                if (resp.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fails early if the modem does not answer, refuses text mode or no deletion method can be
        /// detected.
        /// </summary>
        public bool DeleteAllSMS() {
            string resp_modem = string.Empty;

            if (!this.DesatoraModem()) { return false; }

            resp_modem = this.SetTextModeForSMS();
            if (!resp_modem.Contains("OK")) { return false; }

            if (this.m_deletionWayOfSMSs == SMS_DELETING_WAY.unknown) {
                this.DetectAndSetDeletionCapabilities();
                if (this.m_deletionWayOfSMSs == SMS_DELETING_WAY.unknown) {
                    return false;
                }
            }

            // Each of up to two attempts sends AT+CMGD=1,4 and reads after 1 s, then polls once a
            // second up to 12 more times; OK returns true, ERROR moves on to the next attempt.
            if (this.m_ATpCMGD_1_4_supported) {
                for (int i = 0; i < 2; i++) {
                    int timeout_100x = 12;
                    resp_modem = this.SendATCommand("AT+CMGD=1,4", 1000);
                    while (timeout_100x > 0) {
                        if (resp_modem.Contains("OK")) { return true; }
                        if (resp_modem.Contains("ERROR")) { break; }
                        timeout_100x--;
                        try { Thread.Sleep(1000); } catch (Exception) { }
                        resp_modem = ReadExisting(Port);
                        if (resp_modem == null) { resp_modem = string.Empty; }
                    }
                }
                return false;
            }

            // Otherwise each listed message is deleted one by one: every StripFirstSMS call
            // deletes the first entry and shortens the listing, ending with an empty string, which
            // ends the loop.
            resp_modem = this.SendATCommand("AT+CMGL=\"ALL\"", 0);
            while (string.IsNullOrEmpty(resp_modem) == false) {
                this.StripFirstSMS(ref resp_modem);
            }
            return true;
        }

        /// <summary>
        /// Lists all messages, returns the first one's text starting at the quote after its index,
        /// and asks the modem to delete it; empty when none are listed, null when no deletion
        /// method can be detected. Detection runs only while the method is still unknown.
        /// </summary>
        public string GetFirtSMS() {
            if (this.m_deletionWayOfSMSs == SMS_DELETING_WAY.unknown) {
                this.DesatoraModem();
                this.SetTextModeForSMS();
                this.DetectAndSetDeletionCapabilities();
                if (this.m_deletionWayOfSMSs == SMS_DELETING_WAY.unknown) {
                    return null;
                }
            }

            string resp_modem = this.SendATCommand("AT+CMGL=\"ALL\"", 0);
            return this.StripFirstSMS(ref resp_modem);
        }

        /// <summary>
        /// Reopens with the stored name and settings and forgets the detected method; detection
        /// repeats only if the modem answers and accepts text mode, otherwise the next GetFirtSMS
        /// or DeleteAllSMS tries it.
        /// </summary>
        public void ResetSerial()
        {
            this.CloseSerial();
            this.OpenSerial(this.m_portName, this.m_portSettings);
            this.m_deletionWayOfSMSs = SMS_DELETING_WAY.unknown;
            if (this.DesatoraModem())
            {
                if (this.SetTextModeForSMS().IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    this.DetectAndSetDeletionCapabilities();
                }
            }
        }

        /// <summary>
        /// One scripted command: response is text the reply must contain (a leading ! requires its
        /// absence), interbytetime the pause in ms between written bytes, tries the retries after
        /// the first attempt, and timeout the read mode: positive sleeps then reads once, negative
        /// polls every -timeout ms until nothing new, 0 reads at once.
        /// </summary>
        public class ATSentence {
            public string command;
            public string response;
            public int interbytetime;
            public int timeout;
            public int tries;

            public ATSentence(string command, string response, int interbytetime, int timeout, int tries) {
                this.command = command;
                this.response = response;
                this.interbytetime = interbytetime;
                this.timeout = timeout;
                this.tries = tries;
            }

            /// <summary>
            /// Shared by all sentences for byte-by-byte writes; characters above 127 become '?'.
            /// </summary>
            static public ASCIIEncoding m_encoding = new ASCIIEncoding();

            /// <summary>
            /// Makes up to tries + 1 attempts, so tries 2 sends the command three times before
            /// failing. A write exception returns at once without retrying; only a reply that does
            /// not match moves on to the next attempt.
            /// </summary>
            private bool Execute(SerialPort port, out string presponse) {
                int i = 0;
                presponse = String.Empty;
                for (; i <= this.tries; i++) {
                    try {
                        port.DiscardInBuffer();

                        // With no pause the command goes out in one WriteLine ending with the
                        // port's NewLine; otherwise each byte is written with a pause and CR LF
                        // follows.
                        if (this.interbytetime == 0) { port.WriteLine(this.command); }
                        else {
                            byte[] data = ATSentence.m_encoding.GetBytes(this.command);
                            for (int j = 0; j < data.Length; j++) {
                                port.Write(data, j, 1);
                                Thread.Sleep(this.interbytetime);
                            }
                            data = new byte[2];
                            data[0] = (byte)'\r';
                            data[1] = (byte)'\n';
                            port.Write(data, 0, 2);
                        }
                    }
                    catch (System.TimeoutException) {
                        presponse = "TX->TimeoutException";
                        return false;
                    }
                    catch (System.IO.IOException) {
                        presponse = "TX->IOException";
                        return false;
                    }
                    catch (System.InvalidOperationException) {
                        presponse = "TX->InvalidOperationException";
                        return false;
                    }

                    StringBuilder strBld = new StringBuilder();
                    if (this.timeout > 0) {
                        try { Thread.Sleep(this.timeout); }
                        catch (Exception) {
                            presponse = "RX->InvalidOperationException(a)";
                            return false;
                        }

                        try { strBld.Append(ReadExisting(port)); }
                        catch (System.InvalidOperationException) {
                            presponse = "RX->InvalidOperationException(b)";
                            return false;
                        }
                    }
                    else if (this.timeout < 0) {
                        while (true) {
                            string str = string.Empty;

                            try { Thread.Sleep(this.timeout * -1); }
                            catch (Exception) {
                                presponse = "RX->InvalidOperationException(a)";
                                return false;
                            }

                            try { str = ReadExisting(port); }
                            catch (System.InvalidOperationException) {
                                presponse = "RX->InvalidOperationException(b)";
                                return false;
                            }

                            if (string.IsNullOrEmpty(str)) { break; }
                            strBld.Append(str); 
                        }
                    }
                    else {
                        try { strBld.Append(ReadExisting(port)); }
                        catch (System.InvalidOperationException) {
                            presponse = "RX->InvalidOperationException";
                            return false;
                        }
                    }

                    String resp = strBld.ToString();

                    // A leading ! turns the check into "must not contain": "!ERROR" passes for a
                    // reply of OK but fails for +CME ERROR. Matching is a case-insensitive
                    // substring search.
                    bool positiveAssertion = true;
                    String exptectedResponse = this.response;
                    if (exptectedResponse.Length > 0 && exptectedResponse[0] == '!') { exptectedResponse = exptectedResponse.Substring(1); positiveAssertion = false; }

                    // An empty reply passes only when an empty reply was expected, or when a
                    // non-empty text was required to be absent.
                    if (string.IsNullOrEmpty(resp)) {
                        if (positiveAssertion) {
                            if (string.IsNullOrEmpty(exptectedResponse)) return true;
                        }
                        else {
                            if (!string.IsNullOrEmpty(exptectedResponse)) return true;
                        }
                    }
                    else {
                        exptectedResponse = exptectedResponse.ToUpper();
                        resp = resp.ToUpper();
                        if (positiveAssertion) {
                            if (resp.Contains(exptectedResponse)) return true;
                        }
                        else {
                            if (resp.Contains(exptectedResponse) == false) return true;
                        }
                    }
                }

                // After the loop i equals tries + 1, the number of attempts made.
                presponse = "Falla despues de " + i + " intentos";
                return false;
            }

            /// <summary>
            /// Runs every sentence even after one fails, counting successes; response ends up with
            /// only the last sentence's message. True only when all succeeded, so an empty script
            /// returns true.
            /// </summary>
            static public bool ExecuteScript(SerialPort port, ATSentence[] script, out string response, out int executedSentences) {
                executedSentences = 0;
                response = string.Empty;

                foreach (ATSentence command in script) {
                    if (command.Execute(port, out response) == true) {
                        executedSentences++;
                    }
                }

                if (executedSentences != script.Length) return false;
                return true;
            }
        }

        /// <summary>
        /// Cuts the first +CMGL entry off a listing and deletes it. For "+CMGL: 3,"REC
        /// READ",...hello +CMGL: 4,...", the entry runs to the next +CMGL: (or to a line starting
        /// OK for the last one), modem_response keeps the rest from that +CMGL:, index 3 is read
        /// before the first ," and the returned text starts at that quote. With no +CMGL: or a null
        /// listing, modem_response is cleared and an empty string returned.
        /// </summary>
        private String StripFirstSMS(ref string modem_response) {
            try {
                int pos_1st_sms = modem_response.IndexOf("+CMGL:", StringComparison.OrdinalIgnoreCase);
                if (pos_1st_sms >= 0) {
                    modem_response = modem_response.Substring(pos_1st_sms + 6);
                    string this_string = string.Empty;

                    pos_1st_sms = modem_response.IndexOf("+CMGL:", StringComparison.OrdinalIgnoreCase);
                    if (pos_1st_sms < 0) {
                        pos_1st_sms = modem_response.IndexOf("\nOK", StringComparison.OrdinalIgnoreCase);
                        if (pos_1st_sms < 0) { pos_1st_sms = modem_response.IndexOf("\rOK", StringComparison.OrdinalIgnoreCase); }
                        if (pos_1st_sms < 0) { this_string = modem_response; } 
                        else { this_string = modem_response.Substring(0, pos_1st_sms); }
                        modem_response = string.Empty;
                    }
                    else {
                        this_string = modem_response.Substring(0, pos_1st_sms);
                        modem_response = modem_response.Substring(pos_1st_sms);
                    }

                    try {
                        pos_1st_sms = this_string.IndexOf(",\"");
                        // If no index can be read nothing is deleted and the entry is returned as
                        // cut, index included.
                        int index = Int32.Parse(this_string.Substring(0, pos_1st_sms).Trim());
                        this_string = this_string.Substring(pos_1st_sms + 1);
                        string str = string.Empty;

                        // Each deletion is tried at most twice, stopping at the first reply with a
                        // line starting OK; the outcome is not passed to the caller.
                        if (this.m_deletionWayOfSMSs == Modem.SMS_DELETING_WAY.use_ATpCMGD_X_0) {
                            for (int i = 0; i < 2; i++) {
                                str = this.SendATCommand("AT+CMGD=" + index + "," + this.m_ATpCMGD_flag, 350);
                                if (str.Contains("\nOK")) { break; }
                                if (str.Contains("\rOK")) { break; }
                            }
                        }
                        else {
                            for (int i = 0; i < 2; i++) {
                                str = this.SendATCommand("AT+CMGD=" + index, 350);
                                if (str.Contains("\nOK")) { break; }
                                if (str.Contains("\rOK")) { break; }
                            }
                        }
                    }
                    catch (System.ArgumentNullException) { }
                    catch (System.ArgumentException) { }
                    catch (System.FormatException) { }
                    catch (System.OverflowException) { }
                    catch (Exception) { }

                    return this_string;
                }
            }
            catch (Exception) { }

            modem_response = string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// Asks AT+CMGD=? and parses a reply such as +CMGD: (1-20),(0-4): after the first comma and
        /// the next (, the number before - becomes m_ATpCMGD_flag ("0"), an upper bound of 4 sets
        /// m_ATpCMGD_1_4_supported, and the method becomes use_ATpCMGD_X_0. A +CMGD: reply with no
        /// comma selects use_ATpCMGD_X; other missing parts leave unknown.
        /// </summary>
        public SMS_DELETING_WAY DetectAndSetDeletionCapabilities() {
            m_ATpCMGD_1_4_supported = false;
            this.m_deletionWayOfSMSs = SMS_DELETING_WAY.unknown;
            this.m_ATpCMGD_flag = "0";
            // AT+CMGD=?
            string resp_modem = this.SendATCommand("AT+CMGD=?", 500);
            // No reply at all leaves the method unknown.
            if (string.IsNullOrEmpty(resp_modem)) { return this.m_deletionWayOfSMSs; }

            int pos_cmgd = resp_modem.IndexOf("+CMGD:", StringComparison.OrdinalIgnoreCase);
            // Without +CMGD: the manufacturer reply to at+cgmi is checked for two names: one
            // selects indexed deletion with flag 0 plus bulk 1,4 deletion, the other plain indexed
            // deletion; any other answer leaves unknown.
            if (pos_cmgd < 0) {
                // desconocido el modem (puede que no soporte delete sms)
                resp_modem = this.SendATCommand("at+cgmi", 500);
                if (resp_modem.IndexOf("WAVECOM", StringComparison.OrdinalIgnoreCase) >= 0) {
                    this.m_ATpCMGD_1_4_supported = true;
                    this.m_deletionWayOfSMSs = SMS_DELETING_WAY.use_ATpCMGD_X_0;
                    this.m_ATpCMGD_flag = "0";
                }
                else if (resp_modem.IndexOf("SIMCOM_Ltd", StringComparison.OrdinalIgnoreCase) >= 0) {
                    this.m_deletionWayOfSMSs = SMS_DELETING_WAY.use_ATpCMGD_X;
                }
                return this.m_deletionWayOfSMSs;
            }

            try {
                pos_cmgd = resp_modem.IndexOf(",");
                if (pos_cmgd < 0) {
                    this.m_deletionWayOfSMSs = SMS_DELETING_WAY.use_ATpCMGD_X;
                    return this.m_deletionWayOfSMSs;
                }
                resp_modem = resp_modem.Substring(pos_cmgd + 1);

                pos_cmgd = resp_modem.IndexOf("(");
                if (pos_cmgd < 0) { return this.m_deletionWayOfSMSs; }
                resp_modem = resp_modem.Substring(pos_cmgd + 1);

                pos_cmgd = resp_modem.IndexOf("-");
                if (pos_cmgd < 0) { return this.m_deletionWayOfSMSs; }
                this.m_ATpCMGD_flag = resp_modem.Substring(0, pos_cmgd).Trim();
                resp_modem = resp_modem.Substring(pos_cmgd + 1);

                pos_cmgd = resp_modem.IndexOf(")");
                if (pos_cmgd < 0) { return this.m_deletionWayOfSMSs; }

                if (resp_modem.Substring(0, pos_cmgd).Trim().Equals("4")) { m_ATpCMGD_1_4_supported = true; }

                this.m_deletionWayOfSMSs = SMS_DELETING_WAY.use_ATpCMGD_X_0;
            }
            catch (Exception) { }

            return this.m_deletionWayOfSMSs;
        }

        /// <summary>
        /// The message is cut to 128 characters. After the &gt; prompt the text is written followed
        /// by Ctrl-Z (0x1a), which ends text-mode input, and CR LF. The reply is polled every 100
        /// ms for up to waitime ms (100 polls for the default 10000), returning true as soon as one
        /// read has OK followed by CR or LF.
        /// </summary>
        public bool SendSMS(string cel, string msg, int waitime = 10000) {
            if (msg.Length > 128) { msg = msg.Substring(0, 128); }

            if (!this.DesatoraModem()) { return false; }
            string resp = this.SetTextModeForSMS();
            if (resp.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0) { return false; }

            // Quotes and line breaks are stripped so the number cannot close the quoted parameter
            // or end the command early.
            if (cel != null) { cel = cel.Replace("\"", "").Replace("\r", "").Replace("\n", ""); }
            string cmd = "AT+CMGS=\"" + cel + "\",129";
            resp = this.SendATCommand(cmd, 50);
            // Without the > prompt the modem is not waiting for text, so nothing is written.
            if (resp.IndexOf(">") < 0) { return false; }

            try {
                this.Port.Write(msg);
                this.Port.Write(new byte[] { 0x1a, 0x0d, 0x0a }, 0, 3);

                StringBuilder strBld = new StringBuilder();
                for (int i__x100 = 0; i__x100 < waitime; i__x100 += 100) {
                    Thread.Sleep(100);
                    resp = ReadExisting(Port);
                    if (resp.Contains("OK\r") || resp.Contains("OK\n")) return true;
                    strBld.Append(resp);
                }

                // The first msg.Length + 3 characters, the written text plus its three terminator
                // bytes, are skipped before the final OK check.
                try { resp = strBld.ToString().Substring(msg.Length + 3); }
                catch (Exception) { resp = String.Empty; }
            }
            catch (System.ArgumentOutOfRangeException) { }
            catch (System.ArgumentNullException) { }
            catch (System.InvalidOperationException) { }
            catch (System.TimeoutException) { }
            catch (System.ArgumentException) { }
            catch (Exception) { }

            // Reached after the polls or an exception; after an exception resp holds whatever it
            // last held, such as the prompt reply or the last poll.
            if (resp.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0) { return false; }

            return true;
        }
    }
}
