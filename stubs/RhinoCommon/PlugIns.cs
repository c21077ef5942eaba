// Stand-in for the CAD host's RhinoCommon API: plug-ins (Rhino.PlugIns), their settings, and the
// host's loading of a plug-in assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Rhino.Commands;
using Rhino.UI;

namespace Rhino
{
    /// <summary>Plug-in settings, kept in memory for the life of the loaded plug-in.</summary>
    public class PersistentSettings
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        T Get<T>(string key, T defaultValue)
        {
            lock (_values)
            {
                if (key == null || !_values.TryGetValue(key, out object value))
                {
                    return defaultValue;
                }
                if (value is T typed)
                {
                    return typed;
                }
                try
                {
                    return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
                {
                    return defaultValue;
                }
            }
        }

        void Set(string key, object value)
        {
            lock (_values)
            {
                _values[key] = value;
            }
        }

        public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);
        public void SetDouble(string key, double value) => Set(key, value);
        public int GetInteger(string key, int defaultValue) => Get(key, defaultValue);
        public void SetInteger(string key, int value) => Set(key, value);
        public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
        public void SetBool(string key, bool value) => Set(key, value);
        public string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public void SetString(string key, string value) => Set(key, value);
    }
}

namespace Rhino.PlugIns
{
    /// <summary>
    /// Holds only three of RhinoCommon's load times. The library also has WhenNeeded variants tied
    /// to docking bars and the options dialog.
    /// </summary>
    public enum PlugInLoadTime
    {
        Disabled,
        AtStartup,
        WhenNeeded
    }

    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog,
        ErrorNoDialog
    }

    public abstract class PlugIn
    {
        static readonly object s_lock = new object();
        static readonly List<PlugIn> s_loaded = new List<PlugIn>();

        /// <summary>
        /// Each plug-in instance gets a new, empty store. A reload through Load therefore starts
        /// with no values, whereas RhinoCommon restores settings saved in an earlier session.
        /// </summary>
        public PersistentSettings Settings { get; } = new PersistentSettings();

        /// <summary>
        /// Load never reads this value and loads whenever it is called, whereas the host uses it to
        /// decide when a plug-in is loaded.
        /// </summary>
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown()
        {
        }

        /// <summary>
        /// Stand-in only, as the host does: creates the assembly's plug-in class and every Command
        /// subclass (registered by EnglishName for RhinoApp.RunScript), then calls OnLoad. A plug-in
        /// from the same assembly that is still loaded is unloaded first, so a reload replaces its
        /// commands and panels. Throws when OnLoad fails.
        /// </summary>
        public static PlugIn Load(Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }
            EtoPlatform.EnsureInitialized();
            Type plugInType = null;
            var commandTypes = new List<Type>();
            foreach (Type t in assembly.GetTypes())
            {
                if (t.IsAbstract || t.GetConstructor(Type.EmptyTypes) == null)
                {
                    continue;
                }
                if (typeof(PlugIn).IsAssignableFrom(t))
                {
                    if (plugInType != null)
                    {
                        throw new InvalidOperationException("More than one plug-in class in " + assembly.GetName().Name + ".");
                    }
                    plugInType = t;
                }
                else if (typeof(Command).IsAssignableFrom(t))
                {
                    commandTypes.Add(t);
                }
            }
            if (plugInType == null)
            {
                throw new InvalidOperationException("No plug-in class in " + assembly.GetName().Name + ".");
            }

            PlugIn[] previous;
            lock (s_lock)
            {
                previous = s_loaded.FindAll(p => p.GetType().Assembly == assembly).ToArray();
            }
            foreach (PlugIn p in previous)
            {
                p.Unload();
            }

            var plugIn = (PlugIn)Create(plugInType);
            try
            {
                foreach (Type t in commandTypes)
                {
                    var command = (Command)Create(t);
                    command.PlugIn = plugIn;
                    Command.Register(command);
                }
                string error = null;
                LoadReturnCode code = plugIn.OnLoad(ref error);
                if (code != LoadReturnCode.Success)
                {
                    throw new InvalidOperationException("The plug-in failed to load: " + (error ?? code.ToString()));
                }
            }
            catch
            {
                Command.UnregisterAll(plugIn);
                Panels.UnregisterAll(plugIn);
                throw;
            }
            lock (s_lock)
            {
                s_loaded.Add(plugIn);
            }
            return plugIn;
        }

        static object Create(Type type)
        {
            try
            {
                return Activator.CreateInstance(type);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Stand-in only: calls OnShutdown, then drops the plug-in's commands and panels.</summary>
        public void Unload()
        {
            lock (s_lock)
            {
                if (!s_loaded.Remove(this))
                {
                    return;
                }
            }
            try
            {
                OnShutdown();
            }
            finally
            {
                Command.UnregisterAll(this);
                Panels.UnregisterAll(this);
            }
        }

        /// <summary>Stand-in only: unloads every loaded plug-in, last loaded first, as the host does on exit.</summary>
        public static void Shutdown()
        {
            PlugIn[] loaded;
            lock (s_lock)
            {
                loaded = s_loaded.ToArray();
            }
            for (int i = loaded.Length - 1; i >= 0; i--)
            {
                loaded[i].Unload();
            }
        }
    }
}
