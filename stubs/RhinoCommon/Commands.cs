// Stand-in for the CAD host's RhinoCommon API: commands (Rhino.Commands) and their registry.
using System;
using System.Collections.Generic;
using Rhino.PlugIns;

namespace Rhino.Commands
{
    /// <summary>
    /// This stub has only four results, while RhinoCommon's Result has further values such as
    /// UnknownCommand and ExitRhino.
    /// </summary>
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure
    }

    public enum RunMode
    {
        Interactive,
        Scripted
    }

    public abstract class Command
    {
        static readonly object s_lock = new object();
        static readonly Dictionary<string, Command> s_registry = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public abstract string EnglishName { get; }

        /// <summary>The plug-in that registered the command.</summary>
        public PlugIn PlugIn { get; internal set; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

        internal static Command Find(string englishName)
        {
            lock (s_lock)
            {
                return s_registry.TryGetValue(englishName, out Command command) ? command : null;
            }
        }

        internal static void Register(Command command)
        {
            lock (s_lock)
            {
                s_registry[command.EnglishName] = command;
            }
        }

        internal static void UnregisterAll(PlugIn plugIn)
        {
            lock (s_lock)
            {
                var names = new List<string>();
                foreach (KeyValuePair<string, Command> kv in s_registry)
                {
                    if (ReferenceEquals(kv.Value.PlugIn, plugIn))
                    {
                        names.Add(kv.Key);
                    }
                }
                foreach (string name in names)
                {
                    s_registry.Remove(name);
                }
            }
        }
    }
}
