/*
 * Wraps a native in-process engine host in a managed, disposable object. Startup creates the host
 * through OOMFHostInProc2.Create and keeps its pointer and key. The forwarding methods then pass
 * calls straight to that pointer, and Shutdown or Dispose destroys the host and resets the state
 * to null and -1. The name-based and array helpers build on the index lookup, value read and
 * script calls, so they share one host and its status codes, and they stop on or record the first
 * nonzero code.
 */
#region

using System;
using System.Globalization;
using BelneLia.Artemis.Infrastructure.RuntimeSystem;

#endregion

namespace BelneLia.Artemis.ROM
{
    public partial class OOMFProxy : IDisposable
    {
        #region Variables

        /// <summary>
        /// Unmanaged host pointer, null before Startup and after Shutdown. Every forwarding method
        /// dereferences it without a check, so Startup must run before any of them.
        /// </summary>
        private unsafe OOMFHostInProc2* _pOOMFHost;
        /// <summary>
        /// Key read from the host at Startup. It is -1 whenever no host is held.
        /// </summary>
        private int _key;

        #endregion

        #region Constructors

        public unsafe OOMFProxy()
        {
            _pOOMFHost = null;
            _key = -1;
        }

        #endregion

        #region Methods and Functions

        #region Private

        /// <summary>
        /// ReleaseHost and FinalizeHost both route to Shutdown, so releasing and finalizing do the
        /// same teardown.
        /// </summary>
        private void ReleaseHost()
        {
            Shutdown();
        }

        private void FinalizeHost()
        {
            Shutdown();
        }

        #endregion

        #region Protected

        #endregion

        #region Public

        // Creates the engine host this proxy forwards to
        public virtual unsafe void Startup()
        {
            _pOOMFHost = OOMFHostInProc2.Create();
            _key = _pOOMFHost->Key;
        }

        // Destroys the host if there is one; safe to call twice
        public virtual unsafe void Shutdown()
        {
            if (_pOOMFHost != null)
            {
                OOMFHostInProc2.Destroy(_pOOMFHost);
            }
            // Reset even when no host existed, so the object always ends in the null/-1 state that
            // Startup replaces.
            _pOOMFHost = null;
            _key = -1;
        }

        // Each call below forwards to the host and returns its code, 0 on success.
        public virtual unsafe int SetCurrentDir(string dir)
        {
            return _pOOMFHost->SetCurrentDir(dir);
        }

        public virtual unsafe int CreateSimulation()
        {
            return _pOOMFHost->CreateSimulation();
        }

        public virtual unsafe int CloseSimulation()
        {
            return _pOOMFHost->CloseSimulation();
        }

        public virtual unsafe int ScriptExecute(string script)
        {
            return _pOOMFHost->ScriptExecute(script);
        }

        // Returns 1 when the solve converged
        public virtual unsafe int Solve(ref string msg)
        {
            return _pOOMFHost->Solve(ref msg);
        }

        public virtual unsafe int GetVariableIndexByName(string varName, ref int index)
        {
            return _pOOMFHost->GetVariableIndexByName(varName, ref index);
        }

        // The host gives the value in the units it holds for the variable
        public virtual unsafe int GetVariableValueAsUOM(int index, ref double Value, string UOM)
        {
            return _pOOMFHost->GetVariableValue(index, ref Value);
        }

        public virtual int GetVariableValueByName(string varName, ref double Value)
        {
            // A nonzero code from the name lookup is returned at once, and Value keeps whatever it
            // held before. The empty unit string goes to the index overload, which does not use
            // it.
            int iIndex = -1;
            int hr = GetVariableIndexByName(varName, ref iIndex);
            if (hr != 0) return hr;
            return GetVariableValueAsUOM(iIndex, ref Value, "");
        }

        public virtual unsafe int GetVariableAttributes(string varName, VarInfoType attribute, ref double Value)
        {
            // Only VarInfoType.UPPER maps to true, and every other attribute value is sent as
            // false.
            return _pOOMFHost->GetVariableAttribute(varName, attribute == VarInfoType.UPPER, ref Value);
        }

        public virtual int GetVariableValueAsUOM(string varName, string UOM, ref double Value)
        {
            int hr;
            double dValue;
            int iIndex = -1;
            hr = GetVariableIndexByName(varName, ref iIndex);
            if (hr != 0) return hr;

            dValue = 0;
            // Reads into a local so the caller's Value stays untouched when the lookup or read
            // fails. Value is assigned only after both return 0.
            hr = GetVariableValueAsUOM(iIndex, ref dValue, UOM);
            if (hr != 0) return hr;
            Value = dValue;
            return 0;
        }

        public virtual int SetVariables(string[] VarNames, double[] VarValues, string[] VarUOM)
        {
            int hr;
            string strScript;
            int nSize;
            int iCount;
            int iRtn = 0;
            // The loop length comes from VarNames alone, so VarValues and VarUOM need at least as
            // many entries. For example, "T", 1.5 and "C" build "T=1.5 {C}", and an empty unit
            // gives "T=1.5".
            nSize = VarNames.Length;
            hr = 0;
            for (iCount = 0; iCount < nSize; iCount++)
            {
                // The value is written with the invariant culture, as the engine reads it
                strScript = VarNames[iCount] + "=" + VarValues[iCount].ToString(CultureInfo.InvariantCulture);
                if (VarUOM[iCount].Length > 0) strScript = strScript + " {" + VarUOM[iCount] + "}";
                // Each assignment runs even if an earlier one failed; the first failure's code is
                // returned, and an empty array returns zero.
                hr = ScriptExecute(strScript);
                if (iRtn == 0) iRtn = hr;
            }

            return iRtn;
        }

        public virtual int GetVariableValuesAsUOM(string[] VarNames, string[] VarUOM, ref double[] VarValues)
        {
            int hr;
            int iCount;
            // As in SetVariables, VarUOM and VarValues must be at least as long as VarNames.
            // VarValues is filled in place, slot by slot.
            int nSize = VarNames.Length;
            for (iCount = 0; iCount < nSize; iCount++)
            {
                double dValue;
                int iIndex = -1;
                hr = GetVariableIndexByName(VarNames[iCount], ref iIndex);
                if (hr != 0) return hr;
                dValue = 0;
                // The first nonzero code stops the loop with earlier slots already written.
                hr = GetVariableValueAsUOM(iIndex, ref dValue, VarUOM[iCount]);
                if (hr != 0)
                {
                    return hr;
                }

                VarValues[iCount] = dValue;
            }

            return 0;
        }

        #endregion

        #endregion

        #region IDisposable Support

        /// <summary>
        /// When disposing is true, Shutdown is called directly. When it is false, the call goes
        /// through FinalizeHost, which ends in the same Shutdown, so both paths destroy the host.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Shutdown();
            }
            else
            {
                FinalizeHost();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime not to run a finalizer for this object, because the host has
            // already been destroyed and the state reset.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
