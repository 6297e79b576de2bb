// Stand-in for powershell.exe: answers "(gwmi -Class C -Namespace N [| Where-Object ...]).Prop" and its Get-WmiObject form from the STUB_HOST machine.
using System;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace WindowsHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var command = string.Join(" ", args.SkipWhile(a => !a.Equals("-Command", StringComparison.OrdinalIgnoreCase)).Skip(1)).Replace('\u00A0', ' ');
            var query = Regex.Match(command, @"^\((?:gwmi|Get-WmiObject)\s+([^|]*?)(?:\|\s*Where-Object\s+(.*))?\)\.(\w+)$", RegexOptions.IgnoreCase);
            var className = Regex.Match(query.Groups[1].Value, @"-Class\s+(\S+)", RegexOptions.IgnoreCase);
            var nameSpace = Regex.Match(query.Groups[1].Value, @"-Namespace\s+(\S+)", RegexOptions.IgnoreCase);
            // Any command other than a single gwmi property query fails here with exit code 1 and
            // no other output, whereas powershell.exe runs any script.
            if (!query.Success || !className.Success || !nameSpace.Success)
            {
                Console.Error.WriteLine("The stand-in powershell.exe does not understand: " + command);
                return 1;
            }
            // Each "Prop -eq 'value'" or "$_.Prop -eq 'value'" of the filter must hold.
            var conditions = Regex.Matches(query.Groups[2].Value, @"(?:\$_\.)?(\w+)\s+-eq\s+'([^']*)'").Cast<Match>().ToList();
            using (var searcher = new ManagementObjectSearcher(new ManagementScope(nameSpace.Groups[1].Value), new SelectQuery("SELECT * FROM " + className.Groups[1].Value)))
            {
                foreach (ManagementBaseObject instance in searcher.Get())
                {
                    if (conditions.All(c => string.Equals(instance[c.Groups[1].Value]?.ToString(), c.Groups[2].Value, StringComparison.OrdinalIgnoreCase)))
                    {
                        Console.WriteLine(instance[query.Groups[3].Value]);
                    }
                }
            }
            return 0;
        }
    }
}
