/*
 * Drives the library the way a caller would. Each test builds a fresh directory and dataset
 * through Fixture, runs ArtemisROM for tuning, prediction or unit conversion, or uses OOMFProxy
 * directly, and then checks the files left behind. The prediction test calls Tune first on the
 * same dataset, because prediction reads the factors file that tuning writes. Results are read
 * back through ROMData or from the saved variables file, whose lines hold a tab-separated name,
 * value and unit.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using BelneLia.Artemis.RSInfrastructure;
using Xunit;

namespace BelneLia.Artemis.ROM.Tests
{
    // One test for each use of the library, each through ArtemisROM or OOMFProxy as a caller uses them
    public class EndToEndTests
    {
        /// <summary>
        /// Tunes with alpha bounds of 0.5 and 2 and returns the factors path. The Assert makes that
        /// path trustworthy only when Run returned 0, and the ArtemisROM is disposed before the
        /// caller reads the file.
        /// </summary>
        private static string Tune(string dir, string dataset)
        {
            string factors = Path.Combine(dir, "factors.xml");
            using (ArtemisROM rom = Fixture.NewROM(dir, dataset, "FCC_1", RegressionMode.TUNING, factors))
            {
                rom.SetTuningSettingsFile(Fixture.Settings(dir, "<setting name=\"alpha_lb\" value=\"0.5\"/><setting name=\"alpha_ub\" value=\"2\"/>"));
                Assert.Equal(0, rom.Run());
            }
            return factors;
        }

        [Fact]
        public void TuningWritesAGroupPerTunedOutputWithItsRangeAndTheSettingsBounds()
        {
            string dir = Fixture.NewDir();
            XmlDocument doc = new XmlDocument();
            doc.Load(Tune(dir, Fixture.Dataset(dir, "FCC_1", Fixture.FccInputs, Fixture.FccOutputs)));

            // There is one group per output in FccOutputs. The settings bounds are copied onto
            // every group as alpha_lower and alpha_upper, while VAR_SCALE_ERROR differs per
            // output.
            Assert.Equal(2, doc.SelectNodes("/dataset/tuningfactorgroups/tuningfactorgroup").Count);
            XmlElement h2s = (XmlElement)doc.SelectSingleNode("//tuningfactorgroup[@depid='H2SFRAC']");
            XmlElement lcn = (XmlElement)doc.SelectSingleNode("//tuningfactorgroup[@depid='LCNFRAC']");
            Assert.Equal("0.25", h2s.GetAttribute("VAR_SCALE_ERROR"));
            Assert.Equal("16", lcn.GetAttribute("VAR_SCALE_ERROR"));
            Assert.Equal("0.5", h2s.GetAttribute("alpha_lower"));
            Assert.Equal("2", h2s.GetAttribute("alpha_upper"));
            // There is one gamma per input, and FccInputs holds a feed and FEEDSUL.
            Assert.Equal(2, h2s.SelectNodes("gammas/gamma").Count);
        }

        [Fact]
        public void PredictionWithTuningFactorsDividesYieldsByFeedAndSavesTheSimulation()
        {
            string dir = Fixture.NewDir();
            string dataset = Fixture.Dataset(dir, "FCC_1", Fixture.FccInputs, Fixture.FccOutputs);
            string factors = Tune(dir, dataset);
            using (ArtemisROM rom = Fixture.NewROM(dir, dataset, "FCC_1", RegressionMode.PREDICTION, "pred.xml"))
            {
                rom.SetTuningFactorsFile(factors);
                rom.SetRTMFile("run.hyp");
                Assert.Equal(0, rom.Run());
            }

            ROMData pred = new ROMData();
            Assert.Equal(0, pred.LoadXMLForPrediction(Path.Combine(dir, "pred.xml")));
            // LCNFRAC is a yield, so it comes back divided by each record's feed: the second
            // record gives 49 / 120 ≈ 0.408. H2SFRAC, a wt% value, is left as predicted.
            Assert.Equal(new[] { 40 / 100.0, 49 / 120.0, 56 / 140.0 }, pred.Outputs["LCNFRAC"].GetValues());
            Assert.Equal(new[] { 0.5, 0.62, 0.75 }, pred.Outputs["H2SFRAC"].GetValues());
            // The variables file is named after run.hyp with _variables.txt. Its FEEDMASS line
            // holds 140 t/h, which is the third record's divisor above.
            string vars = File.ReadAllText(Path.Combine(dir, "run_variables.txt"));
            Assert.Contains("B1.ALPHA_H2SFRAC_LB\t0.5\t", vars);
            Assert.Contains("B1.FEEDMASS\t140\tt/h\t", vars);
            Assert.True(File.Exists(Path.Combine(dir, "run.hyp")));
        }

        [Fact]
        public void PredictionFromASavedSimulationReadsTheOutputsItHolds()
        {
            string dir = Fixture.NewDir();
            string dataset = Fixture.Dataset(dir, "FCC_1", Fixture.FccInputs, Fixture.FccOutputs);
            // The simulation fixes the outputs, so every record gets 0.9 for H2SFRAC. LCNFRAC's 60
            // t/h is divided by each record's feed, giving 0.6, 0.5 and about 0.43.
            string hyp = Fixture.Simulation(dir, "B1.H2SFRAC 0.9 wt%", "B1.LCNFRAC 60 t/h");
            using (ArtemisROM rom = Fixture.NewROM(dir, dataset, "FCC_1", RegressionMode.PREDICTION, "pred.xml"))
            {
                rom.setHYPFilePath(hyp);
                Assert.Equal(0, rom.Run());
            }

            ROMData pred = new ROMData();
            Assert.Equal(0, pred.LoadXMLForPrediction(Path.Combine(dir, "pred.xml")));
            Assert.Equal(new[] { 0.9, 0.9, 0.9 }, pred.Outputs["H2SFRAC"].GetValues());
            Assert.Equal(new[] { 60 / 100.0, 60 / 120.0, 60 / 140.0 }, pred.Outputs["LCNFRAC"].GetValues());
        }

        [Fact]
        public void ConversionGivesTheSimulationTheDatasetUnits()
        {
            string dir = Fixture.NewDir();
            // The values are written in kg/h and frac. After conversion each one carries the
            // dataset's unit, t/h or wt%, and the expected list follows the order the variables
            // were given here.
            string hyp = Fixture.Simulation(dir, "B1.FEEDMASS 100000 kg/h", "B1.FEEDSUL 0.012 frac", "B1.H2SFRAC 0.005 frac", "B1.LCNFRAC 40000 kg/h");
            string converted = Path.Combine(dir, "plant.hyp");
            using (ArtemisROM rom = new ArtemisROM())
            {
                rom.SetDatasetFile(Fixture.Dataset(dir, "FCC_1", Fixture.FccInputs, Fixture.FccOutputs));
                Assert.True(rom.ConvertHYPlanFileUnits(hyp, dir, "rom.log", converted));
            }

            Assert.True(File.Exists(converted));
            // The third tab-separated field of each line is the unit.
            string[] units = File.ReadAllLines(Path.Combine(dir, "plant_variables.txt")).Select(l => l.Split('\t')[2]).ToArray();
            Assert.Equal(new[] { "t/h", "wt%", "wt%", "t/h" }, units);
        }

        [Fact]
        public void ProxySetsVariablesAndReadsThemBack()
        {
            using (OOMFProxy proxy = new OOMFProxy())
            {
                // A is read back under the name a, so names match without regard to case, and an
                // empty unit string is accepted.
                proxy.Startup();
                Assert.Equal(0, proxy.SetCurrentDir(Fixture.NewDir()));
                Assert.Equal(0, proxy.CreateSimulation());
                Assert.Equal(0, proxy.SetVariables(new[] { "A", "B" }, new[] { 2.5, 7.0 }, new[] { "t/h", "" }));

                double a = 0;
                Assert.Equal(0, proxy.GetVariableValueAsUOM("a", "t/h", ref a));
                Assert.Equal(2.5, a);
                double[] values = new double[2];
                Assert.Equal(0, proxy.GetVariableValuesAsUOM(new[] { "A", "B" }, new[] { "t/h", "" }, ref values));
                Assert.Equal(new[] { 2.5, 7.0 }, values);

                // A failed earlier assignment is not hidden by a later one that works
                Assert.NotEqual(0, proxy.SetVariables(new[] { "X.UPPER", "B" }, new[] { 5.0, 8.0 }, new[] { "", "" }));
            }
        }

        [Fact]
        public void DisposeDeletesTheRunScriptsUnlessHypdebugIsSet()
        {
            // HYPDEBUG is process-wide, so its value is saved here and restored in finally.
            // Setting it to null removes the variable.
            string before = Environment.GetEnvironmentVariable("HYPDEBUG");
            try
            {
                foreach (string debug in new[] { null, "1" })
                {
                    Environment.SetEnvironmentVariable("HYPDEBUG", debug);
                    string dir = Fixture.NewDir();
                    string dataset = Fixture.Dataset(dir, "FCC_1", Fixture.FccInputs, Fixture.FccOutputs);
                    string[] scripts = { Path.Combine(dir, "roinit.ebs"), Path.Combine(dir, "ropredict.ebs") };
                    // The ROM is not wrapped in using, so the scripts can be checked between Run
                    // and Dispose. Dispose deletes them only when HYPDEBUG is unset.
                    ArtemisROM rom = Fixture.NewROM(dir, dataset, "FCC_1", RegressionMode.PREDICTION, "pred.xml");
                    Assert.Equal(0, rom.Run());
                    Assert.All(scripts, s => Assert.True(File.Exists(s)));

                    rom.Dispose();
                    Assert.All(scripts, s => Assert.Equal(debug != null, File.Exists(s)));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("HYPDEBUG", before);
            }
        }
    }
}
