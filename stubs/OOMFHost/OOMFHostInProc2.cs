// STAND-IN: this is not the OOMF equation-oriented engine, which cannot be had here. It is a plain
// replacement that lets the library's code run: it keeps a list of variables per simulation, runs
// the script statements the library writes, reads and writes simulation and variable files, and
// holds no model equations, so no solve changes a value and an output nobody set is unknown to it.
// Every call returns 0 on success and 1 on failure.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace BelneLia.Artemis.Infrastructure.RuntimeSystem
{
    public unsafe struct OOMFHostInProc2
    {
        private class Variable
        {
            public string Name;
            public double Value;
            public string Units = "";
            public string Spec = "FREE";
            public double Lower = double.NegativeInfinity;
            public double Upper = double.PositiveInfinity;
        }

        private class Host
        {
            public string Dir;
            public List<Variable> Simulation;
        }

        private static readonly ConcurrentDictionary<int, Host> _Hosts = new ConcurrentDictionary<int, Host>();
        private static int _NextKey = 0;

        public int Key;

        public static OOMFHostInProc2* Create()
        {
            OOMFHostInProc2* p = (OOMFHostInProc2*)NativeMemory.Alloc((nuint)sizeof(OOMFHostInProc2));
            p->Key = System.Threading.Interlocked.Increment(ref _NextKey);
            _Hosts[p->Key] = new Host();
            return p;
        }

        public static void Destroy(OOMFHostInProc2* p)
        {
            Host removed;
            _Hosts.TryRemove(p->Key, out removed);
            NativeMemory.Free(p);
        }

        private Host Me
        {
            get { return _Hosts[Key]; }
        }

        // Relative file names in scripts are taken from this folder
        public int SetCurrentDir(string dir)
        {
            if (dir == null || !Directory.Exists(dir)) return 1;
            Me.Dir = Path.GetFullPath(dir);
            return 0;
        }

        public int CreateSimulation()
        {
            Me.Simulation = new List<Variable>();
            return 0;
        }

        public int CloseSimulation()
        {
            Me.Simulation = null;
            return 0;
        }

        public int Solve(ref string msg)
        {
            if (Me.Simulation == null)
            {
                msg = "no simulation open";
                return 0;
            }
            msg = "converged";
            return 1;
        }

        public int GetVariableIndexByName(string name, ref int index)
        {
            int i = Find(name);
            if (i < 0) return 1;
            index = i;
            return 0;
        }

        public int GetVariableValue(int index, ref double value)
        {
            List<Variable> sim = Me.Simulation;
            if (sim == null || index < 0 || index >= sim.Count) return 1;
            value = sim[index].Value;
            return 0;
        }

        public int GetVariableAttribute(string name, bool upper, ref double value)
        {
            int i = Find(name);
            if (i < 0) return 1;
            value = upper ? Me.Simulation[i].Upper : Me.Simulation[i].Lower;
            return 0;
        }

        // Runs the statements in order, a line ending in a backslash going on in the next, and
        // stops at the first one that fails.
        public int ScriptExecute(string script)
        {
            StringBuilder statement = new StringBuilder();
            foreach (string rawLine in script.Replace("\r", "").Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.EndsWith("\\"))
                {
                    statement.Append(line, 0, line.Length - 1).Append(' ');
                    continue;
                }
                statement.Append(line);
                int rc = Execute(statement.ToString().Trim());
                statement.Clear();
                if (rc != 0) return rc;
            }
            return statement.Length > 0 ? Execute(statement.ToString().Trim()) : 0;
        }

        private static readonly string[] Accepted = { "load lib", "add block", "add conn", "init block", "solver", "minimize" };

        private int Execute(string s)
        {
            if (s.Length == 0 || s.StartsWith("//")) return 0;
            foreach (string prefix in Accepted)
            {
                if (s.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase)) return 0;
            }
            if (Regex.IsMatch(s, @"^[\w ]*objective \w+\s*=", RegexOptions.IgnoreCase)) return 0;

            Match m = Regex.Match(s, "^invoke \"(.*)\"$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string file = FullPath(m.Groups[1].Value);
                return File.Exists(file) ? ScriptExecute(File.ReadAllText(file)) : 1;
            }
            m = Regex.Match(s, "^read simulation from \"(.*)\"$", RegexOptions.IgnoreCase);
            if (m.Success) return ReadSimulation(FullPath(m.Groups[1].Value));
            m = Regex.Match(s, "^write sim to \"(.*)\"$", RegexOptions.IgnoreCase);
            if (m.Success) return WriteVariables("name, value, units, spec, lower, upper", FullPath(m.Groups[1].Value));
            m = Regex.Match(s, "^write varfile \\[(.*)\\] to \"(.*)\"$", RegexOptions.IgnoreCase);
            if (m.Success) return WriteVariables(m.Groups[1].Value, FullPath(m.Groups[2].Value));

            int eq = s.IndexOf('=');
            if (eq <= 0 || Me.Simulation == null) return 1;
            return Assign(s.Substring(0, eq).Trim(), s.Substring(eq + 1).Trim());
        }

        // NAME = number {units}, or NAME.UOM / .LOWER / .UPPER / .SPEC = value on existing variables
        private int Assign(string name, string value)
        {
            int dot = name.LastIndexOf('.');
            string attribute = dot > 0 ? name.Substring(dot + 1).ToUpperInvariant() : "";
            double number;
            if (attribute == "UOM" || attribute == "LOWER" || attribute == "UPPER" || attribute == "SPEC")
            {
                List<Variable> matches = Matches(name.Substring(0, dot));
                if (matches == null) return 1;
                bool isNumber = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                if ((attribute == "LOWER" || attribute == "UPPER") && !isNumber) return 1;
                foreach (Variable v in matches)
                {
                    if (attribute == "UOM") v.Units = value.Trim('{', '}', ' ');
                    else if (attribute == "LOWER") v.Lower = number;
                    else if (attribute == "UPPER") v.Upper = number;
                    else v.Spec = value;
                }
                return 0;
            }

            string units = null;
            int brace = value.IndexOf('{');
            if (brace >= 0)
            {
                units = value.Substring(brace).Trim('{', '}', ' ');
                value = value.Substring(0, brace).Trim();
            }
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return 1;
            int i = Find(name);
            Variable target = i >= 0 ? Me.Simulation[i] : new Variable { Name = name };
            if (i < 0) Me.Simulation.Add(target);
            target.Value = number;
            if (units != null) target.Units = units;
            return 0;
        }

        // Every variable the name fits, a '*' standing for any text; null for a plain unknown name
        private List<Variable> Matches(string name)
        {
            List<Variable> found = new List<Variable>();
            if (name.Contains("*"))
            {
                Regex pattern = new Regex("^" + Regex.Escape(name).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
                foreach (Variable v in Me.Simulation)
                {
                    if (pattern.IsMatch(v.Name)) found.Add(v);
                }
                return found;
            }
            int i = Find(name);
            if (i < 0) return null;
            found.Add(Me.Simulation[i]);
            return found;
        }

        private int Find(string name)
        {
            List<Variable> sim = Me.Simulation;
            if (sim == null) return -1;
            return sim.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private string FullPath(string file)
        {
            return Me.Dir == null ? file : Path.Combine(Me.Dir, file);
        }

        private int ReadSimulation(string file)
        {
            if (!File.Exists(file)) return 1;
            List<Variable> sim = new List<Variable>();
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.Length == 0) continue;
                string[] f = line.Split('\t');
                Variable v = new Variable { Name = f[0], Units = f.Length > 2 ? f[2] : "" };
                if (f.Length != 6
                    || !double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v.Value)
                    || !double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out v.Lower)
                    || !double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out v.Upper))
                {
                    return 1;
                }
                v.Spec = f[3];
                sim.Add(v);
            }
            Me.Simulation = sim;
            return 0;
        }

        private int WriteVariables(string columns, string file)
        {
            List<Variable> sim = Me.Simulation;
            if (sim == null) return 1;
            string[] cols = columns.Split(',');
            StringBuilder text = new StringBuilder();
            foreach (Variable v in sim)
            {
                for (int c = 0; c < cols.Length; c++)
                {
                    string col = cols[c].Trim().ToLowerInvariant();
                    string cell;
                    if (col == "name") cell = v.Name;
                    else if (col == "value") cell = v.Value.ToString(CultureInfo.InvariantCulture);
                    else if (col == "units") cell = v.Units;
                    else if (col == "spec") cell = v.Spec;
                    else if (col == "lower") cell = v.Lower.ToString(CultureInfo.InvariantCulture);
                    else if (col == "upper") cell = v.Upper.ToString(CultureInfo.InvariantCulture);
                    else return 1;
                    text.Append(c > 0 ? "\t" : "").Append(cell);
                }
                text.Append('\n');
            }
            try
            {
                File.WriteAllText(file, text.ToString());
            }
            catch (IOException)
            {
                return 1;
            }
            return 0;
        }
    }
}
