/*
 * Loads a dataset, its tuning factors and its tuning settings from XML into dictionaries keyed by
 * id or name. The two dataset loaders share LoadDataset, which reads attributes, constants, inputs
 * and outputs, then checks that every input and output holds the same number of records; for
 * prediction it first pads outputs that have no values. Every number goes through Number, so a
 * missing or malformed number ends a load with 1 through the caught FormatException. Loads add to
 * what is already held, and a failed load keeps what it read before failing, so Clear is needed
 * before loading another dataset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace BelneLia.Artemis.RSInfrastructure
{
    /// <summary>
    /// A dataset with its tuning factors and settings, read from the XML files the library writes.
    /// Each loader returns 0 on success and 1 for a missing or malformed file or wrong record counts.
    /// </summary>
    public class ROMData
    {
        /// <summary>
        /// Keyed by the var element's id; when an id repeats, the last element wins.
        /// </summary>
        public Dictionary<string, DataSetVariable> Inputs = new Dictionary<string, DataSetVariable>();
        public Dictionary<string, DataSetVariable> Outputs = new Dictionary<string, DataSetVariable>();
        public Dictionary<string, DataSetConstantVariable> Constants = new Dictionary<string, DataSetConstantVariable>();
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
        public Dictionary<string, DataSetTuningFactorGroup> TuningFactors = new Dictionary<string, DataSetTuningFactorGroup>();
        /// <summary>
        /// Filled from misctuningfactor elements, name to value.
        /// </summary>
        public Dictionary<string, double> MiscTuningFactors = new Dictionary<string, double>();
        public Dictionary<string, double> ModelTuningSettings = new Dictionary<string, double>();
        /// <summary>
        /// Set by LoadDataset from the inputs' value counts, and 0 when there are no inputs.
        /// </summary>
        public int RecordCount = 0;
        public bool YieldTuning = false;
        /// <summary>
        /// Clear leaves this as it is.
        /// </summary>
        public string LogFile = null;

        // Outputs without values get one zero per record, for the prediction to fill
        public int LoadXMLForPrediction(string file)
        {
            return LoadDataset(file, false);
        }

        // Every output must have a measured value per record
        public int LoadXMLForTuning(string file)
        {
            return LoadDataset(file, true);
        }

        public int LoadTuningFactors(string file)
        {
            XmlElement root = LoadRoot(file, "dataset");
            // The tuning factors file must also have a root named dataset.
            if (root == null) return 1;
            try
            {
                foreach (XmlElement node in root.SelectNodes("tuningfactorgroups/tuningfactorgroup"))
                {
                    DataSetTuningFactorGroup group = new DataSetTuningFactorGroup();
                    group.DepID = node.GetAttribute("depid");
                    // A missing attribute reads as an empty string, which double.Parse rejects, so
                    // every attribute read here is required: a group without beta_lower makes the
                    // load return 1, while the groups read before it stay in TuningFactors.
                    group.Alpha = Number(node, "alpha");
                    group.AlphaLower = Number(node, "alpha_lower");
                    group.AlphaUpper = Number(node, "alpha_upper");
                    group.Beta = Number(node, "beta");
                    group.BetaLower = Number(node, "beta_lower");
                    group.BetaUpper = Number(node, "beta_upper");
                    group.ScaleError = Number(node, "VAR_SCALE_ERROR");
                    group.BetaScaleError = Number(node, "BETA_SCALE_ERROR");
                    group.AlphaScaleError = Number(node, "ALPHA_SCALE_ERROR");
                    List<DataSetGamma> gammas = new List<DataSetGamma>();
                    foreach (XmlElement g in node.SelectNodes("gammas/gamma"))
                    {
                        DataSetGamma gamma = new DataSetGamma();
                        gamma.IndepID = g.GetAttribute("indepid");
                        gamma.Value = Number(g, "value");
                        gamma.LowerBound = Number(g, "lower_bound");
                        gamma.UpperBound = Number(g, "upper_bound");
                        gamma.GammaScaleError = Number(g, "GAMMA_SCALE_ERROR");
                        gammas.Add(gamma);
                    }
                    // A group with no gamma elements gets an empty array, not null.
                    group.Gammas = gammas.ToArray();
                    // Keyed by depid, so a second group for the same output replaces the first.
                    TuningFactors[group.DepID] = group;
                }
                foreach (XmlElement node in root.SelectNodes("misctuningfactorgroup/misctuningfactor"))
                {
                    MiscTuningFactors[node.GetAttribute("name")] = Number(node, "value");
                }
            }
            catch (FormatException)
            {
                return 1;
            }
            return 0;
        }

        public int LoadTuningSettings(string file)
        {
            XmlElement root = LoadRoot(file, "tuningsettings");
            if (root == null) return 1;
            try
            {
                foreach (XmlElement node in root.SelectNodes("setting"))
                {
                    // A repeated setting name keeps the last value.
                    ModelTuningSettings[node.GetAttribute("name")] = Number(node, "value");
                }
            }
            catch (FormatException)
            {
                return 1;
            }
            return 0;
        }

        public void Clear()
        {
            Inputs.Clear();
            Outputs.Clear();
            Constants.Clear();
            Attributes.Clear();
            TuningFactors.Clear();
            MiscTuningFactors.Clear();
            ModelTuningSettings.Clear();
            RecordCount = 0;
            YieldTuning = false;
        }

        private int LoadDataset(string file, bool tuning)
        {
            XmlElement root = LoadRoot(file, "dataset");
            if (root == null) return 1;
            try
            {
                // Only the exact text "true" turns yield tuning on; a missing attribute gives
                // false.
                YieldTuning = root.GetAttribute("yieldtuning") == "true";
                foreach (XmlElement node in root.SelectNodes("attributes/attribute"))
                {
                    Attributes[node.GetAttribute("id")] = node.GetAttribute("value");
                }
                foreach (XmlElement node in root.SelectNodes("constants/constant"))
                {
                    DataSetConstantVariable constant = new DataSetConstantVariable();
                    constant.ID = node.GetAttribute("id");
                    constant.UOM = node.GetAttribute("uom");
                    constant.Value = Number(node, "value");
                    Constants[constant.ID] = constant;
                }
                ReadVariables(root.SelectNodes("inputs/var"), Inputs);
                ReadVariables(root.SelectNodes("outputs/var"), Outputs);
            }
            catch (FormatException)
            {
                return 1;
            }

            // The inputs set the number of records
            RecordCount = -1;
            foreach (KeyValuePair<string, DataSetVariable> entry in Inputs)
            {
                // The first input fixes the count and every other must match: inputs with 3 and 2
                // values make the load return 1. RecordCount then keeps the first input's count,
                // not -1.
                if (RecordCount < 0) RecordCount = entry.Value.VarValues.Count;
                if (entry.Value.VarValues.Count != RecordCount) return 1;
            }
            // With no inputs there are 0 records, so any output that holds a value then fails the
            // check below.
            if (RecordCount < 0) RecordCount = 0;

            foreach (KeyValuePair<string, DataSetVariable> entry in Outputs)
            {
                List<DataSetVarValue> values = entry.Value.VarValues;
                // Only for prediction: with 3 records, an output that has no values gets three
                // zero values. In tuning such an output fails the check below, unless there are no
                // records.
                if (!tuning && values.Count == 0)
                {
                    for (int i = 0; i < RecordCount; i++)
                    {
                        values.Add(new DataSetVarValue());
                    }
                }
                // An output with 2 values against 3 records makes the load return 1, with
                // everything read so far left in place.
                if (values.Count != RecordCount) return 1;
            }
            return 0;
        }

        /// <summary>
        /// Values are kept in element order, so index i is record i in every variable.
        /// </summary>
        private static void ReadVariables(XmlNodeList nodes, Dictionary<string, DataSetVariable> variables)
        {
            foreach (XmlElement node in nodes)
            {
                DataSetVariable variable = new DataSetVariable();
                variable.ID = node.GetAttribute("id");
                variable.Name = node.GetAttribute("name");
                variable.UOM = node.GetAttribute("uom");
                variable.IsYield = node.GetAttribute("isyield") == "true";
                foreach (XmlElement value in node.SelectNodes("varvalues/varvalue"))
                {
                    DataSetVarValue varValue = new DataSetVarValue();
                    varValue.Value = Number(value, "value");
                    variable.VarValues.Add(varValue);
                }
                variables[variable.ID] = variable;
            }
        }

        // The document's root when the file exists, parses and has the expected root name
        private static XmlElement LoadRoot(string file, string rootName)
        {
            if (file == null || !File.Exists(file)) return null;
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(file);
            }
            catch (XmlException)
            {
                // Only parse errors are caught; other failures of Load, such as an unreadable
                // file, are thrown to the caller.
                return null;
            }
            // The root name is compared case-sensitively.
            return doc.DocumentElement.Name == rootName ? doc.DocumentElement : null;
        }

        private static double Number(XmlElement node, string attribute)
        {
            // The invariant culture makes "1.5e3" read as 1500 on any machine and rejects "1,5";
            // an empty attribute throws FormatException, which the loaders turn into 1.
            return double.Parse(node.GetAttribute(attribute), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
