/*
 * Registration message carrying the host name, machine ID and two control tokens. Its constructor
 * sets the type name and a generated ID, and fields left null are omitted from its JSON.
 */
using System.Management;
using Newtonsoft.Json;
using System.ServiceProcess;
namespace DeviceReporter
{
    public class registerServiceMsg:baseMessage
    {
        public string hostName;
        public string machineID;
        public string fileCtrlToken;
        public string envCtrlToken;
        public registerServiceMsg():base("registerServiceMsg",null)
        {

        }

    }
}
