/*
 * Groups the system scan data: the logged-on user, OS details, the machine, and lists of CPU, RAM
 * and drive entries.
 */
using System.Collections.Generic;
using PCReporter.Services.Scanner.Entities.System;

namespace PCReporter.Services.Scanner.Entities
{
    public class SystemProperty
    {
        public string loggedUser;
        public OSInfo osInfo;
        public Machine machine;
        public List<CPU> cpu;
        public List<RAM> ram;
        public List<Drive> drive;
    }
}
