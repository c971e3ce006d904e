namespace BelneLia.Artemis.RSInfrastructure
{
    // The factor of one input in an output's tuning group
    public class DataSetGamma
    {
        public string IndepID;
        public double Value;
        public double LowerBound;
        public double UpperBound;
        public double GammaScaleError;
    }
}
