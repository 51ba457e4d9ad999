/*
 * Runs the directory import of every configured location and prints what it would create, then the
 * system log entries written during the run. For each location it can process, it validates the
 * field mappings and loads the script text into a fresh DirectoryImportState. It then lets the
 * reader raise SynchronizeOne for each directory object while Import runs, and Synchronize fills
 * that state's IdMap and UpdatedObjectValuesMap. The records are printed and the results logged
 * only after the reader is disposed. The log file's length, taken first, limits the final print to
 * this run's entries.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using TrackIt.Core.DirectoryImporter;
using TrackIt.Core.SystemLog;

namespace DirectoryImportExample
{
    /// <summary>
    /// Imports the users and technicians of each configured directory location as a help desk
    /// would: the library reads the directory and runs the import script, and this program keeps
    /// the records it would create in memory.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Script paths in the configuration are relative to the program's folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            string systemLogPath = Path.Combine(AppContext.BaseDirectory, SystemLogHelper.LogFileName);
            // A missing log file counts as length 0, so the final read then starts at its
            // beginning.
            long systemLogStart = File.Exists(systemLogPath) ? new FileInfo(systemLogPath).Length : 0;

            foreach (DirectoryLocation location in DirectoryImportManager.GetAllDirectoryLocations())
            {
                Console.WriteLine("== {0} ({1}, {2})", location.Name, location.DirectoryType, location.Location);
                if (!DirectoryImportManager.CanProcessLocation(location))
                {
                    Console.WriteLine("   skipped");
                    continue;
                }

                DirectoryImportManager.ValidateFieldMappings(location);
                var state = new DirectoryImportState { ScriptText = DirectoryImportManager.LoadScriptText(location) };
                using (DirectoryReaderBase reader = DirectoryImportManager.CreateReader(location))
                {
                    // The handler must be attached before Import runs. It captures this location's
                    // state, so duplicate keys and created ids are counted across all objects of
                    // one location but start anew for the next.
                    reader.SynchronizeOne += args => Synchronize(location, state, args);
                    reader.Import();
                }

                foreach (var record in state.UpdatedObjectValuesMap)
                {
                    Console.WriteLine("   {0,-10} {1}", record.Key.ItemType,
                        string.Join(", ", record.Value.Keys.Cast<string>().OrderBy(key => key).Select(key => key + "=" + record.Value[key])));
                }
                DirectoryImportManager.LogImportResults(location, state, true);
            }

            Console.WriteLine("== System log entries written");
            using (var log = new FileStream(systemLogPath, FileMode.Open, FileAccess.Read))
            {
                log.Seek(systemLogStart, SeekOrigin.Begin);
                Console.Write(new StreamReader(log).ReadToEnd());
            }
        }

        /// <summary>
        /// Handles one directory object: skips it when disabled, by the script or as a duplicate,
        /// else keeps the record that the help desk would create.
        /// </summary>
        private static void Synchronize(DirectoryLocation location, DirectoryImportState state, ImportArgs args)
        {
            DirectoryObject directoryObject = args.DirectoryObject;
            bool isUser = directoryObject.ItemType == ItemType.User;
            ImportFieldCollection fields = isUser ? location.UserFields : location.TechnicianFields;
            DirectoryObjectProcessResult result;

            if (directoryObject.IsDisabled)
            {
                result = DirectoryObjectProcessResult.SkippedDisabled;
            }
            else
            {
                var record = new StringDictionary();
                foreach (ImportField field in fields.Where(field => field.IsMappingEnabled))
                {
                    // Keys are lowercased so that a script's SetField call, also lowercased,
                    // overwrites the mapped value of the same column whatever case either uses.
                    record[field.ColumnName.ToLower()] = directoryObject.GetFieldValue(field);
                }

                var script = new DirectoryImporterScriptController { ScriptText = state.ScriptText };
                script.GetField += directoryObject.GetFieldValue;
                script.SetField += (name, value) => record[name.ToLower()] = value;
                script.Run();

                // A null key from the reader falls back to the key fields, each formatted with
                // EntityKeyFormat and joined with no separator in collection order.
                string key = args.Reader.BuildKey(directoryObject) ?? string.Concat(fields.Where(field => field.IsKeyField)
                    .Select(field => string.Format(DirectoryImporterConstants.EntityKeyFormat, field.ColumnName, directoryObject.GetFieldValue(field))));
                // The skip check comes before the duplicate check, so an object the script skips
                // never takes its key, and a later object with the same key can still be created.
                if (script.ShouldSkip)
                {
                    result = DirectoryObjectProcessResult.SkippedVBScript;
                }
                else if (state.IdMap.ContainsKey(key))
                {
                    result = DirectoryObjectProcessResult.Duplicate;
                }
                else
                {
                    state.IdMap[key] = directoryObject.Path;
                    // The id is the map's count after adding, so the first created object of a
                    // location gets "1" and the second "2"; skipped and duplicate objects use no
                    // id.
                    record[DirectoryImporterConstants.IdColumn] = state.IdMap.Count.ToString();
                    state.UpdatedObjectValuesMap[directoryObject] = record;
                    result = DirectoryObjectProcessResult.Created;
                }
            }

            // Each object, disabled ones included, reports exactly one result to the state that
            // LogImportResults later writes.
            DirectoryImportManager.UpdateImportStateResult(state, result, isUser);
        }
    }
}
