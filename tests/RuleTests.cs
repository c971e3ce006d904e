/*
 * Pins down the rules that runs depend on, mostly by reading the generated tuning script. It
 * covers which blocks and gamma constraints each output gets, balance blocks and objective
 * weights, how ROMData refuses bad datasets, what Run logs on each failure, where a saved
 * simulation lands, and how the proxy reads several values. Helpers build wt% outputs and run
 * TuningHelper without ArtemisROM.
 */
using System;
using System.IO;
using BelneLia.Artemis.RSInfrastructure;
using Xunit;

namespace BelneLia.Artemis.ROM.Tests
{
    // The rules the runs rest on: the tuning script, dataset loading, Run's error paths, where
    // the simulation is saved, and the proxy's reading of several values
    public class RuleTests
    {
        // Tunes with HYPDEBUG set, so the script stays on disk, and returns it
        private static string TuningScript(string reactor, string[] inputs, string[] outputs, string settings = null)
        {
            string dir = Fixture.NewDir();
            string before = Environment.GetEnvironmentVariable("HYPDEBUG");
            // Without HYPDEBUG, Dispose would remove rotune.ebs before ReadAllText. The old value
            // goes back in finally because the variable is process-wide.
            Environment.SetEnvironmentVariable("HYPDEBUG", "1");
            try
            {
                string dataset = Fixture.Dataset(dir, reactor, inputs, outputs);
                using (ArtemisROM rom = Fixture.NewROM(dir, dataset, reactor, RegressionMode.TUNING, Path.Combine(dir, "factors.xml")))
                {
                    if (settings != null) rom.SetTuningSettingsFile(Fixture.Settings(dir, settings));
                    Assert.Equal(0, rom.Run());
                }
                return File.ReadAllText(Path.Combine(dir, "rotune.ebs"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HYPDEBUG", before);
            }
        }

        /// <summary>
        /// Builds a wt% output with the given record values; called with no values, it builds an
        /// output that has none.
        /// </summary>
        private static string Output(string id, params double[] values)
        {
            return Fixture.Var(id, "wt%", false, values);
        }

        [Fact]
        public void ReformerHydrogenYieldGetsNoTuningBlockAndTheSubmodelDropsUnderscores()
        {
            // REF_1 becomes submodel ROREF1, and the three values give RECORDS:3. RFTHYD gets no
            // TB_ block at all.
            string script = TuningScript("REF_1", Fixture.FccInputs, new[] { Output("FGSFRAC", 1, 2, 4), Output("RFTHYD", 3, 2, 1) });

            Assert.Contains("add block TB_FGSFRAC as romodel([SUBID:ROREF1,DEPID:FGSFRAC,MODE:TUNING,RECORDS:3,YIELD:False])", script);
            Assert.DoesNotContain("TB_RFTHYD", script);
        }

        [Fact]
        public void FccFractionGammasAreFixedOnlyForInputsInNeitherTotalNorDiffModel()
        {
            // SPEC = CONST fixes a gamma. H2SFRAC's lines are not checked here.
            string script = TuningScript("FCC_1", Fixture.FccInputs,
                new[] { Output("H2SFRAC", 1, 2, 4), Output("LCNFRAC", 1, 2, 4), Output("C5SFRAC", 1, 2, 4) });

            // LCNFRAC's TOTAL model takes FEEDMASS and its DIFF model FEEDSUL; C5SFRAC's both take FEEDMASS
            Assert.DoesNotContain("TB_LCNFRAC.GAMMA_FEEDMASS.SPEC", script);
            Assert.DoesNotContain("TB_LCNFRAC.GAMMA_FEEDSUL.SPEC", script);
            Assert.DoesNotContain("TB_C5SFRAC.GAMMA_FEEDMASS.SPEC", script);
            Assert.Contains("TB_C5SFRAC.GAMMA_FEEDSUL.SPEC = CONST", script);
        }

        [Fact]
        public void AnInputWithOneValueInEveryRecordIsFixedForAllOutputs()
        {
            // FEEDSUL holds 1.5 in all three records, so its gamma is fixed once for every block
            // through the TB_* wildcard, while the varying FEEDMASS stays free.
            string[] inputs = { Fixture.FccInputs[0], Fixture.Var("FEEDSUL", "wt%", false, 1.5, 1.5, 1.5) };
            string script = TuningScript("FCC_1", inputs, new[] { Output("H2SFRAC", 1, 2, 4) });

            Assert.Contains("TB_*.GAMMA_FEEDSUL.SPEC = CONST", script);
            Assert.DoesNotContain("TB_*.GAMMA_FEEDMASS.SPEC", script);
        }

        [Fact]
        public void CokerWritesBalanceBlocksButNoBalanceObjective()
        {
            // COK_1 writes one robalance block per record, BAL_0 to BAL_2, connects them to the
            // tuning blocks' Y outputs and seeds them with record values. The first feed appears
            // as 100000 and the third record's 4 wt% FGSFRAC as 0.04. No OBJBAL term enters the
            // objective.
            string script = TuningScript("COK_1", Fixture.FccInputs, new[] { Output("FGSFRAC", 1, 2, 4) });

            Assert.Contains("add block BAL_2 as robalance([SUBID:ROCOK1])", script);
            Assert.Contains("add conn [TB_FGSFRAC.Y_0,BAL_0.FGSFRAC]", script);
            Assert.Contains("BAL_0.FEEDMASS=100000", script);
            Assert.Contains("BAL_2.FGSFRAC=0.04", script);
            Assert.DoesNotContain("OBJBAL", script);
        }

        [Fact]
        public void TuningSettingsWeightsReplaceTheDefaultsInTheOverallObjective()
        {
            // Each lamda_ setting replaces the default weight of its term, from TERM1 for beta to
            // TERM4 for the balance.
            string script = TuningScript("FCC_1", Fixture.FccInputs, new[] { Output("H2SFRAC", 1, 2, 4) },
                "<setting name=\"lamda_beta\" value=\"0.01\"/><setting name=\"lamda_gamma\" value=\"0.2\"/>"
                + "<setting name=\"lamda_alpha\" value=\"0.03\"/><setting name=\"lamda_bal\" value=\"0.5\"/>");

            Assert.Contains("[TERM1,OBJBETA ,0.01]", script);
            Assert.Contains("[TERM2,OBJGAMMA ,0.2]", script);
            Assert.Contains("[TERM3,OBJALPHA ,0.03]", script);
            Assert.Contains("[TERM4,OBJBAL ,0.5]", script);
        }

        [Fact]
        public void DatasetLoadingRefusesMissingMalformedAndUnevenFiles()
        {
            string dir = Fixture.NewDir();
            // Three refusals are checked: a missing file, XML cut off mid-element, and an input
            // with two values where the other has three.
            Assert.NotEqual(0, new ROMData().LoadXMLForPrediction(Path.Combine(dir, "none.xml")));

            string malformed = Path.Combine(dir, "malformed.xml");
            File.WriteAllText(malformed, "<dataset><inputs>");
            Assert.NotEqual(0, new ROMData().LoadXMLForTuning(malformed));

            string uneven = Fixture.Dataset(dir, "FCC_1", new[] { Fixture.FccInputs[0], Output("FEEDSUL", 1, 2) }, new string[0]);
            Assert.NotEqual(0, new ROMData().LoadXMLForPrediction(uneven));
        }

        [Fact]
        public void TuningRefusesAnOutputWithoutValuesThatPredictionFills()
        {
            // Tuning needs output values. Prediction instead fills the output with one zero per
            // record, three here to match the inputs.
            string dataset = Fixture.Dataset(Fixture.NewDir(), "FCC_1", Fixture.FccInputs, new[] { Output("H2SFRAC") });
            Assert.NotEqual(0, new ROMData().LoadXMLForTuning(dataset));

            ROMData data = new ROMData();
            Assert.Equal(0, data.LoadXMLForPrediction(dataset));
            Assert.Equal(new double[3], data.Outputs["H2SFRAC"].GetValues());
        }

        [Fact]
        public void RunLogsWhyItFailedAndPredictsOnDefaultsWithoutTuningFactors()
        {
            string dir = Fixture.NewDir();
            // The dataset path does not exist, so Run fails and logs why.
            using (ArtemisROM rom = Fixture.NewROM(dir, Path.Combine(dir, "none.xml"), "FCC_1", RegressionMode.PREDICTION, "pred.xml"))
            {
                Assert.NotEqual(0, rom.Run());
            }
            Assert.Contains("Error reading data", Fixture.Log(dir));

            dir = Fixture.NewDir();
            string dataset = Fixture.Dataset(dir, "FCC_1", Fixture.FccInputs, Fixture.FccOutputs);
            using (ArtemisROM rom = Fixture.NewROM(dir, dataset, "FCC_1", RegressionMode.PREDICTION, "pred.xml"))
            {
                // A named factors file that is missing is an error, and no prediction is written.
                rom.SetTuningFactorsFile(Path.Combine(dir, "none.xml"));
                Assert.NotEqual(0, rom.Run());
            }
            Assert.Contains("Error reading tuning factors", Fixture.Log(dir));
            Assert.False(File.Exists(Path.Combine(dir, "pred.xml")));

            // With no factors file set, Run falls back to defaults, logs that, and writes the
            // prediction.
            using (ArtemisROM rom = Fixture.NewROM(dir, dataset, "FCC_1", RegressionMode.PREDICTION, "pred.xml"))
            {
                Assert.Equal(0, rom.Run());
            }
            Assert.Contains("using default tuning factors", Fixture.Log(dir));
            Assert.True(File.Exists(Path.Combine(dir, "pred.xml")));
        }

        [Fact]
        public void PredictionFailsWithoutAFeedForItsYieldsOrASimulationToRead()
        {
            string dir = Fixture.NewDir();
            // Only the second FCC input is kept, so the yields have no FEEDMASS or FEEDVOL to be
            // divided by.
            string noFeed = Fixture.Dataset(dir, "FCC_1", new[] { Fixture.FccInputs[1] }, Fixture.FccOutputs);
            using (ArtemisROM rom = Fixture.NewROM(dir, noFeed, "FCC_1", RegressionMode.PREDICTION, "pred.xml"))
            {
                Assert.NotEqual(0, rom.Run());
            }
            Assert.Contains("FEEDMASS or FEEDVOL", Fixture.Log(dir));

            string dataset = Fixture.Dataset(dir, "FCC_1", Fixture.FccInputs, Fixture.FccOutputs);
            using (ArtemisROM rom = Fixture.NewROM(dir, dataset, "FCC_1", RegressionMode.PREDICTION, "pred.xml"))
            {
                // A simulation path that does not exist fails the run and leaves no pred.xml.
                rom.setHYPFilePath(Path.Combine(dir, "none.hyp"));
                Assert.NotEqual(0, rom.Run());
            }
            Assert.Contains("unable to read hyp file", Fixture.Log(dir));
            Assert.False(File.Exists(Path.Combine(dir, "pred.xml")));
        }

        // Runs the tuning helper directly, as a caller that keeps its dataset would
        private static int RunTuningHelper(ROMData data, string subModelID)
        {
            // Works on a dataset the caller already loaded; the settings call here takes no file.
            using (TuningHelper th = new TuningHelper())
            {
                th.SetWorkingDir(Fixture.NewDir());
                th.SetScriptFile("rotune.ebs");
                th.SetDataSet(data);
                th.SetTemplate("FCC_1");
                th.SetSubModelID(subModelID);
                th.SetTuningSettings();
                return th.Run();
            }
        }

        [Fact]
        public void TuningHelperLeavesTheDatasetWholeAndFailsWithoutAModelsInputs()
        {
            ROMData data = new ROMData();
            Assert.Equal(0, data.LoadXMLForTuning(Fixture.Dataset(Fixture.NewDir(), "FCC_1", Fixture.FccInputs, Fixture.FccOutputs)));

            // Run leaves the caller's dataset whole, so the same data can be tuned again below.
            Assert.Equal(0, RunTuningHelper(data, "ROFCC1"));
            Assert.Equal(2, data.Inputs.Count);
            Assert.Equal(2, data.Outputs.Count);

            // No model inputs are installed for this submodel
            Assert.NotEqual(0, RunTuningHelper(data, "ROFCC9"));
        }

        [Fact]
        public void SavedSimulationLandsInTheWorkingDirectoryUnlessItsNameIsAPath()
        {
            string dir = Fixture.NewDir();
            string other = Fixture.NewDir();
            string dataset = Fixture.Dataset(dir, "FCC_1", Fixture.FccInputs, Fixture.FccOutputs);
            // A bare name lands in the working directory and a full path lands where it points. In
            // both cases the variables file sits beside the simulation.
            foreach (string rtm in new[] { "bare.hyp", Path.Combine(other, "path.hyp") })
            {
                using (ArtemisROM rom = Fixture.NewROM(dir, dataset, "FCC_1", RegressionMode.PREDICTION, "pred.xml"))
                {
                    rom.SetRTMFile(rtm);
                    Assert.Equal(0, rom.Run());
                }
            }

            Assert.True(File.Exists(Path.Combine(dir, "bare.hyp")));
            Assert.True(File.Exists(Path.Combine(dir, "bare_variables.txt")));
            Assert.True(File.Exists(Path.Combine(other, "path.hyp")));
            Assert.True(File.Exists(Path.Combine(other, "path_variables.txt")));
        }

        [Fact]
        public void ProxyStopsReadingValuesAtTheFirstUnknownName()
        {
            using (OOMFProxy proxy = new OOMFProxy())
            {
                proxy.Startup();
                proxy.CreateSimulation();
                proxy.SetVariables(new[] { "A", "B" }, new[] { 1.0, 2.0 }, new[] { "", "" });

                // The slots start at -1 so untouched ones show. A is read, X fails, and B stays -1
                // although it exists, because reading stops at the first unknown name.
                double[] values = { -1, -1, -1 };
                Assert.NotEqual(0, proxy.GetVariableValuesAsUOM(new[] { "A", "X", "B" }, new[] { "", "", "" }, ref values));
                Assert.Equal(new[] { 1.0, -1, -1 }, values);
            }
        }
    }
}
