// Example host: does the BravaLor Datasource2 host's part for TDatasourceBullhorn and no more.
// Usage: Example.exe SETTINGSFILE INTEGRATIONGUID
using RUCS2017DatasourceBullhorn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Example
{
    public static class TProgram
    {
        public static int Main(string[] aArgs)
        {
            // The second argument names the integration, and the first is the path of the settings
            // file read below.
            var datasource = new TDatasourceBullhorn { IntegrationGuid = aArgs[1] };
            // Log and progress messages go to standard error, so standard output carries only the
            // tab-separated table.
            datasource.LogEvent += (aLevel, aMessage) => Console.Error.WriteLine(aLevel + ": " + aMessage);
            datasource.ProgressInfoEvent += (aStatus, aIndex, aTotal) => Console.Error.WriteLine(aStatus + ": " + aIndex);
            try
            {
                // Bad settings and failed logins come out of Initialize as exceptions, and the run
                // then ends with exit code 1 before any row is printed.
                datasource.Initialize(File.ReadAllText(aArgs[0]), true);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            // Header line with one label per field, in the same order as the cells of every row
            // printed below.
            Console.WriteLine(string.Join("\t", datasource.Fields.Select(f => f.FieldLabel)));
            bool more = true;
            while (more)
            {
                var rows = new List<string[]>();
                // Asks for batches of 100 into a fresh list and stops after the call that reports
                // no more rows, though that call's rows are still printed.
                more = datasource.GetNextRows(100, rows);
                foreach (var row in rows)
                {
                    Console.WriteLine(string.Join("\t", row));
                }
            }
            // A query error while paging does not throw: it sets Failed, so the exit code is 1
            // even after rows were printed.
            return datasource.Failed ? 1 : 0;
        }
    }
}
