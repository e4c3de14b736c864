// Stands in for Visual Studio's COM automation objects: one DispatchProxy per object, which hands each
// interface call by name to a small plain class and runs it on the UI thread, as Visual Studio's apartment does.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace DevEnv
{
    /// <summary>Base of the plain classes behind the proxies: keeps event handlers by event name.</summary>
    public class Obj
    {
        public object Proxy;
        public readonly Dictionary<string, List<Delegate>> Handlers = new Dictionary<string, List<Delegate>>();

        public Delegate[] HandlersOf(string evt)
        {
            List<Delegate> l;
            return Handlers.TryGetValue(evt, out l) ? l.ToArray() : new Delegate[0];
        }

        /// <summary>Calls every handler of the event; ref arguments come back in args.</summary>
        public void Raise(string evt, params object[] args)
        {
            foreach (Delegate d in HandlersOf(evt))
            {
                try { d.DynamicInvoke(args); }
                catch (TargetInvocationException e) { Shell.Report(evt, e.InnerException); }
            }
        }
    }

    public class Px : DispatchProxy
    {
        public Obj Target;
        static Control ui;
        static System.Threading.Thread uiThread;
        public static Control Ui { get => ui; set { ui = value; uiThread = System.Threading.Thread.CurrentThread; } }
        static readonly Dictionary<(Type, MethodInfo), Func<object, object[], object>> Cache =
            new Dictionary<(Type, MethodInfo), Func<object, object[], object>>();

        /// <summary>Wraps a plain object behind interface T (T lists every interface the add-in casts it to).</summary>
        public static T Make<T>(Obj target) where T : class
        {
            T p = Create<T, Px>();
            ((Px)(object)p).Target = target;
            target.Proxy = p;
            return p;
        }

        /// <summary>A call from another thread runs on the UI thread. Visual Studio's UI thread takes such calls even
        /// while it waits (a COM STA thread pumps in Process.WaitForExit, lock and the like); WinForms takes them only in
        /// its message loop, so a call the UI thread leaves waiting while it is itself blocked runs on the calling thread.</summary>
        protected override object Invoke(MethodInfo m, object[] args)
        {
            if (Ui == null || !Ui.InvokeRequired || Ui.IsDisposed) return Call(m, args);
            int taken = 0;
            var r = Ui.BeginInvoke(new Func<object>(() => System.Threading.Interlocked.Exchange(ref taken, 1) == 0 ? Call(m, args) : null));
            while (!r.AsyncWaitHandle.WaitOne(250))
                if ((uiThread.ThreadState & System.Threading.ThreadState.WaitSleepJoin) != 0 && System.Threading.Interlocked.Exchange(ref taken, 1) == 0)
                    return Call(m, args);
            return Ui.EndInvoke(r);
        }

        static readonly bool trace = Environment.GetEnvironmentVariable("DEVENV_TRACE") != null;

        object Call(MethodInfo m, object[] args)
        {
            if (trace) Console.Error.WriteLine("[devenv] " + Target.GetType().Name + "." + m.Name + "(" + string.Join(", ", args) + ")");
            Func<object, object[], object> f;
            lock (Cache)
            {
                if (!Cache.TryGetValue((Target.GetType(), m), out f))
                    Cache[(Target.GetType(), m)] = f = Bind(Target.GetType(), m);
            }
            // Optional COM arguments left out arrive as Missing; the plain classes see null.
            for (int i = 0; i < args.Length; i++) if (args[i] is Missing) args[i] = null;
            try { return f(Target, args); }
            catch (TargetInvocationException e)
            {
                if (trace) Console.Error.WriteLine("[devenv]   threw " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        static Func<object, object[], object> Bind(Type t, MethodInfo m)
        {
            string name = m.Name;
            int n = m.GetParameters().Length;
            const BindingFlags all = BindingFlags.Public | BindingFlags.Instance;
            // A method of the same name and arity, else without the get_ prefix (get_Item -> Item).
            foreach (string cand in new[] { name, name.StartsWith("get_") ? name.Substring(4) : null })
            {
                if (cand == null) continue;
                foreach (MethodInfo tm in t.GetMethods(all))
                    if (tm.Name == cand && tm.GetParameters().Length == n)
                        return (o, a) => tm.Invoke(o, a);
            }
            if ((name.StartsWith("get_") || name.StartsWith("set_")) && n <= 1)
            {
                string pn = name.Substring(4);
                PropertyInfo p = t.GetProperty(pn, all);
                FieldInfo fi = t.GetField(pn, all);
                if (name[0] == 'g' && n == 0)
                {
                    if (p != null && p.CanRead) return (o, a) => p.GetValue(o);
                    if (fi != null) return (o, a) => fi.GetValue(o);
                }
                if (name[0] == 's' && n == 1)
                {
                    if (p != null && p.CanWrite) return (o, a) => { p.SetValue(o, Conv(a[0], p.PropertyType)); return null; };
                    if (fi != null) return (o, a) => { fi.SetValue(o, Conv(a[0], fi.FieldType)); return null; };
                }
            }
            if (name.StartsWith("add_") && n == 1)
            {
                string ev = name.Substring(4);
                return (o, a) =>
                {
                    var h = ((Obj)o).Handlers;
                    if (!h.ContainsKey(ev)) h[ev] = new List<Delegate>();
                    h[ev].Add((Delegate)a[0]);
                    return null;
                };
            }
            if (name.StartsWith("remove_") && n == 1)
            {
                string ev = name.Substring(7);
                return (o, a) =>
                {
                    List<Delegate> l;
                    if (((Obj)o).Handlers.TryGetValue(ev, out l)) l.Remove((Delegate)a[0]);
                    return null;
                };
            }
            return (o, a) => throw new NotImplementedException(m.DeclaringType.Name + "." + name + " is not part of this Visual Studio stand-in");
        }

        static object Conv(object v, Type t)
        {
            if (v == null || t.IsInstanceOfType(v)) return v;
            if (t.IsEnum) return Enum.ToObject(t, v);
            return Convert.ChangeType(v, t);
        }
    }
}
