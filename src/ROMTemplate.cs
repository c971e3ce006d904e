using System.Collections.Generic;

namespace BelneLia.Artemis.ROM
{
    // One variable of a reactor template
    public class ROMTemplateVariable
    {
        public bool NN;
        public bool Balance;
    }

    // The variables a reactor's model knows, read from Templates/<id>.xml
    public class ROMTemplate
    {
        public string ID;
        public Dictionary<string, ROMTemplateVariable> Variables = new Dictionary<string, ROMTemplateVariable>();

        // Throws for a variable the template does not know
        public ROMTemplateVariable GetVariable(string id)
        {
            return Variables[id];
        }
    }
}
