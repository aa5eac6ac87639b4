/*
 * Mirrors a set of database tables in parallel, driven by an XML configuration whose path is the
 * first command-line argument. Each configured table is stamped with a date to load, then queued
 * on the thread pool, which is capped at the configured thread count. Each queued item carries a
 * ThreadParameter that links Main and the worker: the worker records any exception and then
 * signals an event. Main waits on each event in turn and logs every failure's exception chain. The
 * process returns 1 after waiting for ENTER if any table failed, otherwise 0.
 */
using System;
using System.Collections.Generic;
using System.Threading;
namespace MirrorManager
{
    class Program
    {
        private static void Log(String message)
        {
            Console.WriteLine(DateTime.Now.ToLongTimeString() + " - " + message);
        }
        static int Main(string[] args)
        {
            // The first argument is required; with no arguments this indexing throws before
            // anything is queued.
            String ConfigurationFile = args[0];
            int DateToMirror;
            if (args.Length > 1)
            {
                // An optional second argument replaces the computed date; Convert.ToInt32 throws
                // if it is not an integer.
                DateToMirror = Convert.ToInt32(args[1]);
            }
            else
            {
                // Packs the current date as a yyyymmdd integer: month and day each take two
                // decimal digits, so month 7 and day 9 add 700 + 9 = 709 to year*10000.
                DateToMirror = DateTime.Now.Year * 10000 +
                               DateTime.Now.Month * 100 +
                               DateTime.Now.Day;
            }

            Configuration ConfigurationParameters = ObjectXMLSerializer<Configuration>.Load(ConfigurationFile);
            //Create the threads for each table
            List<ThreadParameter> threads = new List<ThreadParameter>();
            //Set the maximum number of threads running contemporally
            ThreadPool.SetMaxThreads(ConfigurationParameters.MaxNumberOfThreads,
                ConfigurationParameters.MaxNumberOfThreads);
            // Every table gets the same DateToLoad before it is queued.
            foreach (var table in ConfigurationParameters.TablesToMirror)
            {
                //Set the date to mirror
                table.DateToLoad = DateToMirror;

                //Actually create the thread
                ThreadParameter threadLaunch = new ThreadParameter(table);
                if (ThreadPool.QueueUserWorkItem(new WaitCallback(PerformMirroring), threadLaunch))
                {
                    // Only tables that were queued are tracked, so the wait loop below blocks only
                    // on events that some worker will set.
                    threads.Add(threadLaunch);
                    Log(String.Format("Table {0}.{1} Queued", table.DestinationSchemaName, table.DestinationTableName));
                }
                else
                {
                    Log(String.Format("Table {0}.{1} Unable to queue the task", table.DestinationSchemaName, table.DestinationTableName));
                }
            }
            Boolean anyException = false;
            foreach (ThreadParameter threadLaunch in threads)
            {
                // Waits in queue order, so results are reported in that order even when later
                // tables finish first.
                threadLaunch.finished.WaitOne();
                if (threadLaunch.exceptionRaised != null)
                {
                    Log(String.Format("Table {0} thrown exceptions: ", threadLaunch.tableToMirror.DestinationTableName));
                    Exception effectiveException = threadLaunch.exceptionRaised;
                    // Logs the outer message, then each inner exception's message on its own
                    // indented line.
                    while (effectiveException != null)
                    {
                        Log(String.Format("\t{0}", effectiveException.Message));
                        effectiveException = effectiveException.InnerException;
                    }
                    anyException = true;
                }
            }

            if (anyException)
            {
                Console.WriteLine("Exceptions found, press ENTER to terminate.");
                Console.ReadLine();
                return 1;
            }
            else
            {
                return 0;
            }
        }


        /// <summary>
        /// The worker writes exceptionRaised before calling Set on finished, and Main reads it only
        /// after WaitOne returns.
        /// </summary>
        private class ThreadParameter
        {
            internal TableToMirror tableToMirror;
            internal AutoResetEvent finished;
            internal Exception exceptionRaised;
            public ThreadParameter(TableToMirror tableToMirror)
            {
                this.tableToMirror = tableToMirror;
                this.finished = new AutoResetEvent(false);
            }
        }
        private static void PerformMirroring(Object o)
        {
            ThreadParameter currentTableParameters = o as ThreadParameter;

            try
            {
                Log(String.Format("Table {0}.{1} Started", currentTableParameters.tableToMirror.DestinationSchemaName, currentTableParameters.tableToMirror.DestinationTableName));

                // Both connections are opened before the destination table is loaded.
                currentTableParameters.tableToMirror.ConnectSource();
                currentTableParameters.tableToMirror.ConnectDestination();
                currentTableParameters.tableToMirror.LoadDestinationTable();

                Log(String.Format("Table {0}.{1} Completed correctly", currentTableParameters.tableToMirror.DestinationSchemaName, currentTableParameters.tableToMirror.DestinationTableName));
            }
            catch (Exception ex)
            {
                Log(String.Format("Table {0}.{1} Completed with errors", currentTableParameters.tableToMirror.DestinationSchemaName, currentTableParameters.tableToMirror.DestinationTableName));
                currentTableParameters.exceptionRaised = ex;
            }
            finally
            {
                // Set runs in finally so that Main's WaitOne also returns when the mirroring
                // throws.
                currentTableParameters.finished.Set();
            }
        }
    }
}
