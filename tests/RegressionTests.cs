/*
 * Checks that unit conversion returns false and writes nothing when its working directory or its
 * input simulation is missing. Also checks that numbers pass through the proxy and the dataset
 * unchanged under a culture that writes decimals with a comma.
 */
using System.Globalization;
using System.IO;
using BelneLia.Artemis.RSInfrastructure;
using Xunit;

namespace BelneLia.Artemis.ROM.Tests
{
    // Two faults that gave wrong results: a conversion that reported success without its working
    // directory or a simulation to read, and numbers written with a comma under a comma-decimal culture
    public class RegressionTests
    {
        [Fact]
        public void ConversionFailsWithoutItsWorkingDirectoryOrASimulationToRead()
        {
            string dir = Fixture.NewDir();
            string hyp = Fixture.Simulation(dir, "B1.FEEDMASS 100000 kg/h");
            using (ArtemisROM rom = new ArtemisROM())
            {
                rom.SetDatasetFile(Fixture.Dataset(dir, "FCC_1", Fixture.FccInputs, Fixture.FccOutputs));
                // The first call lacks the working directory and the second lacks the simulation.
                // Neither may produce new.hyp.
                Assert.False(rom.ConvertHYPlanFileUnits(hyp, Path.Combine(dir, "missing"), "rom.log", Path.Combine(dir, "new.hyp")));
                Assert.False(rom.ConvertHYPlanFileUnits(Path.Combine(dir, "none.hyp"), dir, "rom.log", Path.Combine(dir, "new.hyp")));
            }
            Assert.False(File.Exists(Path.Combine(dir, "new.hyp")));
        }

        [Fact]
        public void NumbersStayInvariantUnderACommaDecimalCulture()
        {
            CultureInfo before = CultureInfo.CurrentCulture;
            // de-DE formats 1.5 as 1,5. CurrentCulture is restored in finally so later tests on
            // this thread keep the old culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (OOMFProxy proxy = new OOMFProxy())
                {
                    proxy.Startup();
                    proxy.CreateSimulation();
                    Assert.Equal(0, proxy.SetVariables(new[] { "A" }, new[] { 1.5 }, new[] { "" }));
                    double a = 0;
                    Assert.Equal(0, proxy.GetVariableValueAsUOM("A", "", ref a));
                    Assert.Equal(1.5, a);
                }

                string dir = Fixture.NewDir();
                string dataset = Fixture.Dataset(dir, "FCC_1", Fixture.FccInputs, Fixture.FccOutputs);
                using (ArtemisROM rom = Fixture.NewROM(dir, dataset, "FCC_1", RegressionMode.PREDICTION, "pred.xml"))
                {
                    Assert.Equal(0, rom.Run());
                }
                ROMData pred = new ROMData();
                Assert.Equal(0, pred.LoadXMLForPrediction(Path.Combine(dir, "pred.xml")));
                // FEEDSUL is read from the prediction file that Run wrote, so the writer and the
                // loader are both checked.
                Assert.Equal(new[] { 1.2, 1.5, 1.8 }, pred.Inputs["FEEDSUL"].GetValues());
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }
        }
    }
}
