using System;
using System.Collections;
using System.IO;

namespace LorlaVik.MTTransporter
{
    /// <summary>
    /// This class holds all settings read from the ini file.  If there is no file or a failure in parsing, it uses the defaults.
    /// </summary>
    public class Settings
    {
        private String m_SOAPServerBindingAddress;
        private int m_SOAPServerBindingPort;
        private int m_EngineCallbackTimeout;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Settings));

        public Settings()
        {
            RestoreDefaults();
        }

        // Property accessors
        public String SOAPBindingAddress { get { return m_SOAPServerBindingAddress; } }
        public int SOAPBindingPort { get { return m_SOAPServerBindingPort; } }
        public int EngineCallbackTimeout { get { return m_EngineCallbackTimeout; } }

        /// <summary>
        /// Returns false if reading or parsing throws, in which case the defaults are restored.
        /// </summary>
        public bool LoadSettings()
        {
            bool bRet = false;

            log.Debug("LoadSettings");

            try
            {
                RestoreDefaults();

                String path = Globals.GetApplicationPath();

                // The file must sit in the application directory; if it is missing, the defaults
                // are used and true is returned.
                path += "\\mtTransporter.ini";
                if (!File.Exists(path))
                {
                    log.Info("LoadSettings: No .ini configuration...using default");
                }
                else
                {
                    log.Debug("LoadSettings: Parsing configuration from: " + path);

                    // Collect all properties into a hashtable
                    Hashtable h = new Hashtable();
                    using StreamReader reader = new StreamReader(path);
                    string line = null;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length > 0)
                        {
                            // Keys and values are upper-cased, so the file is case-insensitive,
                            // but values such as addresses also come back in upper case.
                            line = line.Trim().ToUpper();
                            log.Debug("   " + line);
                            if (!line.StartsWith(";") && !line.StartsWith("#"))
                            {
                                // Splits only at the first '=', so values may contain '='. Spaces
                                // around the '=' are trimmed, so "KEY = 1" is stored as "KEY".
                                string[] components = line.Split(new char[] { '=' }, 2);
                                if (components.Length > 1)
                                {
                                    log.Debug("     adding " + components[0] + " : " + components[1]);
                                    // A duplicate key makes Hashtable.Add throw, which abandons
                                    // the rest of the load.
                                    h.Add(components[0].Trim(), components[1].Trim());
                                }
                            }
                        }
                    }
                    // If an exception occurs while reading, the using declaration closes the file.
                    reader.Close();

                    // Apply relevant properties from hashtable
                    String strVal;

                    strVal = (String)h["TRANSPORTER_SOAP_ADDRESS"];
                    if (strVal != null)
                    {
                        log.Debug("LoadSettings: Setting Transporter SOAP binding address to: " + strVal);
                        string[] splitVal = strVal.Split(':');
                        if (splitVal.Length > 1)
                        {
                            m_SOAPServerBindingAddress = splitVal[0];
                            m_SOAPServerBindingPort = Int32.Parse(splitVal[1]);
                        }
                        else
                        {
                            log.Error("LoadSettings: Invalid value for TRANSPORTER_SOAP_ADDRESS: " + strVal);
                        }
                    }

                    strVal = (String)h["ENGINE_CALLBACK_TIMEOUT"];
                    if (strVal != null)
                    {
                        log.Debug("LoadSettings: Setting engine callback timeout to: " + strVal);
                        // Parsed as Int16, so values above 32767 throw. The value is in seconds
                        // and is later multiplied by 1000 for the waits.
                        m_EngineCallbackTimeout = Int16.Parse(strVal);
                    }
                }

                bRet = true;
            }
            catch (Exception ex)
            {
                log.Error("LoadSettings caught exception, using default:" + ex.Message);
                RestoreDefaults();
            }

            return bRet;
        }

        private void RestoreDefaults()
        {
            // Defaults: loopback on port 8002, with a 30 second engine timeout.
            m_SOAPServerBindingAddress = "127.0.0.1";
            m_SOAPServerBindingPort = 8002;
            m_EngineCallbackTimeout = 30;
        }
    }
}
