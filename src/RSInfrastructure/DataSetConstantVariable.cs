namespace BelneLia.Artemis.RSInfrastructure
{
    // A value the model takes as given for every record
    public class DataSetConstantVariable
    {
        public string ID;
        public string UOM;
        public double Value;
    }
}
