/*
 * Drives Modem and SMServices against GsmModem from Stubs, which answers AT commands on the port
 * named by PortName. GsmModem records sent messages in Sent, keeps received ones in Stored, and
 * lets a test set its deletion-test answer and manufacturer. Each test opens the port through
 * OpenSerial with a "baud,parity,data bits,stop bits" string and closes it at the end. The tests
 * cover port settings, SMS send, read and delete, choosing a deletion command, running AT scripts,
 * and the background service.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Stubs;
using Xunit;

namespace tools.Tests
{
    /// <summary>
    /// Runs against the stand-in modem in stubs/; the test process needs ptyshim.so preloaded
    /// (test.sh does it).
    /// </summary>
    public class ModemTests
    {
        [Fact]
        public void OpenSerial_settings_and_missing_port()
        {
            using (GsmModem gsm = new GsmModem())
            {
                Modem modem = new Modem();
                // A lowercase parity letter works: "e" gives Even, with 7 data bits and two stop
                // bits.
                SerialPort port = modem.OpenSerial(gsm.PortName, "9600,e,7,2");
                Assert.NotNull(port);
                Assert.Equal(9600, port.BaudRate);
                Assert.Equal(Parity.Even, port.Parity);
                Assert.Equal(StopBits.Two, port.StopBits);
                Assert.True(modem.DesatoraModem());

                // A baud value that is not a number falls back to 115200.
                port = modem.OpenSerial(gsm.PortName, "fast,N,8,1");
                Assert.Equal(115200, port.BaudRate);
                Assert.Equal(8, port.DataBits);
                modem.CloseSerial();
            }
            // A device that does not exist gives null instead of an exception.
            Assert.Null(new Modem().OpenSerial("/dev/no-such-modem", "115200,N,8,1"));
        }

        [Fact]
        public void Sends_reads_and_deletes_sms()
        {
            using (GsmModem gsm = new GsmModem())
            {
                Modem modem = new Modem();
                modem.OpenSerial(gsm.PortName, "115200,N,8,1");

                string text = new string('x', 130);
                // The number is passed in quotes but is recorded without them. The 130-character
                // text arrives cut to 128 characters.
                Assert.True(modem.SendSMS("\"5550001111\"", text));
                Assert.Equal("5550001111", gsm.Sent[0].Number);
                Assert.Equal(new string('x', 128), gsm.Sent[0].Text);

                gsm.Receive("+5215551234567", "primero");
                gsm.Receive("+5215557654321", "segundo");
                // Reading the first message also sets DeletionWay and deletes that message,
                // leaving one stored.
                string first = modem.GetFirtSMS();
                Assert.Equal(Modem.SMS_DELETING_WAY.use_ATpCMGD_X_0, modem.DeletionWay);
                // The result holds the quoted sender and the text.
                Assert.Contains("\"+5215551234567\"", first);
                Assert.Contains("primero", first);
                Assert.Single(gsm.Stored);

                Assert.True(modem.DeleteAllSMS());
                Assert.Empty(gsm.Stored);
                // With nothing stored and a known deletion way, GetFirtSMS returns an empty
                // string.
                Assert.Equal("", modem.GetFirtSMS());

                modem.ResetSerial();
                // ResetSerial keeps the deletion way already found.
                Assert.Equal(Modem.SMS_DELETING_WAY.use_ATpCMGD_X_0, modem.DeletionWay);
                modem.CloseSerial();
            }
        }

        [Fact]
        public void Detects_deletion_way_from_answer_or_maker()
        {
            using (GsmModem gsm = new GsmModem())
            {
                Modem modem = new Modem();
                modem.OpenSerial(gsm.PortName, "115200,N,8,1");
                // A range answer to the deletion test selects use_ATpCMGD_X.
                gsm.DeleteTestAnswer = "+CMGD: (1-20)";
                Assert.Equal(Modem.SMS_DELETING_WAY.use_ATpCMGD_X, modem.DetectAndSetDeletionCapabilities());

                gsm.DeleteTestAnswer = null;
                // With no test answer, the choice falls back to the manufacturer: SIMCOM_Ltd gives
                // use_ATpCMGD_X and an unknown maker gives unknown.
                gsm.Manufacturer = "SIMCOM_Ltd";
                Assert.Equal(Modem.SMS_DELETING_WAY.use_ATpCMGD_X, modem.DetectAndSetDeletionCapabilities());
                gsm.Manufacturer = "Nobody";
                Assert.Equal(Modem.SMS_DELETING_WAY.unknown, modem.DetectAndSetDeletionCapabilities());
                // With an unknown deletion way, GetFirtSMS returns null, not the empty string seen
                // earlier.
                Assert.Null(modem.GetFirtSMS());

                // Without AT+CMGD=1,4 every listed message is deleted by its index.
                gsm.Manufacturer = "SIMCOM_Ltd";
                // Detection runs again so DeleteAllSMS has a deletion way to use.
                modem.DetectAndSetDeletionCapabilities();
                gsm.Receive("5550002222", "uno");
                gsm.Receive("5550003333", "dos");
                Assert.True(modem.DeleteAllSMS());
                Assert.Empty(gsm.Stored);
                modem.CloseSerial();
            }
        }

        [Fact]
        public void ExecuteScript_with_expected_and_refused_answers()
        {
            using (GsmModem gsm = new GsmModem())
            {
                Modem modem = new Modem();
                SerialPort port = modem.OpenSerial(gsm.PortName, "115200,N,8,1");
                // Each sentence is a command, an expected answer and three numbers. "!OK" accepts
                // any answer without OK, and an empty expectation accepts any answer.
                Modem.ATSentence[] script =
                {
                    new Modem.ATSentence("AT", "OK", 0, 200, 0),
                    new Modem.ATSentence("AT+CGMI", "stand-in", 5, -200, 1),
                    new Modem.ATSentence("AT+NOPE", "!OK", 0, 200, 0),
                    new Modem.ATSentence("AT", "", 0, 200, 0),
                };
                string response;
                int executed;
                // All four sentences pass, so executed is 4.
                Assert.True(Modem.ATSentence.ExecuteScript(port, script, out response, out executed));
                Assert.Equal(4, executed);

                // The refused sentence, with last argument 1, is tried twice before the script
                // fails.
                Assert.False(Modem.ATSentence.ExecuteScript(port, new[] { new Modem.ATSentence("AT", "!OK", 0, 200, 1) }, out response, out executed));
                // Nothing completed, and response carries the failure text instead of a modem
                // answer.
                Assert.Equal(0, executed);
                Assert.Equal("Falla despues de 2 intentos", response);
                modem.CloseSerial();
            }
        }

        [Fact]
        public void SMServices_hands_over_received_and_sends_queued()
        {
            using (GsmModem gsm = new GsmModem())
            {
                List<SMServices.SMS> got = new List<SMServices.SMS>();
                object gotCb = null;
                // The callback gets each received SMS along with the context object passed last,
                // here "ctx".
                SMServices service = new SMServices(gsm.PortName, "115200,N,8,1", (sms, cb) => { lock (got) got.Add(sms); gotCb = cb; }, "ctx");
                // One listing: a national-format sender before a '+' one.
                gsm.Receive("5550001111", "primero");
                gsm.Receive("+5215551234567", "hola");
                // A sender the modem's phone book names.
                gsm.Receive("5550002222", "con nombre");
                // Gives the third stored message a phone-book name; its sender must still come
                // through as a number.
                lock (gsm.Stored) gsm.Stored[2].Name = "Juan";
                // Start begins background work, and SendSMS queues an outgoing message for it.
                service.Start();
                service.SendSMS("5550009999", "adios");

                Assert.True(Wait.Until(() => { lock (got) return got.Count == 3; }, 30));
                Assert.Equal("5550001111", got[0].cellnumber);
                Assert.Equal("primero", got[0].content);
                // The '+' sender comes through as 5551234567, without its +521 prefix.
                Assert.Equal("5551234567", got[1].cellnumber);
                Assert.Equal("hola", got[1].content);
                Assert.Equal("5550002222", got[2].cellnumber);
                Assert.Equal("con nombre", got[2].content);
                Assert.Equal("ctx", gotCb);
                Assert.True(Wait.Until(() => { lock (gsm.Sent) return gsm.Sent.Exists(s => s.Number == "5550009999" && s.Text == "adios"); }, 30));
                // Every handed-over message is removed from the modem.
                Assert.True(Wait.Until(() => { lock (gsm.Stored) return gsm.Stored.Count == 0; }, 30));

                // Delete runs on its own thread so that Join's 30-second limit turns a hang into a
                // failure.
                Thread stopper = new Thread(service.Delete);
                stopper.Start();
                Assert.True(stopper.Join(30000));
            }
        }
    }
}
