using System;
using System.IO;

namespace ElteLix.PrintAgent.Updater
{
    /// <summary>
    /// A single file operation in changed manifest
    /// </summary>
    public class FileOperation
    {
        public FileOperation(Action action, string relSourcePath, string destPath)
        {
            FileAction = action;
            // The source path is resolved against the directory of the executing assembly, not the
            // current directory.
            SourceFilePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), relSourcePath);
            DestFilePath = destPath;
        }

        /// <summary>
        /// Parses a manifest line "Action,relativeSource[,dest]", e.g.
        /// "Update,bin\a.dll,C:\App\a.dll". Empty fields are dropped before indexing, so later
        /// fields move left. On any parse error the line is logged and the properties keep their
        /// defaults (None, null, null).
        /// </summary>
        public FileOperation(string line)
        {
            try
            {
                string[] arguments = line.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // Enum.Parse here is case-sensitive: "Add" parses, "add" does not.
                FileAction = (Action)(Enum.Parse(typeof(Action), arguments[0]));
                SourceFilePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), arguments[1]);
                DestFilePath = arguments.Length > 2 ? arguments[2] : "";
            }
            catch
            {
                Logger.LogError("[FileOperation.ctor] Cannot parse the line:{0}", line);
            }
        }

        public override string ToString()
        {
            return string.Format("{0},{1},{2}", FileAction, SourceFilePath, DestFilePath);
        }

        public Action FileAction { get; set; }
        public string SourceFilePath { get; set; }
        public string DestFilePath { get; private set; }
        public string Filename { get { return Path.GetFileName(SourceFilePath); } }

        public enum Action
        {
            None,Add,Update,Delete,
            // The newer manifest names: both copy the package file over the installed one, which
            // ApplyUpdateFiles does for Update (and for Add when the file is not there yet).
            Copy = Update, Replace = Update
        }
    }
}
