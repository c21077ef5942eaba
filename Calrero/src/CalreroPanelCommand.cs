/*
 * Toggles the Calrero dock panel, closing it when visible and opening it otherwise. If the panel
 * did not register at load time, the command says so and returns Failure.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Calrero.UI;

namespace Calrero
{
    /// <summary>
    /// Opens/closes the Calrero panel docked on the right side (Rhino panel mechanism).
    /// </summary>
    public class CalreroPanelCommand : Command
    {
        public override string EnglishName
        { get { return "CalreroPanel"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!CalreroPlugin.Instance.PanelRegistered)
            {
                RhinoApp.WriteLine("Calrero: the panel is not available; use -Calrero on the command line.");
                return Result.Failure;
            }

            var id = CalreroPanel.PanelId;
            if (Panels.IsPanelVisible(id))
            { Panels.ClosePanel(id); }
            else
            { Panels.OpenPanel(id); }
            return Result.Success;
        }
    }
}
