/*
 * Sets the uninstall log file, then starts Uninstall, passing whether an exact, case-sensitive
 * "/advanced" argument is present.
 */
using System.Linq;
using Shared;

namespace FenviNix
{
    class Program
    {
        private const string ADVANCED_UNINSTALL_ARG = "/advanced";

        static void Main(string[] args)
        {
            Logger.SetFileName(Uninstall.LOG_FILE_NAME);
            Uninstall.Start(args.Contains(ADVANCED_UNINSTALL_ARG));
        }
    }
}
