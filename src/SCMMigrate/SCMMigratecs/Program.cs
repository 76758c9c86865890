/*
 * Entry point: it needs exactly seven arguments, writes a start banner to the log, then gives the
 * connection details to scmEngine and the three repository names to its Execute.
 */
using System;

namespace SCMMigrate
{
    class Program
    {
        static void Main(string[] args)
        {
            


            // Any other count, including more than seven, only logs a message and exits without
            // connecting.
            if (args.Length == 7)
            {
                Logger.WriteLine("");
                Logger.WriteLine("");
                Logger.WriteLine("----------------");
                Logger.WriteLine(DateTime.Now.ToString() + "Starting up.....");

                // The argument order is fixed: source branch, source mainline, new mainline, user,
                // password, server, port.
                String branch = args[0];
                String mainline = args[1];
                String newMainline = args[2];
                
                String user = args[3];
                String password = args[4];
                String server = args[5];
                String port = args[6];


                // The port string is converted in the constructor, so a port that cannot be
                // converted throws here, before any connection attempt.
                scmEngine scmEng = new scmEngine(user, password, server, port);

                scmEng.Execute(branch, mainline, newMainline);

            }
            else
            {
                Logger.WriteLine("Unable to start as there are missing arguments!");
            }


        }
    }
}
