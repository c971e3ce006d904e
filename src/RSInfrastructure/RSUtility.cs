using System.IO;

namespace BelneLia.Artemis.RSInfrastructure
{
    // Where the library's files lie, and its version
    public class RSUtility
    {
        public string GetExeDir()
        {
            return Path.GetDirectoryName(typeof(RSUtility).Assembly.Location);
        }

        // The NN model-input lists, one folder per submodel
        public string GetIQDir()
        {
            return Path.Combine(GetExeDir(), "IQ");
        }

        public static string GetVersion()
        {
            return typeof(RSUtility).Assembly.GetName().Version.ToString();
        }
    }
}
