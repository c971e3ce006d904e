/*
 * Holds one output's alpha and beta, with their bounds and scale errors, and its gammas, as
 * ROMData.LoadTuningFactors reads them.
 */
namespace BelneLia.Artemis.RSInfrastructure
{
    // The tuned factors of one output
    public class DataSetTuningFactorGroup
    {
        public string DepID;
        public double Alpha;
        public double AlphaLower;
        public double AlphaUpper;
        public double Beta;
        public double BetaLower;
        public double BetaUpper;
        public double ScaleError;
        public double BetaScaleError;
        public double AlphaScaleError;
        public DataSetGamma[] Gammas;
    }
}
