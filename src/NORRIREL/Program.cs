using System;
using System.Reflection;
using System.Diagnostics;
using System.IO;


namespace NORRIREL
{
#if WINDOWS || XBOX
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        
        static void Main(string[] args)
        {
            Process currentprocess = Process.GetCurrentProcess();
            Assembly myproc = Assembly.GetExecutingAssembly();
            string processname = myproc.Location;
            string folderPath = Path.GetDirectoryName(processname);
            string logPath = "";
            if (args != null)
            {
                if (args.Length > 0) 
                    logPath = folderPath + Path.DirectorySeparatorChar;
            }

            using (WPP game = new WPP(logPath))
            {
                if (args != null)
                {
                    if (args.Length > 0)
                    {
                        game.autoLoadGamePath = args[0];
                        game.autoloadingGame = true;
                    }
                }
                try
                {
                    game.Run();
                }
                catch (Exception e)
                {
                    string msg = "Outside Exception Catch:  ";
                    msg += e.Message;
                    game.logErrorWriteEvent(msg, e);
                }
                game.CloseErrorLog();
            }
        }
    }
#endif
}
