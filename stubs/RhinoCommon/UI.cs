// Stand-in for the CAD host's RhinoCommon API: dockable panels and the status bar (Rhino.UI).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum PanelType
    {
        PerDoc,
        System
    }

    public enum ShowPanelReason
    {
        Show,
        Hide
    }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        sealed class Registration
        {
            public PlugIn PlugIn;
            public Type Type;
            public string Caption;
            public Icon Icon;
            public PanelType PanelType;
        }

        static readonly object s_lock = new object();
        static readonly Dictionary<Guid, Registration> s_registered = new Dictionary<Guid, Registration>();
        // Keyed by panel id and document serial number (0 for a System panel).
        static readonly Dictionary<(Guid, uint), object> s_instances = new Dictionary<(Guid, uint), object>();
        static readonly HashSet<(Guid, uint)> s_visible = new HashSet<(Guid, uint)>();

        /// <summary>The panel's id is panelType.GUID; it is made through its (uint documentSerialNumber)
        /// constructor, or a parameterless one.</summary>
        public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, Icon icon, PanelType panelStyle)
        {
            if (plugIn == null)
            {
                throw new ArgumentNullException(nameof(plugIn));
            }
            if (panelType == null)
            {
                throw new ArgumentNullException(nameof(panelType));
            }
            if (panelType.GetConstructor(new[] { typeof(uint) }) == null && panelType.GetConstructor(Type.EmptyTypes) == null)
            {
                throw new ArgumentException(panelType.Name + " needs a public (uint) or parameterless constructor.", nameof(panelType));
            }
            lock (s_lock)
            {
                Guid id = panelType.GUID;
                Forget(id);
                s_registered[id] = new Registration
                {
                    PlugIn = plugIn,
                    Type = panelType,
                    Caption = caption,
                    Icon = icon,
                    PanelType = panelStyle
                };
            }
        }

        static (Guid, uint)? ActiveKey(Guid panelId, out Registration registration, out uint serial)
        {
            serial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            lock (s_lock)
            {
                if (!s_registered.TryGetValue(panelId, out registration))
                {
                    return null;
                }
            }
            if (registration.PanelType == PanelType.System)
            {
                return (panelId, 0u);
            }
            return serial == 0 ? ((Guid, uint)?)null : (panelId, serial);
        }

        /// <summary>Shows the panel for the active document, creating it on first use.</summary>
        public static bool OpenPanel(Guid panelId)
        {
            (Guid, uint)? key = ActiveKey(panelId, out Registration reg, out uint serial);
            if (key == null)
            {
                return false;
            }
            object panel;
            lock (s_lock)
            {
                if (s_visible.Contains(key.Value))
                {
                    return true;
                }
                s_instances.TryGetValue(key.Value, out panel);
            }
            if (panel == null)
            {
                EtoPlatform.EnsureInitialized();
                panel = Create(reg.Type, serial);
                lock (s_lock)
                {
                    s_instances[key.Value] = panel;
                }
            }
            lock (s_lock)
            {
                s_visible.Add(key.Value);
            }
            (panel as IPanel)?.PanelShown(serial, ShowPanelReason.Show);
            return true;
        }

        static object Create(Type type, uint serial)
        {
            try
            {
                return type.GetConstructor(new[] { typeof(uint) }) != null
                    ? Activator.CreateInstance(type, serial)
                    : Activator.CreateInstance(type);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Whether the panel is shown for the active document.</summary>
        public static bool IsPanelVisible(Guid panelId)
        {
            (Guid, uint)? key = ActiveKey(panelId, out Registration reg, out uint serial);
            lock (s_lock)
            {
                return key != null && s_visible.Contains(key.Value);
            }
        }

        /// <summary>Closes the active document's panel; the instance is kept for the next OpenPanel.</summary>
        public static void ClosePanel(Guid panelId)
        {
            (Guid, uint)? key = ActiveKey(panelId, out Registration reg, out uint serial);
            object panel;
            lock (s_lock)
            {
                if (key == null || !s_visible.Remove(key.Value))
                {
                    return;
                }
                s_instances.TryGetValue(key.Value, out panel);
            }
            (panel as IPanel)?.PanelClosing(serial, false);
        }

        /// <summary>Stand-in only: the panel of type T made for that document (or the System panel), or null.</summary>
        public static T GetPanel<T>(uint documentSerialNumber) where T : class
        {
            lock (s_lock)
            {
                foreach (KeyValuePair<(Guid, uint), object> kv in s_instances)
                {
                    if (kv.Value is T panel && (kv.Key.Item2 == documentSerialNumber || kv.Key.Item2 == 0))
                    {
                        return panel;
                    }
                }
            }
            return null;
        }

        /// <summary>A closing document closes its visible panels (onCloseDocument true) and drops them.</summary>
        internal static void OnDocumentClosing(uint serial)
        {
            var closing = new List<IPanel>();
            lock (s_lock)
            {
                var keys = new List<(Guid, uint)>();
                foreach (KeyValuePair<(Guid, uint), object> kv in s_instances)
                {
                    if (kv.Key.Item2 == serial)
                    {
                        keys.Add(kv.Key);
                    }
                }
                foreach ((Guid, uint) key in keys)
                {
                    if (s_visible.Remove(key) && s_instances[key] is IPanel panel)
                    {
                        closing.Add(panel);
                    }
                    s_instances.Remove(key);
                }
            }
            foreach (IPanel panel in closing)
            {
                panel.PanelClosing(serial, true);
            }
        }

        internal static void UnregisterAll(PlugIn plugIn)
        {
            lock (s_lock)
            {
                var ids = new List<Guid>();
                foreach (KeyValuePair<Guid, Registration> kv in s_registered)
                {
                    if (ReferenceEquals(kv.Value.PlugIn, plugIn))
                    {
                        ids.Add(kv.Key);
                    }
                }
                foreach (Guid id in ids)
                {
                    Forget(id);
                }
            }
        }

        /// <summary>Drops a registration with its instances (caller holds the lock).</summary>
        static void Forget(Guid id)
        {
            s_registered.Remove(id);
            s_visible.RemoveWhere(k => k.Item1 == id);
            var keys = new List<(Guid, uint)>();
            foreach ((Guid, uint) key in s_instances.Keys)
            {
                if (key.Item1 == id)
                {
                    keys.Add(key);
                }
            }
            foreach ((Guid, uint) key in keys)
            {
                s_instances.Remove(key);
            }
        }
    }

    /// <summary>The host shows a progress meter; the stand-in shows nothing.</summary>
    public static class StatusBar
    {
        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
        {
            return 1;
        }

        public static int UpdateProgressMeter(int position, bool absolute)
        {
            return 1;
        }

        /// <summary>
        /// Does nothing here, whereas RhinoCommon removes the progress meter from the host's status
        /// bar.
        /// </summary>
        public static void HideProgressMeter()
        {
        }
    }
}
