using Rhino;
using Rhino.Commands;

namespace Calrero
{
    /// <summary>
    /// Select points and fit the panel's current settings without opening any dialog;
    /// adjust the options in the panel afterwards.
    /// </summary>
    public class CalreroSelectCommand : Command
    {
        public override string EnglishName
        { get { return "CalreroSelect"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The same licence gate as Calrero is applied; an unlicensed run returns Cancel.
            if (!CalreroPlugin.Instance.EnsureLicensed()) { return Result.Cancel; }
            FitSession session = CalreroPlugin.Instance.GetSession(doc);
            Result selected = CalreroCommand.SelectPoints(doc, session);
            if (selected != Result.Success) { return selected; }

            // No dialog runs, so this turns the preview on and starts a background fit with the
            // options currently stored in the session.
            session.PreviewEnabled = true;
            session.StartFit();
            return Result.Success;
        }
    }
}
