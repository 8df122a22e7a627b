/*
 * Appends log lines to a file through one shared, lazily created instance, and writes nothing
 * until Filename is set.
 */
using System;
using System.IO;

namespace EasyModbus
{
    public sealed class StoreLogData
    {
        /// <summary>
        /// Volatile so a thread reading outside the lock sees the fully constructed instance.
        /// </summary>
        private static volatile StoreLogData instance;
        private static object syncObject = new object();

        private String filename = null;

        private StoreLogData() {}

        // Store Logdata
        public static StoreLogData Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncObject)
                    {
                        // Rechecked under the lock so two threads that both passed the outer check
                        // don't create two instances.
                        if (instance == null)
                            instance = new StoreLogData();
                    }
                }

                return instance;
            }
        }

        public void Store(string message)
        {
            if (filename == null)
                return;

            // Opens in append mode and disposes after each line, so every call reopens the file.
            using (StreamWriter outputFile = new StreamWriter(Filename, true))
            {
                outputFile.WriteLine(message);
            }
        }


        public void Store(string message, DateTime timestamp)
        {
            // Any exception from opening or writing is caught here and does not reach the caller.
            try
            {
                
                using (StreamWriter outputFile = new StreamWriter(Filename, true))
                {
                    outputFile.WriteLine(timestamp.ToString("dd.MM.yyyy H:mm:ss.ff ") + message);
                }
            }
            catch (Exception e)
            {
                
                e.ToString();
            }
        }

        public String Filename
        {
            get
            {
                return filename;
            }
            set
            {
                filename = value;
            }
        }
    }
}
