/*
 * Holds a server's name, instance and version, and formats the name shown for it.
 */
using System;

namespace PRIVOVIO.DeLorme_MassImport
{
    class DeLorme_Databases
    {        
        public string ServerName {get; set;}
        public string InstanceName {get; set;}
        public string Version { get; set; }

        public string DisplayName {
            get
            {
                string nm = ServerName;
                // Example: ServerName DB01 with InstanceName INST gives DB01\INST; a blank or
                // whitespace instance gives DB01 alone.
                if (!string.IsNullOrWhiteSpace(InstanceName)) { nm = ServerName + "\\" + InstanceName; }
                return nm;
            }            
        }

    }
}
