using System.Collections.Generic;

namespace BelneLia.Artemis.RSInfrastructure
{
    // One record's value of a dataset variable
    public class DataSetVarValue
    {
        public double Value;
    }

    // An input or output of the dataset, with one value per record
    public class DataSetVariable
    {
        public string ID;
        public string Name;
        public string UOM;
        public bool IsYield;
        public List<DataSetVarValue> VarValues = new List<DataSetVarValue>();

        public double[] GetValues()
        {
            double[] values = new double[VarValues.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = VarValues[i].Value;
            }
            return values;
        }

        // The value in the engine's base unit (fractions, kg/h)
        public double ConvertUOMValues(double value)
        {
            switch (UOM)
            {
                case "%":
                case "wt%":
                case "vol%":
                    return value / 100.0;
                case "ppm":
                    return value / 1e6;
                case "t/h":
                    return value * 1000.0;
                case "lb/h":
                    return value * 0.45359237;
                default:
                    return value;
            }
        }
    }
}
