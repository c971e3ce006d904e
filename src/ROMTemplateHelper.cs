/*
 * Reads a reactor template from Templates/<id>.xml beside the library's assembly into a
 * ROMTemplate, mapping each var element's id to its nn and balance flags, and lists the ids whose
 * balance flag is set. GetTunableMassBalanceVariables loads and parses the file again on every
 * call.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using BelneLia.Artemis.RSInfrastructure;

namespace BelneLia.Artemis.ROM
{
    public class ROMTemplateHelper
    {
        // Reads <assembly dir>/Templates/<id>.xml
        public ROMTemplate GetTemplate(string id)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(new RSUtility().GetExeDir(), "Templates", id + ".xml"));

            ROMTemplate template = new ROMTemplate();
            template.ID = id;
            foreach (XmlElement node in doc.DocumentElement.SelectNodes("var"))
            {
                ROMTemplateVariable variable = new ROMTemplateVariable();
                // Only the exact text "true" sets a flag, so "True", "1" or a missing attribute
                // all give false.
                variable.NN = node.GetAttribute("nn") == "true";
                variable.Balance = node.GetAttribute("balance") == "true";
                // A repeated id keeps the flags of the later element.
                template.Variables[node.GetAttribute("id")] = variable;
            }
            return template;
        }

        // Ids of the template's variables that take part in the mass balance
        public List<string> GetTunableMassBalanceVariables(string id)
        {
            List<string> balance = new List<string>();
            foreach (KeyValuePair<string, ROMTemplateVariable> entry in GetTemplate(id).Variables)
            {
                if (entry.Value.Balance)
                {
                    balance.Add(entry.Key);
                }
            }
            return balance;
        }
    }
}
