using System;
using System.Text;
using System.IO;
using System.Threading;

using Syslog;

namespace tools
{
    /* Established comunication with a DB at startup, and provide DB connections in an safe thread manner*/
    public class Sql
    {
        //---------------------------------------------------------------------------------
        // see https://referencesource.microsoft.com/#mscorlib/system/text/encoding.cs
        private static System.Text.Encoding GetFileEncoding(string srcFile)
        {
            // *** Use Default of Encoding.Default (Ansi CodePage)
            System.Text.Encoding enc = System.Text.Encoding.Default;

            // *** Detect byte order mark if any - otherwise assume default
            byte[] buffer = new byte[5];
            // Only the first bytes are read; a file shorter than 5 bytes leaves the rest zero.
            // Without a known byte order mark the ANSI default is used.
            FileStream file = new FileStream(srcFile, FileMode.Open);
            file.Read(buffer, 0, 5);
            file.Close();

            if (buffer[0] == 0xef && buffer[1] == 0xbb && buffer[2] == 0xbf)
                enc = Encoding.UTF8;
            else if (buffer[0] == 0xfe && buffer[1] == 0xff)
                enc = Encoding.Unicode;
            else if (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0xfe && buffer[3] == 0xff)
                enc = Encoding.UTF32;
            else if (buffer[0] == 0x2b && buffer[1] == 0x2f && buffer[2] == 0x76)
                enc = Encoding.UTF7;
            else if (buffer[0] == 0xfe && buffer[1] == 0xff)
                enc = Encoding.GetEncoding(1201); // utf16bigUnspecified
            else if (buffer[0] == 0xfF && buffer[1] == 0xfe)
                enc = Encoding.GetEncoding(1200);// utf16Unspecified

            return enc;
        }
        // desde una sentencia al final de la sql sera parte de la siguiente sentencia
        // todos los ; delimitan
        // las lineas que comienzan con -- se ignoran
        public static void ExecuteSQLSentencesFromFile(String m_fileName)
        {

            // One connection serves every statement of the file.
            DBConnection connection = new DBConnection();

            StreamReader file = null;

            // me fijo su encoding porque en el editor de scp aparece como que es ANSI
            try
            {
                System.Text.Encoding encoding = GetFileEncoding(m_fileName);

                file = new StreamReader(m_fileName, encoding);
                System.Threading.Thread.Sleep(3000);
            }
            catch (Exception e)
            {
                Syslog.Syslog.Send(Facility.Kernel, Level.Information, "sql: error leyendo " + m_fileName + " " + e.Message);
            }

            if (file == null) { return; }

            Boolean eof = false;
            int rowsCount = 0;
            // A statement ends at a line ending with ';'. A ';' inside a line does not split, and
            // a "--" comment after code stays part of the statement. Blank lines and lines
            // starting with "--" are skipped.
            while (eof == false)
            {
                StringBuilder sentence = new StringBuilder();

                String sentenceFlat = string.Empty;

                while (true)
                {
                    String line = String.Empty;

                    try
                    {
                        line = file.ReadLine();
                    }
                    catch (Exception)
                    {
                        eof = true;
                        break;
                    }

                    if (line == null)
                    {
                        eof = true;
                        break;
                    }

                    rowsCount++;

                    // Tabs become spaces before trimming, so tab-indented comment lines are also
                    // recognised.
                    line = line.Replace('\t', ' ');
                    line = line.Trim();

                    if (line.Length == 0) { continue; } // linea valida pero vacia
                    if (line.StartsWith("--")) { continue; } // linea valida pero comentada
                    sentence.AppendLine(line);
                 

                    if (line.EndsWith(";")) { break; } 
                }

                sentenceFlat = sentence.ToString();
                // Nothing after the last ';' is left to run.
                if (sentenceFlat.Length == 0) { continue; }
                try
                {
                    System.Threading.Thread.Sleep(100);
                    // The statement is sent with its line breaks and final ';'. A result of -1 and
                    // exceptions are only logged, and the next statement still runs.
                    if (connection.ExecuteNonQuery(sentenceFlat) == -1)
                    {
                      
                        Syslog.Syslog.Send(Facility.Kernel, Level.Information, "sql: error ejecutanto " + sentenceFlat);
                    }
                    
                }
                catch (Exception e)
                {
                    Syslog.Syslog.Send(Facility.Kernel, Level.Information, "sql: error ejecutanto " + sentenceFlat + " " + e.Message);
                }
            }
            file.Close();
        }
        /* Execute all the SQL sentences grouped in a directory */
        public static void ExecuteSQLSentences(String path )
        {
            // Depth first: subdirectories before the files of a folder, each sorted by name
            // ignoring case, so name prefixes set the order in which scripts run.
            String[] subdirs = Directory.GetDirectories(path);
            Array.Sort(subdirs, StringComparer.OrdinalIgnoreCase);
            foreach (String s in subdirs)
            {
                ExecuteSQLSentences(s);
            }

            String[] files = Directory.GetFiles(path);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (String file in files)
            {
                ExecuteSQLSentencesFromFile(file);
            }
            
        }
    }


    
}
