// Stand-in for the CAD host's RhinoCommon API: the Eto.Forms platform the host supplies to plug-ins.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Rhino.UI
{
    /// <summary>
    /// A headless Eto platform: every handler is a proxy that keeps the values set on it and does
    /// nothing else, so panels and dialogs can be built and their properties read back.
    /// </summary>
    public sealed class EtoPlatform : Eto.Platform
    {
        static readonly object s_lock = new object();

        EtoPlatform()
        {
            var handlerTypes = new HashSet<Type>();
            foreach (Type t in typeof(Eto.Platform).Assembly.GetTypes())
            {
                if (t.IsInterface && t.IsNestedPublic && t.Name == "IHandler")
                {
                    handlerTypes.Add(t);
                }
                Eto.HandlerAttribute handler = t.GetCustomAttribute<Eto.HandlerAttribute>(false);
                if (handler != null && handler.Type.IsInterface)
                {
                    handlerTypes.Add(handler.Type);
                }
            }
            foreach (Type t in handlerTypes)
            {
                Type type = t;
                Add(type, () => DispatchProxy.Create(type, typeof(HandlerProxy)));
            }
        }

        public override string ID => "RhinoStandIn";

        /// <summary>Stand-in only: makes this the Eto platform unless one is already set.</summary>
        public static void EnsureInitialized()
        {
            lock (s_lock)
            {
                if (Eto.Platform.Instance == null)
                {
                    Eto.Platform.Initialize(new EtoPlatform());
                }
                // The host runs an Eto application; dialogs register with it when shown.
                if (Eto.Forms.Application.Instance == null)
                {
                    new Eto.Forms.Application(Eto.Platform.Instance);
                }
            }
        }
    }

    /// <summary>Property set: stored; property get: the stored value or default; anything else: default.</summary>
    internal class HandlerProxy : DispatchProxy
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            string name = targetMethod.Name;
            if (name.StartsWith("set_", StringComparison.Ordinal) && args.Length == 1)
            {
                _values[name.Substring(4)] = args[0];
                return null;
            }
            if (name.StartsWith("get_", StringComparison.Ordinal) && args.Length == 0
                && _values.TryGetValue(name.Substring(4), out object value))
            {
                return value;
            }
            // A control is visible and enabled until told otherwise, so PerformClick clicks it.
            if (name == "get_Visible" || name == "get_Enabled")
            {
                return true;
            }
            return DefaultOf(targetMethod.ReturnType);
        }

        static object DefaultOf(Type type)
        {
            if (type == typeof(void))
            {
                return null;
            }
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            // Eto enumerates some handler results (e.g. Grid.SelectedRows) without a null check.
            if (type.IsInterface && typeof(IEnumerable).IsAssignableFrom(type))
            {
                Type element = type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
                Array empty = Array.CreateInstance(element, 0);
                return type.IsInstanceOfType(empty) ? empty : null;
            }
            return null;
        }
    }
}
