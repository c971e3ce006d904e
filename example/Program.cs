// An example caller: tunes an FCC model on data/fcc_dataset.xml, predicts with the tuning factors
// it wrote while saving the simulation, predicts again from that saved simulation, and converts
// the saved simulation's units. It prints each call's return code and the files written.
using System;
using System.IO;
using BelneLia.Artemis.ROM;

namespace BelneLia.Artemis.ROM.Example
{
    public static class Program
    {
        public static int Main()
        {
            string dataDir = Path.Combine(AppContext.BaseDirectory, "data");
            string workDir = Path.Combine(AppContext.BaseDirectory, "work");
            Directory.CreateDirectory(workDir);
            // Removes the last run's log so the printed log holds only this run; File.Delete does
            // not throw for a missing file, and the folder was created just above.
            File.Delete(Path.Combine(workDir, "rom.log"));

            string tuningFactors = Path.Combine(workDir, "tuningfactors.xml");
            string rtm = Path.Combine(workDir, "run.hyp");
            string converted = Path.Combine(workDir, "run_converted.hyp");
            int failures = 0;

            using (ArtemisROM rom = new ArtemisROM())
            {
                // All calls go through IROM, while the using block still disposes the ArtemisROM.
                IROM irom = rom;
                irom.SetWorkingDir(workDir);
                irom.SetLogFile("rom.log");
                irom.SetDatasetFile(Path.Combine(dataDir, "fcc_dataset.xml"));
                irom.SetReactor("FCC_1");

                irom.SetMode(RegressionMode.TUNING);
                irom.SetTuningSettingsFile(Path.Combine(dataDir, "tuningsettings.xml"));
                irom.SetResultsFile(tuningFactors);
                failures += Report("Tune", irom.Run(), tuningFactors);

                irom.SetMode(RegressionMode.PREDICTION);
                // This reads the file the tuning run just wrote, so the two runs must stay in this
                // order.
                irom.SetTuningFactorsFile(tuningFactors);
                // The printed paths below assume that bare file names are placed in workDir.
                irom.SetResultsFile("predictions.xml");
                irom.SetRTMFile("run.hyp");
                failures += Report("Predict with tuning factors", irom.Run(), Path.Combine(workDir, "predictions.xml"),
                    rtm, Path.Combine(workDir, "run_variables.txt"));

                // Mode and tuning factors file are not reset here; this run reads the simulation
                // the previous prediction saved.
                irom.setHYPFilePath(rtm);
                irom.SetResultsFile("predictions_from_hyp.xml");
                failures += Report("Predict from saved simulation", irom.Run(), Path.Combine(workDir, "predictions_from_hyp.xml"));

                bool ok = irom.ConvertHYPlanFileUnits(rtm, workDir, "rom.log", converted);
                Console.WriteLine("Convert units: " + ok);
                Console.WriteLine("  wrote " + converted);
                Console.WriteLine("  wrote " + Path.Combine(workDir, "run_converted_variables.txt"));
                // A failed conversion counts as one failure, like a nonzero return code.
                failures += ok ? 0 : 1;
            }

            Console.WriteLine("Log: " + Path.Combine(workDir, "rom.log"));
            // Exits with 0 only when all four steps succeeded; two failures still give 1.
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// Turns any nonzero return code into a failure count of 1 so that Main can add them up.
        /// The files are printed whatever the code, so the program does not check that a listed
        /// file exists.
        /// </summary>
        private static int Report(string call, int returnCode, params string[] files)
        {
            Console.WriteLine(call + ": " + returnCode);
            foreach (string file in files)
            {
                Console.WriteLine("  wrote " + file);
            }
            return returnCode == 0 ? 0 : 1;
        }
    }
}
