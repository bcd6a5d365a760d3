using System;
using System.Collections.Generic;
using System.IO;

namespace FlexCel.Core
{
    /// <summary>
    /// A workspace is a collection of xls files.
    /// </summary>
	public class TWorkspace: System.Collections.Generic.IEnumerable<ExcelFile>      
	{
        /// <summary>
        /// Both collections hold the same objects. Files keeps insertion order for GetFile and
        /// enumeration, and FilesByName gives lookup by key.
        /// </summary>
        private Dictionary<string, ExcelFile> FilesByName; 
        private List<ExcelFile> Files;
        private LoadLinkedFileEventHandler loadLinkedFile;




        /// <summary>
        /// Creates a new empty workspace.
        /// </summary>
        public TWorkspace()
        {
            Files = new List<ExcelFile>();
            // Keys ignore case under the invariant culture, so "Book.xls" and "BOOK.XLS" are the
            // same key.
            FilesByName = new Dictionary<string, ExcelFile>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Adds an xls file to the workspace.
        /// </summary>
        /// <param name="FileName">File used as the key to reference this file in the workspace. It can be different from the xls file name.</param>
        /// <param name="xls">File to be added.</param>
        public void Add(string FileName, ExcelFile xls)
        {
            // A null FileName makes ContainsKey throw ArgumentNullException.
            if (FilesByName.ContainsKey(FileName)) FlxMessages.ThrowException(FlxErr.ErrWorkspaceDupFileName, FileName);

            // Compared by reference, not by key, so the same instance under a second name counts
            // as a duplicate. Each file is therefore recalculated once.
            foreach (ExcelFile xlsAdded in Files)
            {
                if (ReferenceEquals(xlsAdded, xls))
                    FlxMessages.ThrowException(FlxErr.ErrWorkspaceDupFileName, FileName);
            }
            
            FilesByName[FileName] = xls;
            Files.Add(xls);
            xls.Workspace = this;

        }

        /// <summary>
        /// Number of files loaded in the workspace.
        /// </summary>
        public int Count
        {
            get
            {
                return Files.Count;
            }
        }
        /// <summary>
        /// Gets a file in the workspace.
        /// </summary>
        /// <param name="index">Index of the file to get, between 1 to <see cref="Count"/>. Files are ordered by the order of insertion.</param>
        /// <returns>The file in the position specified by index.</returns>
        public ExcelFile GetFile(int index)
        {
            // index is 1-based. GetFile(1) returns the first file added, and 0 or anything above
            // Count throws ArgumentOutOfRangeException from the list.
            return Files[index - 1];
        }

        /// <summary>
        /// Removes all the files from the workspace but doesn't dispose any of them.
        /// </summary>
        public void Clear()
        {
            // Each file is detached from this workspace but not disposed, so it stays usable on
            // its own.
            foreach (ExcelFile xls in Files)
            {
                xls.Workspace = null;
            }
            Files.Clear();
            FilesByName.Clear();
        }

        /// <summary>
        /// Marks a file for a workspace recalculation: a full recalc is forced and the recalc
        /// context is turned on.
        /// </summary>
        private static void CalcingExcelFile(ExcelFile a)
        {
            a.ForceGlobalRecalc();
            a.SetRecalcContext(true);
        }
        internal void Recalc(bool forced, TUnsupportedFormulaList aUnsupportedFormulas)
        {
            try
            {
                // Every file is prepared before the first Recalc call, so when one file's
                // calculation reaches another, that file is already in recalc context.
                for (int i = 0; i < Files.Count; i++)
                {
                    ExcelFile xls = Files[i];
                    CalcingExcelFile(xls);
                }

                for (int i = 0; i < Files.Count; i++)
                {
                    Files[i].Recalc(forced, aUnsupportedFormulas);
                }
            }
            finally
            {
                // Runs even if a recalculation throws, so no file is left in recalc context.
                // Files.Count is read again here, so files added by FetchLinkedFile during recalc
                // are also reset.
                for (int i = 0; i < Files.Count; i++)
                {
                    ExcelFile xls = Files[i];
                    xls.SetRecalcContext(false);
                }
            }
        }

        /// <summary>
        /// Recalculates all the formulas in all the sheets of all the files in the workspace.
        /// </summary>
        /// <param name="forced">If true, recalculates all the formulas even if no value has changed. If false, it will only recalculate formulas that need to be recalculated.</param>
        public void Recalc(bool forced)
        {
            Recalc(forced, null);
        }

        /// <summary>
        /// Recalculates all the formulas in all the files of the workspace, verifying that all functions used are supported.
        /// </summary>
        /// <returns>The <see cref="TUnsupportedFormulaList"/> of unsupported functions and unknown cells for all the workspace.</returns>
        public TUnsupportedFormulaList RecalcAndVerify()
        {
            TUnsupportedFormulaList ret = new TUnsupportedFormulaList();
            // Forced, so every formula is evaluated and checked, not only those marked as changed.
            Recalc(true, ret);
            return ret;
        }
        /// <summary>
        /// Gets an <see cref="ExcelFile"/> from its name.
        /// </summary>
        /// <param name="fileName">Key used to reference the file in the workspace.</param>
        /// <returns>File with that key in the workspace, or null.</returns>
        /// <remarks>The reference to a file may be different from its file name.</remarks>
        public ExcelFile this[string fileName]
        {
            get
            {
                ExcelFile ret;
                // A missing key gives null instead of KeyNotFoundException. A null fileName throws
                // ArgumentNullException.
                if (!FilesByName.TryGetValue(fileName, out ret)) return null;
                return ret;
            }
        }
        /// <summary>
        /// Gets an enumerator for this collection.
        /// </summary>
        /// <returns>An enumerator for this collection</returns>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return Files.GetEnumerator();
        }

        /// <summary>
        /// Event called when a linked file is needed and it isn't in the workspace yet.
        /// </summary>
        public event LoadLinkedFileEventHandler LoadLinkedFile
        {
            // Synchronized locks on this instance, so concurrent subscribe and unsubscribe calls
            // don't lose a handler.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]

            add { loadLinkedFile += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]

            remove { loadLinkedFile -= value; }
        }

        /// <summary>
        /// Called when a linked file is needed and it isn't in the workspace yet.
        /// </summary>
        /// <param name="e">Arguments for the Event</param>
        protected virtual void OnLoadLinkedFile(LoadLinkedFileEventArgs e)
        {
            if (loadLinkedFile != null)
                loadLinkedFile(this, e);
        }

        internal ExcelFile FetchLinkedFile(string aFileName)
        {
            LoadLinkedFileEventArgs args = new LoadLinkedFileEventArgs(aFileName);
            OnLoadLinkedFile(args);

            if (args.Xls != null)
            {
                // Stored under the requested name, so later lookups find it without raising the
                // event again. Add rejects a file that is already in the workspace.
                Add(aFileName, args.Xls);
                CalcingExcelFile(args.Xls);   //we need to set the recalc context=true so unsupported functions in linked file generate errors as well.
            }
            // Null when no handler supplied a file.
            return args.Xls;
        }

        #region IEnumerable<ExcelFile> Members

        IEnumerator<ExcelFile> System.Collections.Generic.IEnumerable<ExcelFile>.GetEnumerator()
        {
            return Files.GetEnumerator();
        }

        #endregion
    }
}
