namespace BelneLia.Artemis.ROM
{
    /// <summary>
    /// What a caller uses of a reduced-order model: the settings of a run, the run itself, and the
    /// unit conversion of a saved simulation.
    /// </summary>
    public interface IROM
    {
        int setHYPFilePath(string file);
        int SetWorkingDir(string dir);
        int SetDatasetFile(string file);
        int SetLogFile(string file);
        int SetResultsFile(string file);
        int SetRTMFile(string file);
        int SetTuningFactorsFile(string file);
        int SetTuningSettingsFile(string file);
        int SetEventName(string eventName);
        int SetUID(string UID);
        int SetReactor(string reactor);
        int SetMode(RegressionMode mode);
        bool ConvertHYPlanFileUnits(string hyplanFile, string workingDir, string logfile, string newHYPWithcustomUnits);
        int Run();
    }
}
