/*
 * Builds what the library's tests hand it: a fresh temporary working directory, a dataset, tuning
 * settings and saved-simulation files in the formats that ROMData and the engine read, and an
 * ArtemisROM set up the way a caller would. FccInputs and FccOutputs hold three records each, so a
 * dataset built from them passes ROMData's record-count check.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BelneLia.Artemis.ROM;
using Xunit;

// The runs share HYPDEBUG and the current culture, so the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelneLia.Artemis.ROM.Tests
{
    // Writes the files a caller hands the library, in a fresh working directory per test
    internal static class Fixture
    {
        /// <summary>
        /// FEEDMASS is in t/h and FEEDSUL in wt%, with three records each.
        /// </summary>
        public static readonly string[] FccInputs =
        {
            Var("FEEDMASS", "t/h", false, 100, 120, 140),
            Var("FEEDSUL", "wt%", false, 1.2, 1.5, 1.8)
        };

        /// <summary>
        /// Only LCNFRAC is marked as a yield; each output has three values to match the inputs.
        /// </summary>
        public static readonly string[] FccOutputs =
        {
            Var("H2SFRAC", "wt%", false, 0.5, 0.62, 0.75),
            Var("LCNFRAC", "t/h", true, 40, 49, 56)
        };

        public static string NewDir()
        {
            // A GUID in the name keeps tests from sharing files; nothing here deletes the
            // directory afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "artemisrom-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Var(string id, string uom, bool isYield, params double[] values)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<var id=\"" + id + "\" name=\"" + id + "\" uom=\"" + uom + "\" isyield=\"" + (isYield ? "true" : "false") + "\"><varvalues>");
            foreach (double v in values)
            {
                // Written with the invariant culture, so 1.5 appears as "1.5", which ROMData's
                // invariant parse accepts on any machine.
                sb.Append("<varvalue value=\"" + v.ToString(CultureInfo.InvariantCulture) + "\"/>");
            }
            return sb.Append("</varvalues></var>").ToString();
        }

        public static string Dataset(string dir, string reactor, string[] inputs, string[] outputs)
        {
            string file = Path.Combine(dir, "dataset.xml");
            // Every dataset gets the same CATALYST attribute and RXTEMP constant. ROMData reads no
            // reactor attribute, so the reactor reaches the library only through SetReactor, and a
            // second call in the same folder overwrites dataset.xml.
            File.WriteAllText(file, "<dataset reactor=\"" + reactor + "\"><attributes><attribute id=\"CATALYST\" value=\"E1\"/></attributes>"
                + "<inputs>" + string.Concat(inputs) + "</inputs><outputs>" + string.Concat(outputs) + "</outputs>"
                + "<constants><constant id=\"RXTEMP\" uom=\"C\" value=\"530\"/></constants></dataset>");
            return file;
        }

        public static string Settings(string dir, string settings)
        {
            string file = Path.Combine(dir, "settings.xml");
            // The settings come as raw inner XML, for example setting elements with name and value
            // attributes.
            File.WriteAllText(file, "<tuningsettings>" + settings + "</tuningsettings>");
            return file;
        }

        // A saved simulation: one variable a line, name, value, units, spec, lower, upper
        public static string Simulation(string dir, params string[] vars)
        {
            string file = Path.Combine(dir, "saved.hyp");
            StringBuilder sb = new StringBuilder();
            foreach (string v in vars)
            {
                // Each entry is "NAME VALUE UNITS" separated by single spaces, so "FEEDMASS 120
                // t/h" becomes a line with six tab-separated fields: FEEDMASS, 120, t/h, FREE,
                // -Infinity and Infinity. An entry with fewer than three parts throws.
                string[] f = v.Split(' ');
                sb.Append(f[0] + "\t" + f[1] + "\t" + f[2] + "\tFREE\t-Infinity\tInfinity\n");
            }
            File.WriteAllText(file, sb.ToString());
            return file;
        }

        /// <summary>
        /// Return codes of the setters are ignored; the caller owns and disposes the returned
        /// object.
        /// </summary>
        public static ArtemisROM NewROM(string dir, string dataset, string reactor, RegressionMode mode, string results)
        {
            ArtemisROM rom = new ArtemisROM();
            rom.SetWorkingDir(dir);
            rom.SetLogFile("rom.log");
            rom.SetDatasetFile(dataset);
            rom.SetReactor(reactor);
            rom.SetMode(mode);
            rom.SetResultsFile(results);
            return rom;
        }

        public static string Log(string dir)
        {
            string file = Path.Combine(dir, "rom.log");
            // Gives an empty string when no log was written, so checks on its text do not throw.
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }
}
