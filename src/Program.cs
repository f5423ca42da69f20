/*
 * Starts the failover tester: log4net is configured from a file next to the program, the command
 * line gives this node's Uri followed by its peers' Uris, and a Windows Forms window built from
 * them runs on the main thread. An exception that escapes to the application domain is shown in a
 * message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using log4net.Config;

namespace FailoverTester
{
    internal static class Program
    {
        #region logging

        public static ILog log;

        #endregion

        [STAThread]
        private static void Main(string[] args)
        {
            ConfigureFileLog();
           
            log = LogManager.GetLogger("Program");

            log.InfoFormat("Starting");

            // With no arguments the form gets an empty current Uri and no peers.
            var currentUri = string.Empty;
            IEnumerable<string> otherUris = new string[0];

            if (args.Any())
            {
                currentUri = args[0];
                otherUris = args.Skip(1);
            }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            var form1 = new Form1(currentUri, otherUris);
            // The handler is attached after the form has been created, so an exception thrown
            // while building the form is not shown by it.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            System.Windows.Forms.Application.Run(form1);
        }

        private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            var exception = unhandledExceptionEventArgs.ExceptionObject as Exception;
            System.Windows.Forms.MessageBox.Show(exception.ToString());
        }

        private static void ConfigureFileLog()
        {
            // RelativeSearchPath is used when set, otherwise the base directory, and
            // log4net.config is read from that folder.
            var basePath = AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory;

            var configReference = Path.Combine(basePath, "log4net.config");
            var configFile = new FileInfo(configReference);

            // ConfigureAndWatch also reloads the logging setup whenever the file changes while the
            // program runs.
            XmlConfigurator.ConfigureAndWatch(configFile);
        }
    }
}
