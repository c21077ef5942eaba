/*
 * Shows the licence status and lets the user enter a key. In interactive mode it opens the licence
 * dialog and then prints the status. In other modes it prints the status and the Machine ID,
 * prompts for a key on the command line and applies a non-blank one through LicenseManager.
 */
using Calrero.Licensing;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Calrero
{
    /// <summary>
    /// Licence commands: <c>CalreroLicense</c> opens the licence dialog (Machine ID + key
    /// entry); in command-line mode it reports the status and offers to paste a key.
    /// </summary>
    public class CalreroLicenseCommand : Command
    {
        public override string EnglishName
        { get { return "CalreroLicense"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (mode == RunMode.Interactive)
            {
                LicenseDialog.Show();
                // The status line is printed after the Show call returns.
                RhinoApp.WriteLine("Calrero: " + LicenseManager.StatusText());
                return Result.Success;
            }

            RhinoApp.WriteLine("Calrero: " + LicenseManager.StatusText());
            RhinoApp.WriteLine("Calrero: Machine ID {0}; send it to {1} to receive a key.",
              LicenseManager.MachineId, "licensing@vendor.example");

            var get = new GetString();
            get.SetCommandPrompt("Paste the licence key (Enter to keep the current one)");
            get.AcceptNothing(true);
            var res = get.Get();
            if (res == GetResult.Cancel) { return Result.Cancel; }
            // Enter or blank text keeps the current key and returns Success. A non-blank key that
            // LicenseManager rejects prints its error and returns Failure.
            if (res == GetResult.String && !string.IsNullOrWhiteSpace(get.StringResult()))
            {
                if (!LicenseManager.TryApplyKey(get.StringResult(), out string error))
                {
                    RhinoApp.WriteLine("Calrero: " + error);
                    return Result.Failure;
                }
            }
            return Result.Success;
        }
    }
}
