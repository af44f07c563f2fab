/*
 * Gives the csv converter line-at-a-time access to one file. InitExchange opens a single
 * FileStream for reading or for writing, never both. RetrieveData and SendData wrap it on first
 * use in a reader or writer built with Encoding, and CloseExchange disposes the wrappers and the
 * stream. Encoding must be set before the first read or write, since a later change does not reach
 * a wrapper already made.
 */
using System;
using System.IO;
using System.Text;

using Alnotor.Data;

namespace Alnotor.MobileSMARTS
{
    public class CsvDataProvider : FileBasedDataProviderBase
    {
        public CsvDataProvider()
        {
            Id = "csv";
            // UTF-8 unless the owner sets another; CsvConverter sets its own right after
            // construction.
            Encoding = Encoding.UTF8;
        }

        public Encoding Encoding { get; set; }

        public override bool InitExchange(string initializationString, ExchangeDirection direction)
        {
            base.InitExchange(initializationString, direction);
            if (IsInited)
            {
                // Both directions at once are refused and reported as not initialised.
                if (direction != ExchangeDirection.Both)
                {
                    // Writing uses FileMode.Create, so an existing file is overwritten. Reading asks
                    // for read access only, so a read-only file, or one another program holds open
                    // for reading, can still be read.
                    var fileMode = (direction == ExchangeDirection.From) ? FileMode.Open : FileMode.Create;
                    var fileAccess = (direction == ExchangeDirection.From) ? FileAccess.Read : FileAccess.Write;
                    try
                    {
                        // A failure to open is logged and returned as false, not thrown.
                        fileStream = new FileStream(Filename, fileMode, fileAccess);
                    }
                    catch (Exception ex)
                    {
                        IsInited = false;
                        Log.Write("CsvDataProvider::InitExchange failed", ex);
                    }
                }
                else
                {
                    IsInited = false;
                }
            }
            return IsInited;
        }

        public override void CloseExchange()
        {
            base.CloseExchange();
            // The writer is disposed before the stream so its buffered lines reach the file.
            if (reader != null)
            {
                reader.Dispose();
                reader = null;
            }
            if (writer != null)
            {
                writer.Dispose();
                writer = null;
            }
            if (fileStream != null)
            {
                fileStream.Dispose();
                fileStream = null;
            }
        }

        private FileStream fileStream;
        private StreamReader reader;
        private StreamWriter writer;

        public override object RetrieveData(params object[] parameters)
        {
            try
            {
                if (reader == null)
                    reader = new StreamReader(fileStream, Encoding);
                string line = null;
                // The null returned at end of file is what tells the converter the source is
                // finished.
                if ((line = reader.ReadLine()) != null)
                    return line;
            }
            catch (Exception ex)
            {
                // A read error is logged and passed on, so callers do not take it for the end of
                // the file.
                Log.Write("CsvDataProvider::RetrieveData failed", ex);
                throw;
            }
            return null;
        }

        public override bool SendData(object value, params object[] parameters)
        {
            bool result = false;
            try
            {
                if (writer == null)
                    writer = new StreamWriter(fileStream, Encoding);

                string s = value as string;
                // Null or empty values are not written and return false, so a blank line cannot be
                // sent through here.
                if (!string.IsNullOrEmpty(s))
                {
                    writer.WriteLine(s);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Write errors are logged and returned as false.
                Log.Write("CsvDataProvider::SendData failed", ex);
            }
            return result;
        }
    }
}
