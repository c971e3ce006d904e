/*
 * Drives a simulation engine, reached through OOMFProxy, either to predict outputs for each record
 * of a dataset or to tune model factors against that dataset, and writes the results as XML.
 * Callers first set file paths, the working directory, the mode and other settings through the Set
 * methods, then call Run. Run creates fresh ROMData and dispatches to Predict or Tune, which load
 * the dataset, start the proxy and create a simulation. Those steps write .ebs scripts into the
 * working directory, invoke them through the proxy, solve, and read values back into ROMData
 * before the results are written. Dispose or the finalizer shuts the proxy down, clears the data
 * and deletes the recorded temporary scripts; ConvertHYPlanFileUnits is a separate entry point
 * that rewrites a simulation file's units from the dataset.
 */
using System;
using System.Threading;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;
using BelneLia.Artemis.RSInfrastructure;

namespace BelneLia.Artemis.ROM
{
    public partial class ArtemisROM : IROM, IDisposable
    {
        /// <summary>
        /// Selects the branch Run takes: PREDICTION runs Predict, and every other value runs Tune.
        /// </summary>
        private RegressionMode _Mode = RegressionMode.TUNING;
        private string _WorkingDir = null;
        private string _DatasetFile = null; 
        private string _LogFile = null;
        private string _ResultsFile = null;
        private string _TuningFactorsFile = null;
        private string _TuningSettingsFile = null;
        /// <summary>
        /// Derived in Run from whether an RTM file name is set, and read only on the last record of
        /// GenerateAndRunPredictionScript.
        /// </summary>
        private bool _SaveRTM = false;
        private string _RTMFile = null;
        /// <summary>
        /// When set, Predict reads this simulation file instead of building the model block itself,
        /// and it skips reading tuning factors.
        /// </summary>
        private string _hypfile = null;
        /// <summary>
        /// Name of a system-wide event that Run signals after each run; null means no signal is
        /// sent.
        /// </summary>
        private string _EventName = null;
        private string _Reactor = null;
        /// <summary>
        /// Prefixed to every generated script name; the empty default gives unprefixed names.
        /// </summary>
        private string _UID = "";


       

        /// <summary>
        /// Holds the named event opened by Run; each run replaces it.
        /// </summary>
        private EventWaitHandle _EWH = null;

        /// <summary>
        /// Dataset state for the current run, created fresh by Run and ConvertHYPlanFileUnits and
        /// released by CleanUp.
        /// </summary>
        private ROMData _Data = null;

        /// <summary>
        /// Written into the status attribute of both kinds of results file.
        /// </summary>
        private int _RunStatus = 0;
        /// <summary>
        /// Created lazily by Startup and kept across runs until Shutdown; null means the proxy has
        /// not been started.
        /// </summary>
        private OOMFProxy _pOOMFProxy = null;

        // Keep track of all temporary files created, so we may clean them up when we get disposed
        HashSet<string> _TempFiles = new HashSet<string>();
        /// <summary>
        /// Sets the same defaults as the field initializers, so a new instance starts in TUNING
        /// mode with no files, no proxy and an empty temporary-file set.
        /// </summary>
        public ArtemisROM()
        {
            // Initialize class variables
            _Data = null;
            _RunStatus = (int)ArtemisROMStatus.SUCCESS;
            _Reactor = null;

            // Default mode
            _Mode = RegressionMode.TUNING;

            _DatasetFile = null;
            _LogFile = null;
            _ResultsFile = null;
            _TuningFactorsFile = null;
            _pOOMFProxy = null;

            _UID = "";

            _TempFiles = new HashSet<string>();

        }

        // C# Destructor, invoked when garbage collection runs
        // (only critical functionality should be placed here)
        ~ArtemisROM()
        {
            // Make sure OOMF Proxy is destroyed
            Shutdown();

            // Reclaim memory
            CleanUp();

            // Clear temporary files
            ClearTempFiles();
        }

        // Called when the file is not yet converted
        // sets the required member variables before a call to convert the units is made.
        public virtual int setHYPFilePath(string file)
        {
            // Null is stored as well, which makes Predict build its own model block again.
            _hypfile = file;
            return (int)ArtemisROMStatus.SUCCESS;
        }
        
        // sets the member variable _WorkingDir
        public virtual int SetWorkingDir(string dir)
        {
            // Anchors the log, script and prediction-results paths, and Startup passes it to the
            // proxy. It must be set before anything can log.
            _WorkingDir = dir;
            return (int)ArtemisROMStatus.SUCCESS;
        }

        // Sets the member variable _DatasetFile
        public virtual int SetDatasetFile(string file)
        {
            // Read by Predict, Tune and ConvertHYPlanFileUnits, and also copied into the run
            // element of each results file.
            _DatasetFile = file;
            return (int)ArtemisROMStatus.SUCCESS;
        }

        // sets the member variable _LogFile
        public virtual int SetLogFile(string file)
        {
            // WriteLog combines this name with the working directory; by Path.Combine rules, a
            // rooted name replaces that directory.
            _LogFile = file;
            return (int)ArtemisROMStatus.SUCCESS;
        }

        // sets the member variable _ResultsFile
        public virtual int SetResultsFile(string file)
        {
            // Predictions are written under the working directory, while tuning factors are
            // written at this path as given.
            _ResultsFile = file;
            return (int)ArtemisROMStatus.SUCCESS;
        }

        // sets the member variable _RTMFile
        public virtual int SetRTMFile(string file)
        {
            // Only the empty string is ignored, which leaves any earlier name in place. Null
            // passes the check and clears the name, which turns RTM saving off at the next Run.
            if (file != String.Empty)
            {
                _RTMFile = file;
            }
            return (int)ArtemisROMStatus.SUCCESS;
        }

        // sets the member variable _TuningFactorsFile
        public virtual int SetTuningFactorsFile(string file)
        {
            // Same rule as SetRTMFile: "" keeps the old path and null clears it. A null path makes
            // ReadTuningFactors fall back to defaults.
            if (file != String.Empty)
            {
                _TuningFactorsFile = file;
            }
            return (int)ArtemisROMStatus.SUCCESS;
        }

        // sets the member variable _TuningSettingsFile
        public virtual int SetTuningSettingsFile(string file)
        {
            // "" keeps the old path and null clears it, after which ReadTuningSettings skips
            // loading.
            if (file != String.Empty) 
            {
                _TuningSettingsFile = file;
            }
            return (int)ArtemisROMStatus.SUCCESS;
        }


        // sets the member variable _EventName
        // Only used when not run in standalone mode
        public virtual int SetEventName(string eventName)
        {
            _EventName = eventName;
            return (int)ArtemisROMStatus.SUCCESS;
        }

        // sets the member variable _UID
        public virtual int SetUID(string UID)
        {
            // The UID becomes a prefix on each script name; for example, a UID of "A7" gives
            // "A7roinit.ebs".
            _UID = UID;
            return (int)ArtemisROMStatus.SUCCESS;
        }

        public virtual int SetReactor(string reactor)
        {
            // The reactor string feeds GetSubModelID, the tuning template and the reactor
            // attribute of both results files.
            _Reactor = reactor;
            return (int)ArtemisROMStatus.SUCCESS;
        }

        public virtual int SetMode(RegressionMode mode)
        {
            _Mode = mode;
            return (int)ArtemisROMStatus.SUCCESS;
        }

        /// <summary>
        /// Predicts in PREDICTION mode and tunes otherwise, then signals the named event, if one
        /// was set, so the caller that started the run learns it ended.
        /// </summary>
        public virtual int Run()
        {
            // Each run gets a new ROMData, so repeated runs on one instance start from an empty
            // dataset.
            _Data = new ROMData();
            // Any non-null name, including one kept from an earlier run, turns saving on.
            _SaveRTM = _RTMFile != null;

            int retVal;
            if (_Mode == RegressionMode.PREDICTION)
            {
                retVal = Predict();
            }
            else
            {
                retVal = Tune();
            }

            if (_EventName != null)
            {
                // Opens the named event, or creates it if it does not yet exist, as manual-reset
                // and unsignaled. Set then leaves it signaled so every waiter wakes, whatever
                // Predict or Tune returned.
                _EWH = new EventWaitHandle(false, EventResetMode.ManualReset, _EventName);
                _EWH.Set();
            }

            return retVal;
        }

        public virtual bool ConvertHYPlanFileUnits(string hyplanFile, string workingDir, string logfile, string newHYPWithcustomUnits)
        {
            // The dataset comes from the _DatasetFile set beforehand, not from the parameters, and
            // only its variable keys and units are used here.
            _Data = new ROMData();

            // Read the dataset file
            if (_Data.LoadXMLForPrediction(_DatasetFile) != (int)ArtemisROMStatus.SUCCESS)
            {
                CleanUp();
                return false;
            }
            // Must come before Startup, which hands this directory to the proxy.
            _WorkingDir = workingDir;
            // Set up OOMF Proxy
            int retVal = Startup();
            // A proxy that cannot start (e.g. a missing working directory) fails the conversion
            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                CleanUp();
                return false;
            }

            Dictionary<string, DataSetVariable> inputs = _Data.Inputs;
            Dictionary<string, DataSetVariable> outputs = _Data.Outputs;
           
            // Create an ASPEN simulation for this script
            _pOOMFProxy.CreateSimulation();
            // read the hyp from FORTRAN into the simulation
            retVal = _pOOMFProxy.ScriptExecute("read simulation from \"" + hyplanFile + "\"");
            // A simulation that cannot be read leaves nothing to convert
            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                // A failed read closes the simulation before the data is freed.
                _pOOMFProxy.CloseSimulation();
                CleanUp();
                return false;
            }

            // Each input and then each output gets one line setting its unit; for example, key
            // "TEMP" with UOM "C" gives "B1.TEMP.UOM= {C}". Prefixing _UID keeps scripts of
            // instances with different UIDs apart in one directory.
            string strFile = Path.Combine(workingDir, _UID + "unitconversion.ebs");
            _TempFiles.Add(strFile);
            // StreamWriter replaces any file of the same name, and the file is closed before it is
            // invoked so the whole script is on disk.
            StreamWriter objFile = new StreamWriter(strFile);
            string strLine = "";
            foreach (KeyValuePair<string, DataSetVariable> entry in inputs)
            {
                DataSetVariable dataSetVar = entry.Value;
                strLine = "B1." + entry.Key;
                strLine = strLine + ".UOM=" + " {" + dataSetVar.UOM + "}";
                objFile.WriteLine(strLine);
            }
            foreach (KeyValuePair<string, DataSetVariable> entry in outputs)
            {
                DataSetVariable dataSetVar = entry.Value;
                strLine = "B1." + entry.Key;
                strLine = strLine + ".UOM=" + " {" + dataSetVar.UOM + "}";
                objFile.WriteLine(strLine);
            }
            objFile.Close();
            strLine = "invoke " + "\"" + strFile + "\"";
            _pOOMFProxy.ScriptExecute(strLine);

            strLine = "write sim to " + "\"" + newHYPWithcustomUnits + "\"";
            _pOOMFProxy.ScriptExecute(strLine);

            // The variable list is named after the new simulation, e.g. "plant.hyp" gives
            // "plant_variables.txt", whatever its extension.
            string outVariablesFile = Path.ChangeExtension(newHYPWithcustomUnits, null) + "_variables.txt";
            strLine = "write varfile [name, value, units, spec, lower, upper] to " + "\"" + outVariablesFile + "\"";
            int retVal2 = _pOOMFProxy.ScriptExecute(strLine);

            // The simulation is closed before CleanUp, and the proxy itself stays started for
            // later calls.
            _pOOMFProxy.CloseSimulation();
    
            // Free memory
            CleanUp();

            // After the read, only the variable-list write decides the result; failures of the
            // script or simulation write are not checked.
            return retVal2 == (int)ArtemisROMStatus.SUCCESS;
        }

        public virtual bool AppendNewUnitsIfMissing()
        {
            int i = 0;

            for (i = 0; i < 8; i++)
            {
            }

            return false;
        }
        

        /// <summary>
        /// Path.Combine throws when _WorkingDir or _LogFile is null, so both must be set before any
        /// step that can log. Each message is appended and then followed by a newline, in two
        /// separate file writes.
        /// </summary>
        private void WriteLog(string msg)
        {
            // Get full path for filename
            string filename = Path.Combine(_WorkingDir, _LogFile);
            
            // Write to log
            System.IO.File.AppendAllText(filename, msg);
            System.IO.File.AppendAllText(filename, Environment.NewLine);
            
        }
        
        /// <summary>
        /// Puts "RO" before the reactor and strips every underscore; for example, "FCC_1" gives
        /// "ROFCC1" and a null reactor gives "RO".
        /// </summary>
        private string GetSubModelID()
        {
            // Our submodel ID's always start with RO
            // Followed by the reactor id
            return ("RO" + _Reactor).Replace("_", "");
        }
        
        /// <summary>
        /// Called only by Predict when no simulation file is given. A missing path is not an error:
        /// the method logs, returns success and leaves _Data's tuning factors as the dataset load
        /// left them.
        /// </summary>
        private int ReadTuningFactors()
        {
            // Make sure a tuning factors file has been specified
            if (_TuningFactorsFile == null)
            {
                WriteLog("tuning factors not set, using default tuning factors values!");
                return (int)ArtemisROMStatus.SUCCESS; // tuning factor file has not been set, we will take default values
            }

            int retVal = _Data.LoadTuningFactors(_TuningFactorsFile);
            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                WriteLog("Error reading tuning factors");
            }

            return retVal;

        }

        /// <summary>
        /// Failures before the model is built clear _Data and return at once without closing the
        /// simulation. Failures while building or solving keep _Data and still close the
        /// simulation.
        /// </summary>
        private int Predict()
        {
            // Read the dataset file
            int retVal = _Data.LoadXMLForPrediction(_DatasetFile);
            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                WriteLog("Error reading data");
                CleanUp();
                return retVal;
            }

            // Set up OOMF Proxy
            retVal = Startup();
            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                CleanUp();
                return retVal;
            }

            retVal = _pOOMFProxy.CreateSimulation();
            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                CleanUp();
                return retVal;
            }
            
            // Without a simulation file, the tuning factors are loaded first because the model
            // block is written with them.
            if (_hypfile == null)
            {
                retVal = ReadTuningFactors();
                if (retVal != (int)ArtemisROMStatus.SUCCESS)
                {
                    CleanUp();
                    return retVal;
                }
                retVal = GenerateAndRunPredictionScript();
            }
            else
            {
                retVal = GenerateAndRunPredictionScriptWhenHYPFileIsProvided();
            }

            // Results are written only when every record solved, so a failed record produces no
            // new results file.
            if (retVal == (int)ArtemisROMStatus.SUCCESS)
            {
                retVal = WritePredictions();
            }


            _pOOMFProxy.CloseSimulation();

            return retVal;

        }

        /// <summary>
        /// Follows the same order as Predict, using tuning data and settings instead of tuning
        /// factors. On success it writes the factors read back from the engine instead of
        /// predictions.
        /// </summary>
        private int Tune()
        {
            // Read the dataset file
            int retVal = _Data.LoadXMLForTuning(_DatasetFile);
            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                WriteLog("Error reading data");
                CleanUp();
                return retVal;
            }

            // Set up OOMF Proxy
            retVal = Startup();
            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                CleanUp();
                return retVal;
            }

            retVal = _pOOMFProxy.CreateSimulation();
            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                CleanUp();
                return retVal;
            }

            // Tuning proceeds whether or not the settings load; a load error only reaches the log.
            ReadTuningSettings();

            retVal = GenerateAndRunTuningScript();

            if (retVal == (int)ArtemisROMStatus.SUCCESS)
            {
                retVal = WriteTuningFactors();
            }
            
            _pOOMFProxy.CloseSimulation();

            return retVal;
        }
        
        /// <summary>
        /// A null settings path loads nothing and returns success without logging.
        /// </summary>
        private int ReadTuningSettings()
        {
            // Make sure a tuning settings file has been specified
            if (_TuningSettingsFile == null)
            {
                return (int)ArtemisROMStatus.SUCCESS;
            }

            int retVal = _Data.LoadTuningSettings(_TuningSettingsFile);
            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                WriteLog("Error reading tuning settings");
            }

            return retVal;
            
        }

        
        /// <summary>
        /// Reads the given simulation, then for each record writes and invokes a script of input
        /// values, solves, and copies the outputs back into _Data. Every record overwrites the same
        /// script file, and the first input or solve failure stops the loop with that code. With
        /// zero records, the read's success code is returned.
        /// </summary>
        private int GenerateAndRunPredictionScriptWhenHYPFileIsProvided()
        {
            //read hyp file
            int retVal = _pOOMFProxy.ScriptExecute("read simulation from \"" + _hypfile + "\"");
            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                WriteLog("unable to read hyp file " + _hypfile);
                return retVal;
            }
            Dictionary<string, DataSetVariable> inputs = _Data.Inputs;
            Dictionary<string, DataSetVariable> outputs = _Data.Outputs;
            int recordCount = _Data.RecordCount;

            for ( int record = 0; record < recordCount; record++)
            {
                //prepare script for this record
                string strFile = Path.Combine(_WorkingDir, _UID+ "hyppredict.ebs");
                /// <summary>
                /// Adding the same path for every record leaves one entry, because the set keeps a
                /// single copy.
                /// </summary>
                _TempFiles.Add(strFile);
                StreamWriter objFile = new StreamWriter(strFile);
                string strLine = "";
                objFile.WriteLine("// ***** script for dataset " + record);
                foreach (KeyValuePair<string, DataSetVariable> entry in inputs)
                {
                    DataSetVariable dataSetVar = entry.Value;
                    strLine = "B1." + entry.Key;
                    double recordValue = dataSetVar.GetValues()[record];
                    // InvariantCulture keeps "." as the decimal mark on any locale; for example,
                    // input "TEMP" at 350.5 in "C" gives "B1.TEMP=350.5 {C}". Records are read by
                    // position, so every input must hold at least recordCount values.
                    strLine = strLine + "=" + recordValue.ToString(CultureInfo.InvariantCulture) + " {" + dataSetVar.UOM + "}";
                    objFile.WriteLine(strLine);
                   
                }
                objFile.WriteLine("init block b1");
                objFile.Close();
                strLine = "invoke " + "\"" + strFile + "\"";
                retVal = _pOOMFProxy.ScriptExecute(strLine);
                if (retVal != (int)ArtemisROMStatus.SUCCESS)
                {
                    WriteLog("Input error for dataset " + record);
                    return retVal;
                }

                // Run the script
                string msg = null;
                /// <summary>
                /// Solve reports convergence as 1, which is checked here as a literal rather than
                /// through the status enum. The msg text goes into the log.
                /// </summary>
                retVal = _pOOMFProxy.Solve(ref msg);
                if (retVal != 1)
                {
                    WriteLog("Convergence error for dataset " + record + ":" + msg);
                    return retVal;
                }

                List<string> LstVarNames = new List<string>();
                List<string> LstVarUOM = new List<string>();
                foreach (KeyValuePair<string, DataSetVariable> entry in outputs)
                {
                    DataSetVariable dataSetVar = entry.Value;
                    // Names carry the "B1." prefix the engine uses, and the prefix is stripped
                    // again to index _Data.Outputs.
                    LstVarNames.Add("B1." + entry.Key);
                    LstVarUOM.Add(dataSetVar.UOM);
                }
                

                double[] LstResults = new double[LstVarNames.Count];

                for (int i = 0; i < LstVarNames.Count; i++)
                {
                    // Each output is read converted into the dataset's own unit.
                    retVal = _pOOMFProxy.GetVariableValueAsUOM(LstVarNames[i], LstVarUOM[i], ref LstResults[i]);
                    if (retVal != (int)ArtemisROMStatus.SUCCESS)
                    {
                        WriteLog("Error retrieving result for variable " + LstVarNames[i]);
                        // A failed read is logged and treated as success, so that output keeps its
                        // earlier value for this record and the loop goes on.
                        retVal = (int)ArtemisROMStatus.SUCCESS;
                        continue;
                    }

                    string varname = LstVarNames[i].Replace("B1.", "");
                    _Data.Outputs[varname].VarValues[record].Value = LstResults[i];

                }

            }//end recordIndex

            return retVal;
        }
        
        /// <summary>
        /// First writes and runs one initialization script that loads romodel.dll from the
        /// executable's directory and adds block B1 with its attributes, constants and tuning
        /// factors. Then, for each record, it sets the inputs, initializes B1, applies the
        /// constants again, solves and reads the outputs back. On the last record it can also save
        /// the simulation and its variable list.
        /// </summary>
        private int GenerateAndRunPredictionScript()
        {
            Dictionary<string, DataSetVariable> Inputs = _Data.Inputs;
            Dictionary<string, DataSetVariable> Outputs = _Data.Outputs;
            // This check returns 1, while later failures pass on the engine's own code.
            if (Inputs == null || Outputs == null)
            {
                WriteLog("Dataset error");
                return 1;
            }

            string strLine;
            string strFile = Path.Combine(_WorkingDir, _UID + "roinit.ebs");
            _TempFiles.Add(strFile);
            StreamWriter objFile = new StreamWriter(strFile);
            // The local time is written only as a comment line at the top of the script.
            DateTime dt = DateTime.Now;

            objFile.WriteLine("// " + dt);

            string exepath = new RSUtility().GetExeDir();
            // The library path is quoted so that directories with spaces stay one argument.
            objFile.WriteLine("load lib " + "\"" + Path.Combine(exepath, "romodel.dll") + "\"");

            // Builds one line of the form add block B1 as
            // romodel([SUBID:ROFCC1,VERSION:...,key:value,...,VERSION:...]). Each dataset
            // attribute becomes a key:value pair placed between the two VERSION entries.
            strLine = "add block B1 as romodel([SUBID:" + GetSubModelID();
            strLine = strLine + ",VERSION:" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Dictionary<string, string> attributes = _Data.Attributes;
            foreach (KeyValuePair<string, string> entry in attributes)
            {
                strLine = strLine + ",";
                strLine = strLine + entry.Key;
                strLine = strLine + ":";
                strLine = strLine + entry.Value;
               
            }
            strLine = strLine + ",VERSION:" + RSUtility.GetVersion();
            strLine = strLine + "])";
            objFile.WriteLine(strLine);

            Dictionary<string, DataSetConstantVariable> constants = _Data.Constants;
            foreach (KeyValuePair<string, DataSetConstantVariable> entry in constants)
            {
                DataSetConstantVariable constVar = entry.Value;
                double constVal = constVar.Value;
                // Constants carry units in braces like the inputs do, for example "B1.K=2.5 {kg}".
                strLine = "B1." + entry.Key + "=" + constVal.ToString(CultureInfo.InvariantCulture) + " {" + constVar.UOM + "}";
                objFile.WriteLine(strLine);
            }

            // For each dependent variable, writes its alpha and beta with lower and upper bounds,
            // then three scale errors under B1.HYPERPARAMETERS, then the gamma lines. For example,
            // depID "Y" gives B1.ALPHA_Y, B1.ALPHA_Y_LB and B1.ALPHA_Y_UB.
            foreach (KeyValuePair<string, DataSetTuningFactorGroup> entry in _Data.TuningFactors)
            {
                DataSetTuningFactorGroup tuningFactor = entry.Value;
                string depVar = tuningFactor.DepID; 
                double alpha = tuningFactor.Alpha;
                string alphaValue = "B1.ALPHA_" + depVar + "=" + alpha.ToString(CultureInfo.InvariantCulture);
                objFile.WriteLine(alphaValue);
                double alphaLowerBound = tuningFactor.AlphaLower;
                objFile.WriteLine("B1.ALPHA_" + depVar + "_LB=" + alphaLowerBound.ToString(CultureInfo.InvariantCulture));
                double AlphaUpperBound = tuningFactor.AlphaUpper;
                objFile.WriteLine("B1.ALPHA_" + depVar + "_UB=" + AlphaUpperBound.ToString(CultureInfo.InvariantCulture));
                double beta = tuningFactor.Beta;
                strLine = "B1.BETA_" + depVar + "=" + beta.ToString(CultureInfo.InvariantCulture);
                objFile.WriteLine(strLine);
                double betaLowerBound = tuningFactor.BetaLower;
                objFile.WriteLine("B1.BETA_" + depVar + "_LB=" + betaLowerBound.ToString(CultureInfo.InvariantCulture));
                double BetaUpperBound = tuningFactor.BetaUpper;
                objFile.WriteLine("B1.BETA_" + depVar + "_UB=" + BetaUpperBound.ToString(CultureInfo.InvariantCulture));
                double varScaleError = tuningFactor.ScaleError;
                double varBetaScaleError = tuningFactor.BetaScaleError;
                double varAlphaScaleError = tuningFactor.AlphaScaleError;

                objFile.WriteLine("B1.HYPERPARAMETERS." + depVar + "_SCALE_ERROR=" + varScaleError.ToString(CultureInfo.InvariantCulture));
                objFile.WriteLine("B1.HYPERPARAMETERS." + depVar + "_BETA_SCALE_ERROR=" + varBetaScaleError.ToString(CultureInfo.InvariantCulture));
                objFile.WriteLine("B1.HYPERPARAMETERS." + depVar+ "_ALPHA_SCALE_ERROR=" + varAlphaScaleError.ToString(CultureInfo.InvariantCulture));

                

                DataSetGamma[] depVarGammas = tuningFactor.Gammas;
                // A group without gammas keeps the alpha, beta and scale-error lines already
                // written; only its gamma lines are skipped.
                if (depVarGammas == null)
                {
                    continue;
                }
                for (int i = 0; i < depVarGammas.Length; i++)
                {
                    string indVar = depVarGammas[i].IndepID;
                    double gamma = depVarGammas[i].Value;
                    // Gamma names join the dependent and independent IDs, so "Y" and "T" give
                    // B1.GAMMA_Y_T. The gamma's scale error goes to B1.Y_T_GAMMA_SCALE_ERROR,
                    // without the HYPERPARAMETERS prefix.
                    strLine = "B1.GAMMA_" + depVar + "_" + indVar + "=" + gamma.ToString(CultureInfo.InvariantCulture);
                    objFile.WriteLine(strLine);

                    double gammaLowerBound = depVarGammas[i].LowerBound;
                    objFile.WriteLine("B1.GAMMA_" + depVar + "_" + indVar + "_LB=" + gammaLowerBound.ToString(CultureInfo.InvariantCulture));

                    double gammaUpperBound = depVarGammas[i].UpperBound;
                    objFile.WriteLine("B1.GAMMA_" + depVar + "_" + indVar + "_UB=" + gammaUpperBound.ToString(CultureInfo.InvariantCulture));

                    double depVarIndVarScaleError = depVarGammas[i].GammaScaleError;
                    objFile.WriteLine("B1." + depVar + "_" + indVar + "_GAMMA_SCALE_ERROR=" + depVarIndVarScaleError.ToString(CultureInfo.InvariantCulture));
                }
            }

            // Misc factors are written last, as B1.<name>=value with no unit.
            Dictionary<string, double> miscTuningFactors = _Data.MiscTuningFactors;
            foreach (KeyValuePair<string, double> entry in miscTuningFactors)
            {
                double miscFactor = entry.Value;
                strLine = "B1."+ entry.Key + "=" + miscFactor.ToString(CultureInfo.InvariantCulture);
                objFile.WriteLine(strLine);
            }
            
            objFile.WriteLine("solver DMO");
            objFile.Close();
            string script = "invoke " + "\"" + strFile + "\"";
            // Run the script

            int returnVal = _pOOMFProxy.ScriptExecute(script);
            // If initialization fails, no record is run and the engine's code is returned.
            if (returnVal != (int)ArtemisROMStatus.SUCCESS)
            {
                WriteLog("ROM initialization failure");
                return returnVal; 
            }
            else
            {
                WriteLog("ROM initialized!");
            }

            // create specific scripts for each dataset.

            List<string> LstVarNames = new List<string>();
            // Output names and units are gathered once, before the record loop, because they are
            // the same for every record.
            List<string> LstVarUOM = new List<string>();
            foreach (KeyValuePair<string, DataSetVariable> entry in Outputs)
            {
                DataSetVariable dataSetVar = entry.Value;
                LstVarNames.Add("B1." + entry.Key);
                LstVarUOM.Add(dataSetVar.UOM);
            }

            int recordCount = _Data.RecordCount;

            // With zero records the loop does not run, and the initialization's success code is
            // returned.
            for (int record = 0; record < recordCount; record++)
            {
                //prepare script for this record
                string strFileRecord = Path.Combine(_WorkingDir, _UID + "ropredict.ebs");

                /// <summary>
                /// Every record reuses the same path, so the set holds one entry and each record
                /// overwrites the previous script.
                /// </summary>
                _TempFiles.Add(strFileRecord);

                StreamWriter objFileRecord = new StreamWriter(strFileRecord);
                string strLineRecord = "";
                objFileRecord.WriteLine("// ***** SCRIPT FOR DATASET " + record);

                //add input var values in recordwise fashion
                foreach (KeyValuePair<string, DataSetVariable> entry in Inputs)
                {
                    DataSetVariable dataSetVar = entry.Value;
                    strLineRecord = "B1." + entry.Key;
                    double recordValue = dataSetVar.GetValues()[record];
                    strLineRecord = strLineRecord + "=" + recordValue.ToString(CultureInfo.InvariantCulture) + " {" + dataSetVar.UOM + "}";
                    objFileRecord.WriteLine(strLineRecord);
                }
                /// <summary>
                /// Inputs are set before B1 is initialized, and the constants are set again after
                /// it, in that order for every record.
                /// </summary>
                objFileRecord.WriteLine("init block B1");

                Dictionary<string, DataSetConstantVariable> constantsRecord = _Data.Constants;
                foreach (KeyValuePair<string, DataSetConstantVariable> entry in constantsRecord)
                {
                    DataSetConstantVariable constVarRecord = entry.Value;
                    double constValRecord = constVarRecord.Value;
                    strLineRecord = "B1." + entry.Key + "=" + constValRecord.ToString(CultureInfo.InvariantCulture) + " {" + constVarRecord.UOM + "}";
                    objFileRecord.WriteLine(strLineRecord);
                }

                objFileRecord.Close();
                strLineRecord = "invoke " + "\"" + strFileRecord + "\"";


                int returnVal1 = _pOOMFProxy.ScriptExecute(strLineRecord);
                if (returnVal1 != (int)ArtemisROMStatus.SUCCESS)
                {
                    WriteLog("ROM input failure for dataset " + record);
                    return returnVal1;
                }

                string msg = null;
                /// <summary>
                /// Same convention as the other solve: 1 means converged. Any other value is
                /// returned as the error and ends the loop, leaving later records unsolved.
                /// </summary>
                int retVal = _pOOMFProxy.Solve(ref msg);
                if (retVal != 1)
                {
                    WriteLog("ROM convergence failure for dataset " + record + ": " + msg);
                    return retVal;
                }
                else
                {
                    // Convergence resets the result to success before the optional save and the
                    // output reads, which may set it again.
                    returnVal = (int)ArtemisROMStatus.SUCCESS;
                    WriteLog("ROM converged for dataset " + record + "!");
                }

                /// <summary>
                /// Runs only after the last record, so the saved simulation holds the final
                /// record's state.
                /// </summary>
                if (record == recordCount - 1 && _SaveRTM == true)
                {
                    //when last dataset is done, save the RTM
                    string rtmFileToWrite;
                    // A name with a directory separator is taken as a path and used as is; a bare name is
                    // placed in the working directory.
                    if ( _RTMFile.Contains(Path.DirectorySeparatorChar))
                    {
                        rtmFileToWrite = _RTMFile;
                    }
                    else
                    {
                        rtmFileToWrite = Path.Combine(_WorkingDir, _RTMFile);
                    }
                    // The variable list sits beside the saved simulation, e.g. "run.hyp" becomes
                    // "run_variables.txt", whatever the simulation's extension.
                    string outVariablesFile = Path.ChangeExtension(rtmFileToWrite, null) + "_variables.txt";

                    string buf = "write sim to " + "\"" + rtmFileToWrite + "\"";
                         // The result of the simulation write is not kept; only the variable-list
                         // write sets returnVal.
                         _pOOMFProxy.ScriptExecute(buf);

                    buf = "write varfile [name, value, units, spec, lower, upper] to " + "\"" + outVariablesFile + "\"";
                    returnVal = _pOOMFProxy.ScriptExecute(buf);
                }

                double[] LstResults = new double[LstVarNames.Count];

                for (int i = 0; i < LstVarNames.Count; i++)
                {
                    // Works as in the other prediction path: each value is read in the dataset
                    // unit, and a failed read is logged, reset to success and skipped.
                    returnVal = _pOOMFProxy.GetVariableValueAsUOM(LstVarNames[i], LstVarUOM[i], ref LstResults[i]);
                    if (returnVal != (int)ArtemisROMStatus.SUCCESS)
                    {
                        WriteLog("Error retrieving result for variable " + LstVarNames[i]);
                        returnVal = (int)ArtemisROMStatus.SUCCESS;
                        continue;
                    }

                    string varname = LstVarNames[i].Replace("B1.", "");
                    // Stripping "B1." turns the engine name back into the output key; for example,
                    // "B1.YIELD" becomes "YIELD".
                    _Data.Outputs[varname].VarValues[record].Value = LstResults[i];

                }

            }//end recordIndex

            return returnVal;
        }

        /// <summary>
        /// Hands script writing to TuningHelper, configured with the working directory, script
        /// name, dataset, reactor template, submodel ID and mode. The script is then invoked and
        /// solved here, and on success the tuned factors are read back into _Data. The helper is
        /// disposed on every path out.
        /// </summary>
        private int GenerateAndRunTuningScript()
        {
            // We need a new EBS script for tuning
            string ScriptName = _UID + "rotune.ebs";
            TuningHelper th = new TuningHelper();
            th.SetWorkingDir(_WorkingDir);
            th.SetScriptFile(ScriptName);
            th.SetDataSet(_Data);
            th.SetTemplate(_Reactor);
            th.SetSubModelID(GetSubModelID());
            th.SetMode(_Mode);
            th.SetTuningSettings();

            // Generate the script
            int retVal = th.Run();

            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                WriteLog("Error generating tuning script");
                th.Dispose();
                return retVal;
            }

            // The invoked path joins the working directory with the name given to the helper.
            string script = "invoke " + "\"" + Path.Combine(_WorkingDir, ScriptName) + "\"";

            retVal = _pOOMFProxy.ScriptExecute(script);

            if (retVal != (int)ArtemisROMStatus.SUCCESS)
            {
                WriteLog("Error executing tuning script");
                th.Dispose();
                return retVal;
            }
            
            // Run the solver
            string msg = null;
            retVal = _pOOMFProxy.Solve(ref msg);

            // The message "oomfcvgreserr" counts as success even when the return code is not 1;
            // the factors are then retrieved and that result is returned.
            if (retVal != 1 && msg != "oomfcvgreserr")
            {
                WriteLog("Solver error: " + msg);

                if (retVal == 0)
                {
                    // A failing solve that returned 0 is reported as 99, and other codes other
                    // than 1 pass through unchanged.
                    retVal = 99;
                }
            }
            else
            {
                WriteLog("Solver converged!");
                retVal = RetrieveTuningFactors();
            }

            th.Dispose();

            return retVal;

        }
        
        /// <summary>
        /// Reads back the tuned factors of every output that has a tuning block, with a gamma for
        /// each input the block holds; the first failed read returns its code.
        /// </summary>
        private int RetrieveTuningFactors()
        {
            // Each lookup writes a position into index, but only the lookup's status is tested, as
            // a check that the variable exists.
            int index = -1;
            foreach (KeyValuePair<string, DataSetVariable> entry in _Data.Outputs)
            {
                // For example, output "Y" is read from block TB_Y, as TB_Y.ALPHA, TB_Y.BETA and so
                // on.
                string block = "TB_" + entry.Key;
                // Outputs that were not tuned have no block
                if (_pOOMFProxy.GetVariableIndexByName(block + ".ALPHA", ref index) != (int)ArtemisROMStatus.SUCCESS)
                {
                    continue;
                }

                // Holds one status per scalar read, in this order: alpha and its bounds, beta and
                // its bounds, then the three scale errors. All nine values are read before any
                // status is checked.
                int[] codes = new int[9];
                DataSetTuningFactorGroup group = new DataSetTuningFactorGroup();
                group.DepID = entry.Key;
                group.Alpha = RetrieveVariableValue(block + ".ALPHA", out codes[0]);
                group.AlphaLower = RetrieveVariableAttributeValue(block + ".ALPHA", VarInfoType.LOWER, out codes[1]);
                group.AlphaUpper = RetrieveVariableAttributeValue(block + ".ALPHA", VarInfoType.UPPER, out codes[2]);
                group.Beta = RetrieveVariableValue(block + ".BETA", out codes[3]);
                group.BetaLower = RetrieveVariableAttributeValue(block + ".BETA", VarInfoType.LOWER, out codes[4]);
                group.BetaUpper = RetrieveVariableAttributeValue(block + ".BETA", VarInfoType.UPPER, out codes[5]);
                group.ScaleError = RetrieveVariableValue(block + ".VAR_SCALE_ERROR", out codes[6]);
                group.BetaScaleError = RetrieveVariableValue(block + ".BETA_SCALE_ERROR", out codes[7]);
                group.AlphaScaleError = RetrieveVariableValue(block + ".ALPHA_SCALE_ERROR", out codes[8]);

                List<DataSetGamma> gammas = new List<DataSetGamma>();
                foreach (KeyValuePair<string, DataSetVariable> input in _Data.Inputs)
                {
                    // A gamma is read only when the engine has TB_<output>.GAMMA_<input>, for
                    // example TB_Y.GAMMA_T. Its scale error is read from TB_Y.T_GAMMA_SCALE_ERROR.
                    string gammaName = block + ".GAMMA_" + input.Key;
                    if (_pOOMFProxy.GetVariableIndexByName(gammaName, ref index) != (int)ArtemisROMStatus.SUCCESS)
                    {
                        continue;
                    }
                    int[] gammaCodes = new int[4];
                    DataSetGamma gamma = new DataSetGamma();
                    gamma.IndepID = input.Key;
                    gamma.Value = RetrieveVariableValue(gammaName, out gammaCodes[0]);
                    gamma.LowerBound = RetrieveVariableAttributeValue(gammaName, VarInfoType.LOWER, out gammaCodes[1]);
                    gamma.UpperBound = RetrieveVariableAttributeValue(gammaName, VarInfoType.UPPER, out gammaCodes[2]);
                    gamma.GammaScaleError = RetrieveVariableValue(block + "." + input.Key + "_GAMMA_SCALE_ERROR", out gammaCodes[3]);
                    // A failed gamma read returns at once, before the group's own codes are
                    // checked and before the group is stored.
                    foreach (int code in gammaCodes)
                    {
                        if (code != (int)ArtemisROMStatus.SUCCESS) return code;
                    }
                    gammas.Add(gamma);
                }
                // When no gamma variable is found the array is empty rather than null, and
                // WriteTuningFactors reads its Length.
                group.Gammas = gammas.ToArray();

                foreach (int code in codes)
                {
                    if (code != (int)ArtemisROMStatus.SUCCESS) return code;
                }
                // Replaces any group already stored under this output. If a later output fails,
                // the groups stored for earlier outputs stay in place.
                _Data.TuningFactors[entry.Key] = group;
            }

            return (int)ArtemisROMStatus.SUCCESS;
        }

        /// <summary>
        /// Unlike RetrieveVariableValue, this method does not log a failure; the caller sees only
        /// the out code. The value stays 0 unless the proxy set it.
        /// </summary>
        private double RetrieveVariableAttributeValue(string varname, VarInfoType attribute, out int retval)
        {
            double val = 0;
            
            retval = _pOOMFProxy.GetVariableAttributes(varname, attribute, ref val);

            return val;
        }
        
        /// <summary>
        /// Logs the variable name on failure and returns 0 unless the proxy wrote a value anyway.
        /// </summary>
        private double RetrieveVariableValue(string varname, out int retval)
        {
            double val = 0;

            retval = _pOOMFProxy.GetVariableValueByName(varname, ref val);

            if (retval != (int)ArtemisROMStatus.SUCCESS)
            {
                WriteLog("Error retrieving " + varname);
            }

            return val;
        }

        /// <summary>
        /// Writes the prediction results file: the run element, the attributes, each input's values
        /// per record, then each output's values, with yields divided by the feed value of the same
        /// record.
        /// </summary>
        private int WritePredictions()
        {
            // Yields are divided by the feed, so without FEEDMASS or FEEDVOL no results are written
            foreach (KeyValuePair<string, DataSetVariable> entry in _Data.Outputs)
            {
                // The check runs before the file is opened, so a refused write leaves any earlier
                // results file untouched.
                if (entry.Value.IsYield == true && _Data.Inputs.ContainsKey("FEEDMASS") == false && _Data.Inputs.ContainsKey("FEEDVOL") == false)
                {
                    WriteLog("No FEEDMASS or FEEDVOL input to divide yield " + entry.Key + " by");
                    return (int)ArtemisROMStatus.FAILURE;
                }
            }

            // Open a new Results file, closed on leaving the method even if a write throws
            using XmlTextWriter objXML = new XmlTextWriter(Path.Combine(_WorkingDir, _ResultsFile), null);

            // Set the writer to indented format (2 spaces per node)
            objXML.Formatting = Formatting.Indented;

            // Initialize file
            objXML.WriteStartDocument();

            // for generated prediction
            // Write root element
            objXML.WriteStartElement("dataset");
            objXML.WriteAttributeString("reactor", _Reactor);


            objXML.WriteStartElement("run");

            // Add file name from which the predictions were generated
            objXML.WriteAttributeString("dataset", _DatasetFile);

            // _RunStatus is written as its integer value.
            objXML.WriteAttributeString("status", _RunStatus.ToString());
            objXML.WriteEndElement();

            
            // Write attributes
            objXML.WriteStartElement("attributes");

            Dictionary<string, string> attributes = _Data.Attributes;
            foreach (KeyValuePair<string, string> attribute in attributes)
            {
                //make new xml node
                objXML.WriteStartElement("attribute");
                objXML.WriteAttributeString("value", attribute.Value);
                objXML.WriteAttributeString("id", attribute.Key);
                objXML.WriteEndElement();
            }

            objXML.WriteEndElement();


            // Write input results
            objXML.WriteStartElement("inputs");

            Dictionary<string, DataSetVariable> inputs = _Data.Inputs;
            DataSetVariable FEEDVAR = null;
            if (inputs != null)
            {
                foreach (KeyValuePair<string, DataSetVariable> entry in inputs)
                {
                    String id = entry.Key;
                    DataSetVariable dataVar = entry.Value;

                    // If both feed inputs exist, the one met last in the iteration becomes the
                    // divisor.
                    if (id == "FEEDMASS" || id == "FEEDVOL")
                    {
                        FEEDVAR = dataVar;
                    }

                    double[] values = dataVar.GetValues();

                    // Write values for this input
                    objXML.WriteStartElement("var");

                    // Add basic attributes
                    objXML.WriteAttributeString("name", dataVar.Name);
                    objXML.WriteAttributeString("uom", dataVar.UOM);
                    objXML.WriteAttributeString("id", id);


                    // Write set values
                    objXML.WriteStartElement("varvalues");


                    for (int v = 0; v < values.Length; v++)
                    {
                        objXML.WriteStartElement("varvalue");
                        objXML.WriteAttributeString("set", Convert.ToString(v));
                        // "set" is the record index, so set 0 is the first record.
                        objXML.WriteAttributeString("value", Convert.ToString(values[v], CultureInfo.InvariantCulture));
                        objXML.WriteEndElement();
                    }

                    objXML.WriteEndElement();
                    objXML.WriteEndElement(); // var
                }
            }

            objXML.WriteEndElement(); // inputs


            // Write output results
            objXML.WriteStartElement("outputs");

            //includes Yields and properties
            Dictionary<string, DataSetVariable> outputs = _Data.Outputs;

            if (outputs != null)
            {
                foreach (KeyValuePair<string, DataSetVariable> entry in outputs)
                {
                    String id = entry.Key;
                    DataSetVariable dataVar = entry.Value;

                    double[] values = dataVar.GetValues();

                    // Write values for this output
                    objXML.WriteStartElement("var");

                    // Add basic attributes
                    objXML.WriteAttributeString("name", dataVar.Name);
                    objXML.WriteAttributeString("uom", dataVar.UOM);
                    objXML.WriteAttributeString("id", id);

                    // The isyield attribute appears only on yields, as the text "true".
                    if (dataVar.IsYield == true)
                    {
                        objXML.WriteAttributeString("isyield", dataVar.IsYield.ToString().ToLower());
                    }

                    // Write set values
                    objXML.WriteStartElement("varvalues");


                    for (int v = 0; v < values.Length; v++)
                    {
                        objXML.WriteStartElement("varvalue");
                        objXML.WriteAttributeString("set", Convert.ToString(v));

                        if (dataVar.IsYield == false)
                        {
                            objXML.WriteAttributeString("value", Convert.ToString(values[v], CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            // For example, a yield value of 20 with a feed of 100 in the same set
                            // is written as 0.2.
                            objXML.WriteAttributeString("value", Convert.ToString(values[v] / FEEDVAR.GetValues()[v], CultureInfo.InvariantCulture));
                        }

                        objXML.WriteEndElement();
                    }

                    objXML.WriteEndElement();
                    objXML.WriteEndElement(); // var
                }
            }

            objXML.WriteEndElement(); // outputs

            objXML.WriteEndElement(); // dataset

            objXML.WriteEndDocument();

            // Close XML file
            objXML.Close();

            return (int)ArtemisROMStatus.SUCCESS;
        }
        
        /// <summary>
        /// Writes the tuning results: the run element, the attributes, one tuningfactorgroup
        /// element per stored group with its gammas, then the misc factors. The path is used as
        /// given, so a relative name resolves against the process's current directory rather than
        /// the working directory.
        /// </summary>
        private int WriteTuningFactors()
        {
            // Open a new Results file
            XmlTextWriter objXML = new XmlTextWriter(_ResultsFile, null);

            // Set the writer to indented format (2 spaces per node)
            objXML.Formatting = Formatting.Indented;

            // Initialize file
            objXML.WriteStartDocument();

            // for tuned result
            // Write root element
            objXML.WriteStartElement("dataset");
            objXML.WriteAttributeString("reactor", _Reactor);

            objXML.WriteStartElement("run");

            // Add file name from which the tuning factors were generated
            objXML.WriteAttributeString("dataset", _DatasetFile);
            objXML.WriteAttributeString("status", _RunStatus.ToString());
            objXML.WriteEndElement();



            // Write attributes of the data-set 
            objXML.WriteStartElement("attributes");
            Dictionary<string, string> attributes = _Data.Attributes;
            foreach (KeyValuePair<string, string> attribute in attributes)
            {
                //make new xml node
                objXML.WriteStartElement("attribute");
                objXML.WriteAttributeString("value", attribute.Value);
                objXML.WriteAttributeString("id", attribute.Key);
                objXML.WriteEndElement();

            }
            objXML.WriteEndElement();




            // Write tuningfactors
            objXML.WriteStartElement("tuningfactorgroups");

            //generated tuning factors
            Dictionary<string, DataSetTuningFactorGroup> generatedTuningFactors = _Data.TuningFactors;

            if (generatedTuningFactors != null)
            {
                foreach (KeyValuePair<string, DataSetTuningFactorGroup> entry in generatedTuningFactors)
                {
                    String id = entry.Key;
                    DataSetTuningFactorGroup dataSetTuningFactorGroup = entry.Value;

                    // Write values
                    DataSetGamma[] DataSetGammas = dataSetTuningFactorGroup.Gammas;

                    objXML.WriteStartElement("tuningfactorgroup");
                    objXML.WriteAttributeString("beta", dataSetTuningFactorGroup.Beta.ToString(CultureInfo.InvariantCulture));
                    objXML.WriteAttributeString("beta_lower", dataSetTuningFactorGroup.BetaLower.ToString(CultureInfo.InvariantCulture));
                    objXML.WriteAttributeString("beta_upper", dataSetTuningFactorGroup.BetaUpper.ToString(CultureInfo.InvariantCulture));
                    objXML.WriteAttributeString("alpha", dataSetTuningFactorGroup.Alpha.ToString(CultureInfo.InvariantCulture));
                    objXML.WriteAttributeString("alpha_lower", dataSetTuningFactorGroup.AlphaLower.ToString(CultureInfo.InvariantCulture));
                    objXML.WriteAttributeString("alpha_upper", dataSetTuningFactorGroup.AlphaUpper.ToString(CultureInfo.InvariantCulture));
                    objXML.WriteAttributeString("VAR_SCALE_ERROR", dataSetTuningFactorGroup.ScaleError.ToString(CultureInfo.InvariantCulture));
                    objXML.WriteAttributeString("BETA_SCALE_ERROR", dataSetTuningFactorGroup.BetaScaleError.ToString(CultureInfo.InvariantCulture));
                    objXML.WriteAttributeString("ALPHA_SCALE_ERROR", dataSetTuningFactorGroup.AlphaScaleError.ToString(CultureInfo.InvariantCulture));
                    objXML.WriteAttributeString("depid", dataSetTuningFactorGroup.DepID);

                    objXML.WriteStartElement("gammas");
                    for (int i = 0; i < DataSetGammas.Length; i++)
                    {
                        objXML.WriteStartElement("gamma");
                        objXML.WriteAttributeString("value", Convert.ToString(DataSetGammas[i].Value, CultureInfo.InvariantCulture));
                        objXML.WriteAttributeString("lower_bound", Convert.ToString(DataSetGammas[i].LowerBound, CultureInfo.InvariantCulture));
                        objXML.WriteAttributeString("upper_bound", Convert.ToString(DataSetGammas[i].UpperBound, CultureInfo.InvariantCulture));
                        objXML.WriteAttributeString("indepid", DataSetGammas[i].IndepID);
                        objXML.WriteAttributeString("GAMMA_SCALE_ERROR", DataSetGammas[i].GammaScaleError.ToString(CultureInfo.InvariantCulture));
                        objXML.WriteEndElement();
                    }
                    objXML.WriteEndElement();


                    objXML.WriteEndElement(); // tuningfactorgroup
                }
            }

            objXML.WriteEndElement();//tuningfactorgroups


            //misc tuningfactors
            objXML.WriteStartElement("misctuningfactorgroup");
            // The misc factors are written as name and value pairs, and the enclosing element is
            // written even when there are none.
            Dictionary<string, double> miscTuningFactors = _Data.MiscTuningFactors;

            if (miscTuningFactors != null)
            {
                foreach (KeyValuePair<string, double> entry in miscTuningFactors)
                {
                    objXML.WriteStartElement("misctuningfactor");
                    objXML.WriteAttributeString("name", entry.Key);
                    double val = entry.Value;
                    objXML.WriteAttributeString("value", val.ToString(CultureInfo.InvariantCulture));
                    objXML.WriteEndElement();
                }
            }
            objXML.WriteEndElement();


            // Closes the root dataset element.
            objXML.WriteEndElement();
            objXML.WriteEndDocument();

            // Close XML file
            objXML.Close();

            return (int)ArtemisROMStatus.SUCCESS;
        }

        /// <summary>
        /// Once _Data is null, repeated calls do nothing.
        /// </summary>
        private int CleanUp()
        {
            if (_Data != null)
            {
                _Data.Clear();
                _Data = null;
            }

            return (int)ArtemisROMStatus.SUCCESS;
        }

        /// <summary>
        /// Records an extra path for ClearTempFiles; a path added twice is kept once.
        /// </summary>
        private int MarkAsTemp(string filename)
        {
            _TempFiles.Add(filename);

            return (int)ArtemisROMStatus.SUCCESS;
        }

        /// <summary>
        /// When the HYPDEBUG environment variable is set, no file is deleted, so the generated
        /// scripts stay on disk.
        /// </summary>
        private int ClearTempFiles()
        {
            bool deleteFiles = Environment.GetEnvironmentVariable("HYPDEBUG") == null;

            HashSet<string> failedToDelete = new HashSet<string>();


            foreach (string file in _TempFiles)
            {
                if (deleteFiles)
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                    else
                    {
                        failedToDelete.Add(file);
                    }
                }
            }
            _TempFiles = failedToDelete;
            return (int)ArtemisROMStatus.SUCCESS;
        }

        /// <summary>
        /// The proxy is created and started once. Each call, including later ones, points it at the
        /// current _WorkingDir and returns the result of that step.
        /// </summary>
        private int Startup()
        {
            // Only need to do something if this hasn't been started before
            if (_pOOMFProxy == null)
            {
                _pOOMFProxy = new OOMFProxy();
                _pOOMFProxy.Startup();
            }

            // Set working directory
            return _pOOMFProxy.SetCurrentDir(_WorkingDir);
        }

        /// <summary>
        /// Setting the proxy to null makes repeated calls do nothing and lets a later Startup
        /// create a new one.
        /// </summary>
        private int Shutdown()
        {
            if (_pOOMFProxy != null)
            {
                _pOOMFProxy.Shutdown();
                _pOOMFProxy = null;
            }

            return (int)ArtemisROMStatus.SUCCESS;
        }

        /// <summary>
        /// Releases the proxy first, then the dataset, then the temporary files; the flag is not
        /// consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Shutdown();
            CleanUp();
            ClearTempFiles();
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Suppressing finalization stops the finalizer from repeating these steps after an
            // explicit Dispose.
            GC.SuppressFinalize(this);
        }
    }
}
