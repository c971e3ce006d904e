namespace BelneLia.Artemis.ROM
{
    // How a run uses the dataset: fit the tuning factors (TUNING, NN) or predict the outputs
    public enum RegressionMode
    {
        TUNING,
        NN,
        PREDICTION
    }

    // Return codes of the library's calls
    public enum ArtemisROMStatus
    {
        SUCCESS = 0,
        FAILURE = 1
    }

    // Which bound of a variable to read from the engine
    public enum VarInfoType
    {
        LOWER,
        UPPER
    }
}
