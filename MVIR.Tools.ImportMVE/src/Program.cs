/*
 * Runs the application with the raw arguments, returns its exit code and disposes the application
 * afterwards.
 */
using MVIR.IO;
using MVIR.Tools.ImportMVE;

namespace MVIR.Tools.ImportMVE
{
    class Program
    {
        static int Main(string[] args)
        {
            using (ImportMVEApplication application = new ImportMVEApplication())
            {
                return application.Start(args);
            }
        }
    }
}
