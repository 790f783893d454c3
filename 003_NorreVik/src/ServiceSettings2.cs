using System;
using System.Collections.Generic;

namespace NorreVik
{
    internal class ServiceSettings2
    {
        private string serverName;
        private string databaseName;
        private string userName;
        private int timeout;
        private Dictionary<string, string> options;
        private bool enabled;

        internal string ServerName
        {
            get
            {
                return serverName;
            }
            set
            {
                serverName = value;
            }
        }

        internal string DatabaseName
        {
            get
            {
                return databaseName;
            }
            set
            {
                databaseName = value;
            }
        }

        internal string UserName
        {
            get
            {
                return userName;
            }
            set
            {
                userName = value;
            }
        }

        internal int Timeout
        {
            get
            {
                return timeout;
            }
            set
            {
                timeout = value;
            }
        }

        internal Dictionary<string, string> Options
        {
            get
            {
                return options;
            }
            set
            {
                options = value;
            }
        }

        internal bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
            }
        }

        public ServiceSettings2()
        {
        }
    }
}
