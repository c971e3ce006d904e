/*
 * Generates a text script that tunes reduced-order model outputs against recorded plant data and
 * writes it to a file. Run copies the dataset's inputs and outputs and reads each tuned output's
 * NN input list from the IQ directory. It then builds the script in a shared StringBuilder: one
 * romodel block per tuned output, holding parameters and per-record inputs, followed by
 * sum-of-squares fit objectives, bounding objectives on BETA, GAMMA and ALPHA, optional
 * mass-balance blocks, and a weighted overall objective RECOBJ. Callers must set the dataset,
 * template, submodel, working directory and script file before Run. Dispose deletes the temporary
 * files collected along the way.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;
using BelneLia.Artemis.RSInfrastructure;

namespace BelneLia.Artemis.ROM
{
   public partial class TuningHelper : IDisposable
   {

      /// <summary>
      /// Default weights of the parameter objectives in RECOBJ: lamda_b weights OBJBETA, lamda_g
      /// weights OBJGAMMA, lamda_a weights OBJALPHA, lamda_m weights OBJMISC and lamda_bal weights
      /// OBJBAL. SetTuningSettings may replace each of them.
      /// </summary>
      private double lamda_b = 1e-3;
      private double lamda_g = 1e-1;
      private double lamda_a = 1e-3;
      private double lamda_m = 1e-3;
      private double lamda_bal = 1e-1;
      /// <summary>
      /// Written as ALPHA.LOWER and ALPHA.UPPER of every tuning block; each block's ALPHA itself
      /// starts at 1.
      /// </summary>
      private double alpha_lb = 0.1;
      private double alpha_ub = 10.0;
      private string _SubModelID;
      private RegressionMode _Mode = RegressionMode.NN;
      private string _TemplateID;
      private string _IQDir;
      /// <summary>
      /// Combined with _ScriptFile to give the output path, so both must be set before Run.
      /// </summary>
      private string _WorkingDir = null;
      /// <summary>
      /// Run overwrites this with the dataset's LogFile, and CleanUp deletes whatever file it names
      /// at dispose time.
      /// </summary>
      private string _LogFile = null;
      private string _ScriptFile = null;
      private ROMData _ROMData = null;
      private Dictionary<string, DataSetVariable> _YNN = null;
      /// <summary>
      /// Run fills both dictionaries with copies of the dataset's Inputs and Outputs; every later
      /// method reads them in the same enumeration order.
      /// </summary>
      private Dictionary<string, DataSetVariable> _TuningIndeps = null;
      private Dictionary<string, DataSetVariable> _TuningDeps = null;
      /// <summary>
      /// Minimum and maximum of each variable over all records, keyed by DataSetVariable.ID and
      /// filled by CalculateVarsMinMax. They supply every scale error and bal weight in the script.
      /// </summary>
      private Dictionary<string, double> _VarMins;
      private Dictionary<string, double> _VarMaxs;

      /// <summary>
      /// IDs of outputs that are constant and inputs that are nearly constant across the records;
      /// PreFilterParameters freezes their gammas.
      /// </summary>
      private List<String> _FixedVariableList;

      /// <summary>
      /// Paths CleanUp deletes. Because this is a set, marking the same path twice keeps one entry.
      /// </summary>
      private HashSet<string> _TempFiles;
      /// <summary>
      /// Maps each tuned output key to the NN input IDs read from its IQ file(s). Gammas of inputs
      /// not in an output's list are frozen.
      /// </summary>
      private Dictionary<String, List<String>> DependencyList;
      private StreamWriter _sw = null;

      /// <summary>
      /// Script text shared by all Generate* and ScriptHelper methods. It is recreated at the start
      /// of GenerateScriptForTuning and flushed to disk only at its end.
      /// </summary>
      private StringBuilder _sb = null;
      /// <summary>
      /// Adds the OBJBAL term to RECOBJ. It is assigned only when the template has tunable balance
      /// variables; includeMiscObj likewise adds OBJMISC.
      /// </summary>
      private bool includeBalObj = false;
      private bool includeMiscObj = false;
      /// <summary>
      /// Cached template used by IsTuningVar; it is reloaded only when _TemplateID no longer
      /// matches its ID.
      /// </summary>
      private ROMTemplate rt = null;

      public TuningHelper()
          : base()
      {
         _TempFiles = new HashSet<string>();

      }


      /// <summary>
      /// Returns the first non-zero code from reading the dependency files; otherwise it returns
      /// the code of script generation. Working copies of the dataset's variables are taken here,
      /// so CleanUp never clears the caller's ROMData.
      /// </summary>
      public int Run()
      {
         RSUtility rSUtility = new RSUtility();
         _IQDir = rSUtility.GetIQDir();
         _TuningIndeps = new Dictionary<string, DataSetVariable>(_ROMData.Inputs);
         // Replaces any path given to SetLogFile.
         _LogFile = _ROMData.LogFile;
         _TuningDeps = new Dictionary<string, DataSetVariable>(_ROMData.Outputs);
         int returncode = GetDependencyList();
         if (returncode != 0)
         {
            return returncode;
         }
         // YieldTuning only changes the YIELD argument written into each romodel block.
         if (_ROMData.YieldTuning)
         {
            return GenerateScriptForTuning(true);
         }
         return GenerateScriptForTuning(false);
      }

      public void SetWorkingDir(string dir)
      {
         _WorkingDir = dir;
      }

      /// <summary>
      /// The file is queued for deletion even though Run later points _LogFile at the dataset's log
      /// file.
      /// </summary>
      public virtual void SetLogFile(string file)
      {
         _LogFile = file;
         MarkAsTemp(file);
      }

      public void SetScriptFile(string file)
      {
         _ScriptFile = file;

      }

      public void SetDataSet(ROMData dataset)
      {
         _ROMData = dataset;
      }

      public void SetTemplate(string rxTemplate)
      {
         _TemplateID = rxTemplate;
      }

      public void SetMode(RegressionMode mode)
      {
         _Mode = mode;
      }

      public void SetSubModelID(string id)
      {
         _SubModelID = id;
      }



      /// <summary>
      /// Overrides each default only when its key is present, so absent keys keep the field values.
      /// It needs SetDataSet first, and must run before Run for the values to reach the script,
      /// since Run does not call it.
      /// </summary>
      public void SetTuningSettings()
      {
         if (_ROMData.ModelTuningSettings.ContainsKey("lamda_beta"))
         {
            lamda_b = _ROMData.ModelTuningSettings["lamda_beta"];
         }
         if (_ROMData.ModelTuningSettings.ContainsKey("lamda_gamma"))
         {
            lamda_g = _ROMData.ModelTuningSettings["lamda_gamma"];
         }

         if (_ROMData.ModelTuningSettings.ContainsKey("lamda_alpha"))
         {
            lamda_a = _ROMData.ModelTuningSettings["lamda_alpha"];
         }

         if (_ROMData.ModelTuningSettings.ContainsKey("lamda_misc"))
         {
            lamda_m = _ROMData.ModelTuningSettings["lamda_misc"];
         }

         if (_ROMData.ModelTuningSettings.ContainsKey("lamda_bal"))
         {
            lamda_bal = _ROMData.ModelTuningSettings["lamda_bal"];
         }

         if (_ROMData.ModelTuningSettings.ContainsKey("alpha_lb"))
         {
            alpha_lb = _ROMData.ModelTuningSettings["alpha_lb"];
         }

         if (_ROMData.ModelTuningSettings.ContainsKey("alpha_ub"))
         {
            alpha_ub = _ROMData.ModelTuningSettings["alpha_ub"];
         }

      }
      /// <summary>
      /// Builds DependencyList for every tuned output and stops after the first output whose file
      /// is missing. That output still gets an entry holding whatever inputs were read before the
      /// failure, and 1 is returned to Run.
      /// </summary>
      private int GetDependencyList()
      {
         DependencyList = new Dictionary<string, List<string>>();
         int returncode = 0;
         foreach (KeyValuePair<string, DataSetVariable> kvp in _TuningDeps)
         {
            if (returncode != 0)
               break;

            String key = kvp.Key;
            if (IsTuningVar(key) == false)
            {
               continue;
            }
            List<String> var_neigh = new List<string>();
            // For FCC templates, these four outputs take the union of the inputs of their TOTAL
            // and DIFF models; for example, LCNFRAC reads LCNFRACTOTAL.txt and then
            // LCNFRACDIFF.txt.
            if (key == "LCNFRAC" && _TemplateID.Substring(0, 3) == "FCC")
            {
               returncode = GetIndepsForNNDiff("LCNFRACTOTAL", "LCNFRACDIFF", var_neigh);
            }
            else if (key == "C5SFRAC" && _TemplateID.Substring(0, 3) == "FCC")
            {
               returncode = GetIndepsForNNDiff("C5SFRACTOTAL", "C5SFRACDIFF", var_neigh);
            }
            else if (key == "MCNFRAC" && _TemplateID.Substring(0, 3) == "FCC")
            {
               returncode = GetIndepsForNNDiff("MCNFRACTOTAL", "MCNFRACDIFF", var_neigh);
            }
            else if (key == "HCNFRAC" && _TemplateID.Substring(0, 3) == "FCC")
            {
               returncode = GetIndepsForNNDiff("HCNFRACTOTAL", "HCNFRACDIFF", var_neigh);
            }
            else
            {
               returncode = GetIndepsForNN(key, var_neigh);
            }

            DependencyList[key] = var_neigh;
         }
         return returncode;
      }



      /// <summary>
      /// Adds the inputs of the NN model for key, listed one a line in
      /// IQ/<submodel>/<key>.txt, that the list does not hold yet. Returns 1 when the file is
      /// missing.
      /// </summary>
      private int GetIndepsForNN(string key, List<string> indeps)
      {
         // The path is IQ directory, then submodel ID, then key plus ".txt".
         string file = Path.Combine(_IQDir, _SubModelID, key + ".txt");
         if (File.Exists(file) == false)
         {
            return 1;
         }
         foreach (string line in File.ReadAllLines(file))
         {
            string id = line.Trim();
            // Blank lines are skipped and duplicates are dropped, which keeps the union built by
            // GetIndepsForNNDiff free of repeats.
            if (id.Length > 0 && indeps.Contains(id) == false)
            {
               indeps.Add(id);
            }
         }
         return 0;
      }

      /// <summary>
      /// The inputs of both the TOTAL and the DIFF model, stopping at the first failure.
      /// </summary>
      private int GetIndepsForNNDiff(string total, string diff, List<string> indeps)
      {
         int returncode = GetIndepsForNN(total, indeps);
         if (returncode != 0)
         {
            return returncode;
         }
         return GetIndepsForNN(diff, indeps);
      }

      /// <summary>
      /// Writes the tuning script: a tuning block per tuned output with its parameters and record
      /// inputs, the fit and bounding objectives, the mass-balance blocks when the template has
      /// balance variables, and the overall objective to minimize.
      /// </summary>
      private int GenerateScriptForTuning(bool yieldTuning)
      {
         _sb = new StringBuilder();
         // Must come first: the scale errors, PreFilterParameters and the bal weights all read
         // _VarMins, _VarMaxs and _FixedVariableList.
         CalculateVarsMinMax();

         _sb.AppendLine("// " + DateTime.Now);
         _sb.AppendLine("load lib \"" + Path.Combine(new RSUtility().GetExeDir(), "romodel.dll") + "\"");

         Dictionary<string, double> inputs = new Dictionary<string, double>();
         foreach (KeyValuePair<string, DataSetVariable> kvpDep in _TuningDeps)
         {
            string depVar = kvpDep.Key;
            if (IsTuningVar(depVar) == false)
            {
               continue;
            }
            // Every later objective and connection names the output's parameters through this TB_
            // prefix, so the naming must stay in step across methods.
            string block = "TB_" + depVar;
            _sb.AppendLine("add block " + block + " as romodel([SUBID:" + _SubModelID + ",DEPID:" + depVar + ",MODE:" + _Mode
                           + ",RECORDS:" + _ROMData.RecordCount + ",YIELD:" + yieldTuning + "])");
            _sb.AppendLine(block + ".ALPHA=1");
            _sb.AppendLine(block + ".ALPHA.LOWER=" + alpha_lb.ToString(CultureInfo.InvariantCulture));
            _sb.AppendLine(block + ".ALPHA.UPPER=" + alpha_ub.ToString(CultureInfo.InvariantCulture));
            _sb.AppendLine(block + ".BETA=0");

            foreach (KeyValuePair<string, DataSetVariable> kvp in _TuningIndeps)
            {
               if (IsTuningVar(kvp.Key) == false)
               {
                  continue;
               }
               _sb.AppendLine(block + ".GAMMA_" + kvp.Key + "=0");
               // Inputs outside the output's NN model keep a zero gamma
               if (DependencyList.ContainsKey(depVar) && DependencyList[depVar].Contains(kvp.Key) == false)
               {
                  _sb.AppendLine(block + ".GAMMA_" + kvp.Key + ".SPEC = CONST");
               }
            }

            // For each record i, every dataset input (tuning or not) is written as
            // <block>.<input>_<i> with its unit. The shared inputs dictionary is refilled for each
            // record, so its values always belong to the current record.
            for (int i = 0; i < _ROMData.RecordCount; ++i)
            {
               SetUpTuningInputs(i, inputs);
               foreach (KeyValuePair<string, double> kvp in inputs)
               {
                  _sb.AppendLine(block + "." + kvp.Key + "_" + i + "=" + kvp.Value.ToString(CultureInfo.InvariantCulture)
                                 + " {" + _TuningIndeps[kvp.Key].UOM + "}");
               }
            }
         }

         // Placed after all TB_ blocks and their GAMMA parameters are written, so its wildcard
         // SPEC lines follow the parameters they name.
         PreFilterParameters();

         // The OBJ numbering here must match GenerateScriptLinearObj, which walks the same
         // dictionary with the same filter to refer to OBJ0, OBJ1 and so on.
         int objIndex = 0;
         foreach (KeyValuePair<string, DataSetVariable> kvpDep in _TuningDeps)
         {
            if (IsTuningVar(kvpDep.Key) == true)
            {
               GenerateScriptSSObj(objIndex, kvpDep.Key);
               ++objIndex;
            }
         }

         GenerateScriptForParamBounding();

         ROMTemplateHelper romTemplateHelper = new ROMTemplateHelper();
         // Balance blocks BAL_0 to BAL_{n-1} are added only when the template has tunable
         // mass-balance variables; otherwise neither the connections nor OBJBAL are written.
         if (romTemplateHelper.GetTunableMassBalanceVariables(_TemplateID).Count > 0)
         {
            for (int i = 0; i < _ROMData.RecordCount; ++i)
            {
               _sb.AppendLine("add block BAL_" + i + " as robalance([SUBID:" + _SubModelID + "])");
            }
            // COK templates use ScriptHelper_COK and all other templates use ScriptHelper_VB; the
            // two write the same kinds of lines.
            if (_TemplateID.Contains("COK") == true)
            {
               ScriptHelper_COK();
            }
            else
            {
               ScriptHelper_VB();
            }
            // GenerateScriptBalObj writes OBJBAL only for FCC, REF and HCR templates, and this
            // flag keeps RECOBJ from referring to an OBJBAL that was never written.
            includeBalObj = _TemplateID.Contains("FCC") || _TemplateID.Contains("REF") || _TemplateID.Contains("HCR");
            GenerateScriptBalObj();
         }

         GenerateScriptLinearObj();
         _sb.AppendLine("minimize RECOBJ");
         _sb.AppendLine("solver DMO");

         // The script file is marked temporary, so Dispose removes it unless HYPDEBUG is set.
         string file = Path.Combine(_WorkingDir, _ScriptFile);
         _sw = new StreamWriter(file);
         _sw.Write(_sb.ToString());
         _sw.Close();
         MarkAsTemp(file);
         return 0;
      }

      /// <summary>
      /// The output's range over all records becomes its scale error and the weight of every term;
      /// for example, values from 0.2 to 0.5 give 0.3. Each record adds a term that compares the
      /// block's Y_i with the measured value.
      /// </summary>
      private int GenerateScriptSSObj(int objIndex, string depVar)
      {
         int returncode = 0;
         double sd = DefaultScaleError(depVar);

         _sb.AppendLine("TB_" + depVar + ".VAR_SCALE_ERROR=" + Convert.ToString(sd, CultureInfo.InvariantCulture));

         _sb.AppendLine("sum squares objective OBJ" + objIndex + " = [ \\");
         for (int i = 0; i < _ROMData.RecordCount; ++i)
         {
            returncode = GenerateScriptSSObjTem(depVar, i, sd);
            if (returncode != 0)
            {
               return returncode;
            }
         }
         // Closes the bracket list that each term line continues with a trailing backslash.
         _sb.AppendLine(@"]");
         return 0;
      }

      /// <summary>
      /// Writes a term such as [TERM0,TB_X.Y_0,0.35,0.3],\ and omits the comma after the last
      /// record, so the list stays well formed.
      /// </summary>
      private int GenerateScriptSSObjTem(string depVar, int datasetIndex, double sd)
      {

         string sbtem;
         double depValue = _TuningDeps[depVar].VarValues[datasetIndex].Value;

         sbtem = "[TERM" + datasetIndex + ",TB_" + depVar + ".Y_" + datasetIndex + "," +
                                             Convert.ToString(depValue, System.Globalization.CultureInfo.InvariantCulture) + "," +
                                             Convert.ToString(sd, System.Globalization.CultureInfo.InvariantCulture) + @"]";
         if (datasetIndex < _ROMData.RecordCount - 1)
            sbtem += ",";

         sbtem += " \\";
         _sb.AppendLine(sbtem);

         return 0;
      }

      /// <summary>
      /// Builds OBJBAL from one measured balance output per record, weighted by its range over the
      /// records. FCC templates use H2SFRAC and REF or HCR templates use FGSFRAC, and that output
      /// must exist in the dataset outputs. Because FCC is tested first, a template ID containing
      /// both FCC and REF gets the H2SFRAC objective.
      /// </summary>
      private int GenerateScriptBalObj()
      {
         String sbtem;
         if (_TemplateID.Contains("FCC") == true)
         {
            DataSetVariable h2sFrac = _TuningDeps["H2SFRAC"];
            _sb.AppendLine("sum squares objective OBJBAL = [ \\");
            for (int i = 0; i < _ROMData.RecordCount; ++i)
            {
               double depValue = h2sFrac.VarValues[i].Value;
               double errstd = 1.0;
               double minValue = 0;
               double maxValue = 1;
               // TryGetValue sets the out value to 0 when the ID is missing, which overrides the
               // initial 0 and 1 here. Both bounds then come out 0, and errstd stays at 1.
               _VarMins.TryGetValue(h2sFrac.ID, out minValue);
               _VarMaxs.TryGetValue(h2sFrac.ID, out maxValue);

               if (maxValue != minValue)
                  errstd = maxValue - minValue;

               sbtem = "[TERM" + i + ", BAL_" + i + ".H2SFRAC" + "," + Convert.ToString(depValue, System.Globalization.CultureInfo.InvariantCulture)
                                       + "," + Convert.ToString(errstd, System.Globalization.CultureInfo.InvariantCulture) + @"]";
               if (i < _ROMData.RecordCount - 1)
                  sbtem += ",";
               sbtem += " \\";
               _sb.AppendLine(sbtem);
            }
            _sb.AppendLine(@"]");
         }
         else if (_TemplateID.Contains("REF") == true)
         {
            DataSetVariable fgsFrac = _TuningDeps["FGSFRAC"];
            _sb.AppendLine("sum squares objective OBJBAL = [ \\");
            for (int i = 0; i < _ROMData.RecordCount; ++i)
            {
               double depValue = fgsFrac.VarValues[i].Value;
               double errstd = 1.0;
               double minValue = 0;
               double maxValue = 1;
               _VarMins.TryGetValue(fgsFrac.ID, out minValue);
               _VarMaxs.TryGetValue(fgsFrac.ID, out maxValue);

               if (maxValue != minValue)
                  errstd = maxValue - minValue;


               sbtem = "[TERM" + i + ", BAL_" + i + ".FGSFRAC" + "," + Convert.ToString(depValue, System.Globalization.CultureInfo.InvariantCulture)
                                       + "," + Convert.ToString(errstd, System.Globalization.CultureInfo.InvariantCulture) + @"]";
               if (i < _ROMData.RecordCount - 1)
                  sbtem += ",";
               sbtem += " \\";
               _sb.AppendLine(sbtem);
            }
            _sb.AppendLine(@"]");
         }
         else if (_TemplateID.Contains("HCR") == true)
         {
            DataSetVariable fgsFrac = _TuningDeps["FGSFRAC"];
            _sb.AppendLine("sum squares objective OBJBAL = [ \\");
            for (int i = 0; i < _ROMData.RecordCount; ++i)
            {
               double depValue = fgsFrac.VarValues[i].Value;
               double errstd = 1.0;
               double minValue = 0;
               double maxValue = 1;
               _VarMins.TryGetValue(fgsFrac.ID, out minValue);
               _VarMaxs.TryGetValue(fgsFrac.ID, out maxValue);

               if (maxValue != minValue)
                  errstd = maxValue - minValue;

               sbtem = "[TERM" + i + ", BAL_" + i + ".FGSFRAC" + "," + Convert.ToString(depValue, System.Globalization.CultureInfo.InvariantCulture)
                                       + "," + Convert.ToString(errstd, System.Globalization.CultureInfo.InvariantCulture) + @"]";
               if (i < _ROMData.RecordCount - 1)
                  sbtem += ",";
               sbtem += " \\";
               _sb.AppendLine(sbtem);
            }
            _sb.AppendLine(@"]");
         }




         return 0;
      }

      /// <summary>
      /// OBJERR sums every OBJ&lt;k&gt; fit objective with weight 1. RECOBJ, which the solver
      /// minimizes, adds OBJERR at weight 1 to OBJBETA, OBJGAMMA and OBJALPHA at their lamda
      /// weights. OBJMISC and OBJBAL are added only when their flags are set.
      /// </summary>
      private int GenerateScriptLinearObj()
      {
         _sb.AppendLine("linear objective OBJERR = [ \\");

         string sbtem;
         int objCount = 0;
         foreach (KeyValuePair<string, DataSetVariable> kvp in _TuningDeps)
         {
            string key = kvp.Key;
            if (IsTuningVar(key) == false)
            {
               continue;
            }

            // Separators go before every term but the first, so no tuned output leaves no stray
            // comma.
            if (objCount != 0)
            {
               _sb.AppendLine(", \\");
            }

            sbtem = "[TERM" + objCount.ToString(CultureInfo.InvariantCulture) + ",OBJ" + objCount.ToString(CultureInfo.InvariantCulture) + "," + 1 + "]";
            _sb.Append(sbtem);
            ++objCount;
         }
         _sb.AppendLine("\\");
         _sb.AppendLine(@"]");


         _sb.AppendLine("linear objective RECOBJ = [ \\");
         sbtem = "[TERM" + 0 + ",OBJERR " + "," + 1 + "], \\";
         _sb.AppendLine(sbtem);

         sbtem = "[TERM" + 1 + ",OBJBETA " + "," + lamda_b.ToString(System.Globalization.CultureInfo.InvariantCulture) + "], \\";
         _sb.AppendLine(sbtem);

         sbtem = "[TERM" + 2 + ",OBJGAMMA " + "," + lamda_g.ToString(System.Globalization.CultureInfo.InvariantCulture) + "], \\";
         _sb.AppendLine(sbtem);

         // OBJBAL takes TERM4, or TERM5 when OBJMISC already holds TERM4, so term indices stay
         // consecutive.
         int miscCounter = 4;
         sbtem = "[TERM" + 3 + ",OBJALPHA " + "," + lamda_a.ToString(System.Globalization.CultureInfo.InvariantCulture) + @"]";
         _sb.Append(sbtem);
         if (includeMiscObj == true)
         {
            _sb.AppendLine(", \\");

            miscCounter = 5;
            sbtem = "[TERM" + 4 + ",OBJMISC " + "," + lamda_m.ToString(System.Globalization.CultureInfo.InvariantCulture) + @"]";
            _sb.Append(sbtem);

         }
         if (includeBalObj == true)
         {
            _sb.AppendLine(", \\");
            sbtem = "[TERM" + miscCounter + ",OBJBAL " + "," + lamda_bal.ToString(System.Globalization.CultureInfo.InvariantCulture) + @"]";
            _sb.Append(sbtem);
         }

         _sb.AppendLine(" \\");
         _sb.AppendLine(@"]");

         return 0;
      }

      private int MarkAsTemp(string file)
      {
         _TempFiles.Add(file);
         return 0;
      }
      /// <summary>
      /// Clears only the working copies made in Run, then deletes the log file currently named by
      /// _LogFile.
      /// </summary>
      private void CleanUp()
      {
         // Run copies the dataset's Inputs and Outputs into these, so clearing them leaves the
         // ROMData passed to SetDataSet whole.
         if (_YNN != null)
         {
            _YNN.Clear();
            _YNN = null;
         }
         if (_TuningIndeps != null)
         {
            _TuningIndeps.Clear();
            _TuningIndeps = null;
         }
         if (_TuningDeps != null)
         {
            _TuningDeps.Clear();
            _TuningDeps = null;
         }
         if (System.IO.File.Exists(_LogFile))
         {
            System.IO.File.Delete(_LogFile);
         }

         if (_TempFiles != null)
         {
            // When HYPDEBUG is set, no file is deleted and the set is still replaced by an empty
            // one, so the files stay on disk and are forgotten. Otherwise existing files are
            // deleted and only paths that did not exist are kept.
            bool deleteFiles = System.Environment.GetEnvironmentVariable("HYPDEBUG") == null;
            HashSet<string> newTempFiles = new HashSet<string>();
            foreach (string f in _TempFiles)
            {
               if (deleteFiles)
               {
                  if (File.Exists(f))
                  {
                     File.Delete(f);
                  }
                  else
                  {
                     newTempFiles.Add(f);
                  }
               }
            }
            _TempFiles = newTempFiles;
         }
      }
      /// <summary>
      /// Fills inputs with record index's value for every dataset input, overwriting the previous
      /// record's entries under the same keys.
      /// </summary>
      private int SetUpTuningInputs(int index, Dictionary<string, double> inputs)
      {
         double val;
         foreach (KeyValuePair<String, DataSetVariable> kvp in _TuningIndeps)
         {
            val = kvp.Value.GetValues()[index];
            inputs[kvp.Key] = val;

         }
         return 0;

      }

      /// <summary>
      /// Appends msg and then a line break to the current log file.
      /// </summary>
      private void WriteLog(string msg)
      {
         File.AppendAllText(_LogFile, msg);
         File.AppendAllText(_LogFile, Environment.NewLine);

      }
      /// <summary>
      /// A variable is tuned when its template entry has NN set. For REF templates, the four
      /// hydrogen variables listed are always excluded before the template is consulted.
      /// </summary>
      private Boolean IsTuningVar(String varID)
      {

         if(_TemplateID.Contains("REF"))
         {
             if(varID=="RFTHYD" || varID=="RF1HYD" || varID=="RF2HYD" || varID=="RAFHYD")
                 return false;
         }

         ROMTemplateHelper romTemplateHelper = new ROMTemplateHelper();
         if (rt == null)
         {
            rt = romTemplateHelper.GetTemplate(_TemplateID);
         }
         else if (rt.ID != _TemplateID)
         {
            rt = romTemplateHelper.GetTemplate(_TemplateID);
         }

         return rt.GetVariable(varID).NN;

      }


      /// <summary>
      /// First links each tuned balance output's Y_i to the same-named variable of BAL_i. Then, for
      /// every record, it writes the converted FEEDMASS and FEEDSUL inputs and the converted
      /// measured value of every balance output into BAL_i. That includes balance outputs that are
      /// not tuned. FEEDMASS and FEEDSUL must be present among the dataset inputs.
      /// </summary>
      private int ScriptHelper_VB()
      {
         string depVar, templateBalID;
         double depValue, feedmass, feedsul;
         String sbtem;

         ROMTemplateHelper romTemplateHelper = new ROMTemplateHelper();
         List<String> lsBal = romTemplateHelper.GetTunableMassBalanceVariables(_TemplateID);



         foreach (KeyValuePair<String, DataSetVariable> kvp in _TuningDeps)
         {
            if (lsBal.Contains(kvp.Key) == false || IsTuningVar(kvp.Key) == false)
            {
               continue;
            }


            for (Int32 i = 0; i < _ROMData.RecordCount; ++i)
            {
               sbtem = "[TB_" + kvp.Key + ".Y_" + i + @",BAL_" + i + @"." + kvp.Key + "]";
               sbtem = "add conn " + sbtem;
               _sb.AppendLine(sbtem);
            }
         }

         for (int i = 0; i < _ROMData.RecordCount; ++i)
         {
            templateBalID = "BAL_" + i;


            feedmass = _TuningIndeps["FEEDMASS"].GetValues()[i];
            feedsul = _TuningIndeps["FEEDSUL"].GetValues()[i];

            // Values go through the variable's UOM conversion, unlike the per-record romodel
            // inputs, which are written raw with a unit tag.
            double val = _TuningIndeps["FEEDMASS"].ConvertUOMValues(feedmass);
            sbtem = templateBalID + ".FEEDMASS=" + val.ToString(CultureInfo.InvariantCulture);
            _sb.AppendLine(sbtem);

            val = _TuningIndeps["FEEDSUL"].ConvertUOMValues(feedsul);
            sbtem = templateBalID + ".FEEDSUL=" + val.ToString(CultureInfo.InvariantCulture);
            _sb.AppendLine(sbtem);

            foreach (KeyValuePair<String, DataSetVariable> kvp in _TuningDeps)
            {
               depVar = kvp.Key;
               if (lsBal.Contains(depVar))
               {
                  depValue = kvp.Value.GetValues()[i];

                  val = kvp.Value.ConvertUOMValues(depValue);
                  sbtem = templateBalID + "." + depVar + "=" + val.ToString(CultureInfo.InvariantCulture);
                  _sb.AppendLine(sbtem);
               }
            }


         }


         lsBal.Clear();
         return 0;

      }



      /// <summary>
      /// Writes the same connections and per-record FEEDMASS, FEEDSUL and balance-output values as
      /// ScriptHelper_VB.
      /// </summary>
      private int ScriptHelper_COK()
      {

         string depVar, templateBalID;
         double depValue, feedmass, feedsul;
         String sbtem;

         ROMTemplateHelper romTemplateHelper = new ROMTemplateHelper();
         List<String> lsBal = romTemplateHelper.GetTunableMassBalanceVariables(_TemplateID);


         foreach (KeyValuePair<String, DataSetVariable> kvp in _TuningDeps)
         {
            if (lsBal.Contains(kvp.Key)==false || IsTuningVar(kvp.Key)==false)
            {
               continue;
            }


            for (Int32 i = 0; i < _ROMData.RecordCount; ++i)
            {
               sbtem = "[TB_" + kvp.Key + ".Y_" + i + @",BAL_" + i + @"." + kvp.Key + "]";
               sbtem = "add conn " + sbtem;
               _sb.AppendLine(sbtem);

            }
         }

         for (int i = 0; i < _ROMData.RecordCount; ++i)
         {
            templateBalID = "BAL_" + i;
         

            feedmass = _TuningIndeps["FEEDMASS"].GetValues()[i];
            feedsul = _TuningIndeps["FEEDSUL"].GetValues()[i];

            double val = _TuningIndeps["FEEDMASS"].ConvertUOMValues(feedmass);
            sbtem = templateBalID + ".FEEDMASS=" + val.ToString(CultureInfo.InvariantCulture);
            _sb.AppendLine(sbtem);

            val = _TuningIndeps["FEEDSUL"].ConvertUOMValues(feedsul);
            sbtem = templateBalID + ".FEEDSUL=" + val.ToString(CultureInfo.InvariantCulture);
            _sb.AppendLine(sbtem);



            foreach (KeyValuePair<String, DataSetVariable> kvp in _TuningDeps)
            {
               depVar = kvp.Key;
               if (lsBal.Contains(depVar))
               {
                  depValue = kvp.Value.GetValues()[i];
                  val = kvp.Value.ConvertUOMValues(depValue);
                  sbtem = templateBalID + "." + depVar + "=" + val.ToString(CultureInfo.InvariantCulture);
                  _sb.AppendLine(sbtem);
               }
            }
            

         }


         lsBal.Clear();
         return 0;

      }

      /// <summary>
      /// Scans every record of every output and input and stores its range under the variable's ID.
      /// Later lookups by dictionary key assume the key equals that ID. With zero records, min
      /// stays 1e10 and max stays -1e10, so no variable is marked fixed.
      /// </summary>
      private int CalculateVarsMinMax()
      {
         _VarMins = new Dictionary<string, double>();
         _VarMaxs = new Dictionary<string, double>();

         _FixedVariableList = new List<string>();
         double max, min, cur;
         DataSetVariable curVar;
         int i;
         int count = _ROMData.RecordCount;
         foreach (KeyValuePair<string, DataSetVariable> kvp in _TuningDeps)
         {
            min = 1e10;
            max = -1e10;
            for (i = 0; i < count; ++i)
            {
               cur = kvp.Value.VarValues[i].Value;
               min = (min < cur) ? min : cur;
               max = (max > cur) ? max : cur;
            }
            _VarMins[kvp.Value.ID] = min;
            _VarMaxs[kvp.Value.ID] = max;

            // Outputs count as fixed only when every record has exactly the same value.
            if (min == max)
            {
               _FixedVariableList.Add(kvp.Value.ID);
            }

         }

         foreach (KeyValuePair<string, DataSetVariable> kvp in _TuningIndeps)
         {
            min = 1e10;
            max = -1e10;
            curVar = kvp.Value;
            for (i = 0; i < count; ++i)
            {
               cur = curVar.VarValues[i].Value;
               min = (min < cur) ? min : cur;
               max = (max > cur) ? max : cur;
            }
            _VarMins[kvp.Value.ID] = min;
            _VarMaxs[kvp.Value.ID] = max;
            // Indeps count as fixed when their spread is within 0.01% of max, not only on exact
            // equality. Min 99.995 and max 100 give 1 - 0.99995 = 5e-5, so that variable is fixed;
            // one that is zero in every record gives no ratio and is fixed by the equality.
            if (min == max || Math.Abs(1.0 - (min / max)) < 0.0001)
            {
               _FixedVariableList.Add(kvp.Value.ID);
            }

         }

         return 0;
      }

      /// <summary>
      /// Writes three sum-of-squares objectives that pull parameters toward their starts: each BETA
      /// toward 0 weighted by its output's range, each GAMMA toward 0 weighted by
      /// DefaultGammaScaleError, and each ALPHA toward 1. After each objective it writes the
      /// matching *_SCALE_ERROR lines with the same weights.
      /// </summary>
      private int GenerateScriptForParamBounding()
      {
         _sb.AppendLine("//==========   Generate Script for bounding parameters =================");
         string beta;

         Dictionary<string, double> betaById = new Dictionary<string, double>();


         beta = "sum squares objective OBJBETA" + @"= [\";
         _sb.AppendLine(beta);

         int cnt = 0;

         foreach (KeyValuePair<string, DataSetVariable> kvpDep in _TuningDeps)
         {
            if (IsTuningVar(kvpDep.Key) == false)
            {
               continue;
            }

            if (cnt != 0)
            {
               _sb.AppendLine(@", \");
            }
            double max, min;
            double ssErr;
            string key = kvpDep.Value.ID;
            _VarMins.TryGetValue(key, out min);
            _VarMaxs.TryGetValue(key, out max);
            ssErr = 1.0;

            // A constant output gives a zero range, so it falls back to 1 to keep the weight
            // non-zero.
            if (max != min)
               ssErr = max - min;
            // Kept so the BETA_SCALE_ERROR lines below reuse exactly the weights written into
            // OBJBETA.
            betaById[kvpDep.Value.ID] = ssErr;
            beta = "[" + "T" + cnt + @"_0" + "," + "TB_" + kvpDep.Value.ID + @".BETA " + ", 0,"
               + Convert.ToString(ssErr, System.Globalization.CultureInfo.InvariantCulture) + @"]";

            _sb.Append(beta);
            ++cnt;
         }
         _sb.AppendLine(@"\");
         _sb.AppendLine(@"]");

         foreach (KeyValuePair<string, DataSetVariable> kvpDep in _TuningDeps)
         {
            if (IsTuningVar(kvpDep.Key) == false)
            {
               continue;
            }
            _sb.AppendLine("TB_" + kvpDep.Value.ID + ".BETA_SCALE_ERROR=" + Convert.ToString(betaById[kvpDep.Value.ID], System.Globalization.CultureInfo.InvariantCulture));

         }

         string gamma;
         gamma = "sum squares objective OBJGAMMA" + @"= [\";
         _sb.AppendLine(gamma);

         // Gamma terms are named T<output index>_<input index + 1>; for example, the second tuning
         // input of the first output gives T0_2. The _0 suffix used by the BETA and ALPHA terms is
         // left free.
         int i = 0; //for col
         int j; //for row

         foreach (KeyValuePair<string, DataSetVariable> kvpDep in _TuningDeps)
         {
            if (IsTuningVar(kvpDep.Key) == false)
            {
               continue;
            }

            j = 0;
            foreach (KeyValuePair<string, DataSetVariable> kvp in _TuningIndeps)
            {
               if (IsTuningVar(kvp.Key) == false)
               {
                  continue;
               }
               // A comma goes before every term except the very first of the whole objective,
               // across all outputs.
               if (i != 0 || j != 0)
               {
                  _sb.AppendLine(@", \");
               }
               String depid = kvpDep.Value.ID;
               String indepid = kvp.Value.ID;
               double val = DefaultGammaScaleError(depid, indepid);
               gamma = "[" + "T" + i + "_" + (j + 1) + "," + "TB_" + kvpDep.Value.ID + ".GAMMA_" + indepid + ", 0, " +
                           Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture) + @"]";

               _sb.Append(gamma);
               ++j;
            }
            ++i;
         }

         _sb.AppendLine(@"\");
         _sb.AppendLine(@"]");


         foreach (KeyValuePair<string, DataSetVariable> kvpDep in _TuningDeps)
         {
            if (IsTuningVar(kvpDep.Key) == false)
            {
               continue;
            }
            foreach (KeyValuePair<string, DataSetVariable> kvp in _TuningIndeps)
            {
               if (IsTuningVar(kvp.Key) == false)
               {
                  continue;
               }
               String depid = kvpDep.Value.ID;
               String indepid = kvp.Value.ID;
               double val = DefaultGammaScaleError(depid, indepid);
               _sb.AppendLine("TB_" + kvpDep.Value.ID + "." + kvp.Value.ID + "_GAMMA_SCALE_ERROR=" + Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture));

            }
         }



         string alphaBounds;
         alphaBounds = "sum squares objective OBJALPHA" + @"= [\";
         _sb.AppendLine(alphaBounds);

         i = 0;

         foreach (KeyValuePair<string, DataSetVariable> kvpDep in _TuningDeps)
         {

            if (IsTuningVar(kvpDep.Key) == false)
            {
               continue;
            }
            if (i != 0)
            {
               _sb.AppendLine(", \\");
            }

            // Alpha has both target and weight fixed at 1.0
            alphaBounds = "[" + "T" + i + @"_0" + "," + "TB_" + kvpDep.Value.ID + @".ALPHA " + @", 1.0, 1.0]";
            i = i + 1;

            _sb.Append(alphaBounds);
         }

         _sb.AppendLine(@"\");
         _sb.AppendLine(@"]");

         foreach (KeyValuePair<string, DataSetVariable> kvpDep in _TuningDeps)
         {
            if (IsTuningVar(kvpDep.Key) == false)
            {
               continue;
            }
            _sb.AppendLine("TB_" + kvpDep.Value.ID + ".ALPHA_SCALE_ERROR=1.0");

         }

         return 0;
      }
      /// <summary>
      /// Freezes every gamma of an output that is constant over the records, and freezes the gamma
      /// of a nearly constant input in every block. Both cases leave nothing to fit against.
      /// </summary>
      private int PreFilterParameters()
      {
         string sbtem;
         foreach (KeyValuePair<string, DataSetVariable> kvpDep in _TuningDeps)
         {
            if (IsTuningVar(kvpDep.Key) == true)
            {
                if (_FixedVariableList.Contains(kvpDep.Key))
                {
                    sbtem = "TB_" + kvpDep.Value.ID + ".GAMMA_*.SPEC = CONST";
                    _sb.AppendLine(sbtem);
                }
               
            }
        }

        foreach (KeyValuePair<string, DataSetVariable> kvp in _TuningIndeps)
        {
            if (IsTuningVar(kvp.Key) == true)
            {
                if (_FixedVariableList.Contains(kvp.Key))
                {
                    sbtem = "TB_*.GAMMA_" + kvp.Value.ID + ".SPEC = CONST";
                    _sb.AppendLine(sbtem);
                }
            }
        }
        return 0;
      }

      /// <summary>
      /// Returns the output's range over the records, or 1 when it is constant or has no stored
      /// range.
      /// </summary>
      private double DefaultScaleError(string depVar)
      {
         double minValue = 0;
         double maxValue = 1;
         double errstd = 1.0;
         _VarMins.TryGetValue(depVar, out minValue);
         _VarMaxs.TryGetValue(depVar, out maxValue);
         if (maxValue != minValue)
            errstd = maxValue - minValue;

         return errstd;
      }

      /// <summary>
      /// The ratio of output range to input range scales a gamma to the units of its pair; for
      /// example, an output from 0.2 to 0.5 and an input from 100 to 400 give 0.3 / 300 = 0.001. A
      /// constant input gives 1e-6, tested first so that a zero range is never used as a divisor,
      /// and a constant output gives 1.
      /// </summary>
      private double DefaultGammaScaleError(string depid, string indepid)
      {
         double mind, maxd, mini, maxi, val;

         _VarMins.TryGetValue(depid, out mind);

         _VarMaxs.TryGetValue(depid, out maxd);

         _VarMins.TryGetValue(indepid, out mini);

         _VarMaxs.TryGetValue(indepid, out maxi);

         if (maxi == mini)
            val = 1.0E-6;
         else if (maxd == mind)
            val = 1.0;
         else
            val = (maxd - mind) / (maxi - mini);

         return val;
      }

      /// <summary>
      /// CleanUp runs whatever the value of disposing.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         CleanUp();
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

   }
}
