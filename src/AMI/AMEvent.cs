/*
 * Turns one text block of colon-separated lines into an AMEvent. The first accepted line must be
 * an Event header whose value is a Name member, and each later key-value line is stored under its
 * key. Extension then picks the field that holds the extension for the event's kind and reduces it
 * to a number with GetExtension. ToString writes the name and the stored pairs back out as
 * CRLF-terminated lines.
 */
using System;
using System.Collections;
using System.Web;
using System.Text;
using Syslog;
namespace AMI
{
    public class AMEvent : Hashtable
    {
        /// <summary>
        /// parse matches the Event value against these member names with Enum.Parse, which is
        /// case-sensitive, so an Event value not listed here makes parse return null.
        /// </summary>
        public enum Name { Alarm, AlarmClear, PeerStatus, ExtensionStatus, PeerEntry, PeerlistComplete, Dial, Link, Unlink, Hangup, Newstate, Newexten, Newchannel }
        public Name name;

        public long Extension
        {
            get
            {
                // Kinds not handled here give 0, and so do ExtensionStatus and PeerEntry values
                // that int.Parse rejects. Channel-style fields go through GetExtension instead,
                // which gives -1 when it cannot parse.
                switch (name)
                {
                    // For Link the extension is read from Channel1, not from Channel.
                    case Name.Link:
                        return GetExtension((string)this["Channel1"]);                        
                    case Name.Newstate:
                        return GetExtension((string)this["Channel"]);
                    case Name.ExtensionStatus:
                        try
                        {
                            return int.Parse((string)this["Exten"]);
                        }
                        catch (Exception) { }
                        break;
                    case Name.PeerStatus:
                        return GetExtension((string)this["Peer"]);
                    case Name.PeerEntry:
                        try
                        {
                            return int.Parse((string)this["ObjectName"]);
                        }
                        catch (Exception) { }
                        break;
                    case Name.Hangup:
                        return GetExtension((string)this["Channel"]);
                }
                return 0;
            }
        }

        /// <summary>
        /// Drops everything up to the last '/', then cuts at the first '@', or at the first '-' if
        /// there is no '@', and parses the rest. For example "SIP/201-0000a1b2" becomes
        /// "201-0000a1b2", then "201", giving 201, and "IAX2/300@ctx" gives 300.
        /// </summary>
        public static long GetExtension(string paramValue)
        {
            if (!string.IsNullOrEmpty(paramValue))
            {
                try
                {
                    int posi;
                    while ((posi = paramValue.IndexOf("/")) >= 0)
                    {
                        paramValue = paramValue.Substring(posi+1);
                    }
                    posi = paramValue.IndexOf("@");
                    if (posi < 0)
                        posi = paramValue.IndexOf("-");
                    // A separator at index 0 is not cut, so "-5" parses as -5, while "@5" stays
                    // whole and fails to parse.
                    if (posi > 0)
                    {
                        paramValue = paramValue.Substring(0, posi);
                    }
                    try
                    {
                        return long.Parse(paramValue);
                    }
                    catch (Exception) { }
                }
                catch (Exception) { }
            }
            // Null, empty and non-numeric input all end here with -1.
            return -1;
        }

        public static AMEvent parse(string pdu)
        {
            try
            {
                AMEvent retValue = new AMEvent();
                string[] lines;

                // Quitar los CRLF...
                pdu = pdu.Replace("\r\n", "|");

                lines = pdu.Split('|');

                int counter = 0;
                foreach (string line in lines)
                {
                    string[] headElement = line.Split(':');
                    // Only lines with exactly one colon are used. A value such as "12:30:00" has
                    // more than one colon, so its whole line is skipped, and a skipped line does
                    // not advance counter.
                    if (headElement.Length == 2)
                    {
                        string param = headElement[0].Trim();
                        string paramValue = headElement[1].Trim();

                        // The first accepted line decides the result. If it is an Event with a
                        // known name, that name goes into name and is not stored in the table; any
                        // other first line gives null.
                        if (counter++ == 0)
                        {
                            if (param.Equals("Event"))
                            {
                                try
                                {
                                    retValue.name = (Name)Enum.Parse(typeof(Name), paramValue);
                                    continue;
                                }
                                catch (ArgumentNullException) { return null; }
                                catch (ArgumentException) { return null; }
                            }
                            else
                            {
                                // No es un evento, es un error...
                                return null;
                            }
                        }
                        // If a key appears again later, its last value replaces the earlier one.
                        retValue[param] = paramValue;
                    }
                }
                return retValue;
            }
            catch (Exception)
            {
                return null;
            }
        }//parse

        public override string ToString()
        {
            StringBuilder retValue = new StringBuilder();

            retValue.Append("Evento " + name + "\r\n");

            // Pairs come out in Hashtable order, not in the order of the parsed lines.
            foreach (string key in this.Keys)
            {
                retValue.Append(key + ": " + (string)this[key] +"\r\n");
            }
            return retValue.ToString();
        }//Tostring

    }//AMI Event
}
