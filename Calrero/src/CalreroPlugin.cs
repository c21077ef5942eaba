/*
 * Loads at Rhino startup, registers the per-document Calrero panel and keeps one FitSession per
 * document, keyed by the document's runtime serial number. Commands and the panel get sessions
 * through GetSession or ActiveSession, which create a session on first request. A session is
 * disposed when its document closes, and all are disposed at shutdown. Licence queries are passed
 * on to LicenseManager, and DisplayOptions holds the switches the conduit reads while drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Calrero.Licensing;
using Calrero.UI;

namespace Calrero
{
    /// <summary>
    /// Plugin entry point.
    /// </summary>
    public class CalreroPlugin : PlugIn
    {
        /// <summary>
        /// Runtime serial numbers last only for the current Rhino run. Entries are removed and
        /// disposed when their document closes.
        /// </summary>
        readonly Dictionary<uint, FitSession> _sessions = new Dictionary<uint, FitSession>();

        public CalreroPlugin()
        {
            Instance = this;
        }

        public static CalreroPlugin Instance { get; private set; }

        public override PlugInLoadTime LoadTime
        { get { return PlugInLoadTime.AtStartup; } }

        /// <summary>True when the docked panel was registered; the commands then prefer it
        /// over the command-line dialogs.</summary>
        public bool PanelRegistered { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                Icon icon = LoadIcon();
                // PerDoc gives each document its own panel instance.
                Panels.RegisterPanel(this, typeof(CalreroPanel), "Calrero", icon, PanelType.PerDoc);
                PanelRegistered = true;
            }
            catch (Exception ex)
            {
                // Never block the plugin over the dock panel: the command-line dialog remains.
                PanelRegistered = false;
                RhinoApp.WriteLine("Calrero: the panel could not be registered ({0}); use -Calrero on the command line.", ex.Message);
            }

            // The close handler is attached whether or not the panel registered, and OnShutdown
            // detaches it.
            RhinoDoc.CloseDocument += OnCloseDocument;
            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            RhinoDoc.CloseDocument -= OnCloseDocument;
            // Every remaining session is disposed before the dictionary is cleared.
            foreach (FitSession session in _sessions.Values)
            { session.Dispose(); }
            _sessions.Clear();
            base.OnShutdown();
        }

        void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            // A document that never requested a session has no entry, and its close is ignored.
            if (_sessions.TryGetValue(e.DocumentSerialNumber, out FitSession session))
            {
                session.Dispose();
                _sessions.Remove(e.DocumentSerialNumber);
            }
        }

        /// <summary>
        /// Session attached to a specific document, identified by its runtime serial number.
        /// </summary>
        public FitSession GetSession(uint documentSerialNumber)
        {
            // The first request for a serial creates and stores the session; later requests return
            // that same object.
            if (!_sessions.TryGetValue(documentSerialNumber, out FitSession session))
            {
                session = new FitSession(documentSerialNumber);
                _sessions[documentSerialNumber] = session;
            }
            return session;
        }

        /// <summary>
        /// A null document gives a null session; for example, ActiveSession with no active document
        /// returns null.
        /// </summary>
        public FitSession GetSession(RhinoDoc doc)
        { return doc == null ? null : GetSession(doc.RuntimeSerialNumber); }

        /// <summary>
        /// Session for the active document.
        /// </summary>
        public FitSession ActiveSession
        { get { return GetSession(RhinoDoc.ActiveDoc); } }

        /// <summary>Returns whether the plugin is allowed to run.</summary>
        public bool EnsureLicensed()
        { return LicenseManager.EnsureLicensed(true); }

        public bool IsLicensed
        { get { return LicenseManager.IsLicensed; } }

        public string MachineId
        { get { return LicenseManager.MachineId; } }

        /// <summary>
        /// A missing resource or any failure while reading it gives null instead of an exception.
        /// </summary>
        public static Icon LoadIcon()
        {
            try
            {
                // The Icon is built while the stream is still open inside the using block.
                using (System.IO.Stream s = typeof(CalreroPlugin).Assembly
                  .GetManifestResourceStream("Calrero.EmbeddedResources.calrero.ico"))
                { return s == null ? null : new Icon(s); }
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>What the conduit draws.</summary>
    public sealed class DisplayOptions
    {
        public bool ShowCurves = true;
        public bool ShowPoints = true;
        public int PointSize = 3;
        public bool ColorArcsBySign;
        public bool ShowWhiskers;
        public double WhiskerScale = 20;
        public bool ShowOverTolerance = true;
        public bool ShowExcluded = true;
        public bool ShowOutliers = true;
        public bool ShowCorners = true;
        public bool ShowCurvatureComb = true;
        public double CombScale = 1.0;
        public int CombDensity = 3;
        public bool ShowRadiusLabels;
        public bool ShowChain;
        public bool ShowLegend = true;
        public bool ShowWorst = true;

        /// <summary>
        /// All fields are bool, int or double, so the memberwise copy is fully independent of the
        /// original.
        /// </summary>
        public DisplayOptions Clone()
        { return (DisplayOptions)MemberwiseClone(); }
    }
}
