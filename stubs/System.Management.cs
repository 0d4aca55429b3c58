// Stand-in for WMI (System.Management), which Mono does not implement. It holds only the members
// that the Mandelbrot constructor calls and answers Win32_Processor from this machine's CPU topology
// in /sys/devices/system/cpu: one object per physical package, with its count of physical cores.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementObjectSearcher
    {
        readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public IEnumerable<ManagementBaseObject> Get()
        {
            if (!_query.EndsWith("Win32_Processor", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(_query);
            string Read(string cpu, string name) => File.ReadAllText(Path.Combine(cpu, "topology", name)).Trim();
            return Directory.GetDirectories("/sys/devices/system/cpu", "cpu*")
                .Where(cpu => Directory.Exists(Path.Combine(cpu, "topology")))
                .GroupBy(cpu => Read(cpu, "physical_package_id"))
                .Select(package => new ManagementBaseObject(new Dictionary<string, object>
                {
                    { "NumberOfCores", (uint)package.Select(cpu => Read(cpu, "core_id")).Distinct().Count() }
                }))
                .ToList();
        }
    }
}
