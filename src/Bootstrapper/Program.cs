/*
 * Starts the bootstrapper. Main sets up a debug-level Serilog file log in the temp folder, shared
 * so that several processes can write to it, and parses the command line. Run turns the arguments
 * into BsOptions, picks the product from the ProductCode appSetting and builds the MainWindow,
 * whose AppLogic does the install. A quiet run drives that logic on a pool thread without showing
 * the window; otherwise the WinForms loop runs until the window closes.
 */
using CommandLine;
using DaltaDor.Bootstrapper.Models;
using DaltaDor.Bootstrapper.Views;
using DaltaDor.PInvoke.Helpers;
using Serilog;
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DaltaDor.Bootstrapper
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(Path.GetTempPath(), "DaltaDor.Bootstrapper.log"), shared: true)
                .CreateLogger();
            return Parser.Default.ParseArguments<BsArguments>(args).MapResult(Run, errors => 1);
        }

        private static int Run(BsArguments arguments)
        {
            // A quiet run also auto-starts, and it never opens the product after installing.
            var options = new BsOptions
            {
                IsRunningElevated = AdminChecks.IsProcessElevated(),
                IsAnUninstall = arguments.IsAnUninstall,
                AutoStart = arguments.AutoStart || arguments.Quiet,
                Quiet = arguments.Quiet,
                OpenAfterInstall = !arguments.Quiet,
                AccessId = arguments.AccessId,
                IsElevating = arguments.IsElevating,
                CompanyId = arguments.CompanyId,
                GroupsIds = arguments.GroupsIds
            };
            // Any other ProductCode setting, including a missing one, selects the QsConstants
            // product.
            var installingApp = ConfigurationManager.AppSettings["ProductCode"] == AgConstants.ProductCode
                ? new InstallingApp { ProductCode = AgConstants.ProductCode, ProductName = AgConstants.ProductName, ShortcutFilename = AgConstants.ShortcutFilename, ExeFilename = AgConstants.ExeFilename }
                : new InstallingApp { ProductCode = QsConstants.ProductCode, ProductName = QsConstants.ProductName, ShortcutFilename = QsConstants.ShortcutFilename, ExeFilename = QsConstants.ExeFilename };
            installingApp.UserProfileInstallDir = AppPaths.UserQsProgramDir;

            Application.EnableVisualStyles();
            var window = new MainWindow(installingApp, options);
            // Wait blocks until the task ends, and it rethrows a fault as an AggregateException.
            if (options.Quiet)
            {
                // No window: AppLogic ends the program itself, and the window with 1 on an error.
                Task.Run(window.Logic.StartInstallProcessAsync).Wait();
            }
            else
            {
                Application.Run(window);
            }
            return 0;
        }
    }
}
