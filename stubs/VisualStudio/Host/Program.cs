// Example host: does Visual Studio's part for the extension in the Visual Studio stand-in. It
// loads the package as Visual Studio does, then reads the user's IDE actions from standard input,
// one a line, and prints what the extension did in return.
using System;
using System.Linq;
using System.ComponentModel.Design;
using SyleTia;
using VisualStudio.StandIn;

namespace SyleTia.Host
{
    internal static class Program
    {
        private static int Main()
        {
            EngineStandIn.Install(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SyleTia.Host", "registry"));
            var ide = Ide.Start();
            ide.Report += line => Console.WriteLine("  " + line);
            var package = ide.LoadPackage<MenuCommandsPackage>();
            ide.OptionsRequested += pageGuid => ide.Invoke(() => OptionsDialog.Show(package, OptionsDialog.PageType(package, pageGuid)));
            Console.WriteLine("extension loaded; log file: " + MenuCommandsPackage.LogFilePath);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(new[] { ' ' }, 2);
                var argument = words.Length > 1 ? words[1].Trim() : "";
                if (words[0] == "" || words[0].StartsWith("#"))
                    continue;
                Console.WriteLine("> " + line.Trim());
                if (words[0] == "quit")
                    break;
                try
                {
                    // A build runs until the next action: cancel cancels it, anything else lets
                    // it finish first. The IDE then stays idle until the extension's Stop command
                    // is no longer enabled, as the engine's build has ended.
                    ide.Invoke(() => { if (words[0] == "cancel") ide.CancelBuild(); else ide.EndBuild(); });
                    for (int wait = 0; wait < 200 && ide.Invoke(() => IsStopEnabled(package)); wait++)
                        System.Threading.Thread.Sleep(50);
                    ide.Invoke(() => Run(ide, package, words[0], argument));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  error: " + ex.GetBaseException().Message);
                }
            }

            ide.Invoke(() => { ide.EndBuild(); ide.Close(); ((Microsoft.VisualStudio.Shell.Interop.IVsPackage)package).Close(); });
            return 0;
        }

        private static IMenuCommandService CommandService(MenuCommandsPackage package)
        {
            return (IMenuCommandService)((IServiceProvider)package).GetService(typeof(IMenuCommandService));
        }

        /// <summary>
        /// Queries the Stop command's status, as Visual Studio does when it is idle.
        /// </summary>
        private static bool IsStopEnabled(MenuCommandsPackage package)
        {
            var stop = (Microsoft.VisualStudio.Shell.OleMenuCommand)CommandService(package).FindCommand(new CommandID(MenuCommands.CommandSet, MenuCommands.cmdStopBuild));
            return (stop.OleStatus & (int)Microsoft.VisualStudio.OLE.Interop.OLECMDF.OLECMDF_ENABLED) != 0;
        }

        private static void Run(Ide ide, MenuCommandsPackage package, string action, string argument)
        {
            switch (action)
            {
                case "open":
                    ide.OpenSolution(argument);
                    break;
                case "openfolder":
                    ide.OpenFolder(argument);
                    break;
                case "close":
                    ide.Close();
                    break;
                case "options":
                    OptionsDialog.Show(package, argument == "General" ? typeof(GeneralOptionsPage) : typeof(IntegrationModePage));
                    break;
                case "command":
                    Console.WriteLine(ide.RunCommand(argument) ? "  command cancelled" : "  command passed to the IDE");
                    break;
                case "cancel":
                    break;
                case "menu":
                    int id = argument.StartsWith("0x") ? Convert.ToInt32(argument, 16) : int.Parse(argument);
                    if (!CommandService(package).GlobalInvoke(new CommandID(MenuCommands.CommandSet, id)))
                        Console.WriteLine("  no such menu command");
                    break;
                default:
                    Console.WriteLine("  unknown action; use open, openfolder, close, options, command, cancel, menu or quit");
                    break;
            }
        }
    }
}
