// Stand-in for the CAD host's RhinoCommon API: the application (command line, scripts, UI thread queue).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using Rhino.Commands;

namespace Rhino
{
    public static class RhinoApp
    {
        static readonly BlockingCollection<KeyValuePair<Delegate, object[]>> s_uiQueue =
            new BlockingCollection<KeyValuePair<Delegate, object[]>>();
        static readonly object s_inputLock = new object();
        // One queue of answer words per running script, innermost last; nested RunScript calls do not
        // read their caller's words.
        static readonly Stack<Queue<string>> s_scripts = new Stack<Queue<string>>();
        static readonly Queue<string> s_typed = new Queue<string>();
        static TextReader s_input;

        // The stand-in has no keyboard, so nothing raises it.
#pragma warning disable CS0067
        public static event EventHandler EscapeKeyPressed;
#pragma warning restore CS0067

        /// <summary>Stand-in only: Result of the last command run by RunScript.</summary>
        public static Result LastCommandResult { get; private set; } = Result.Nothing;

        public static void WriteLine(string message)
        {
            Console.Out.WriteLine(message);
        }

        public static void WriteLine(string format, params object[] args)
        {
            Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Runs a registered command by its English name (first word; a leading '_' is ignored, a
        /// leading '-' runs it Scripted) on the active document. The further words answer its
        /// prompts in order ("Enter" is an empty answer). True when the command was found and ran.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            List<string> words = Tokenize(script);
            if (words.Count == 0)
            {
                return false;
            }
            string name = words[0];
            RunMode mode = RunMode.Interactive;
            while (name.Length > 0 && (name[0] == '_' || name[0] == '-'))
            {
                if (name[0] == '-')
                {
                    mode = RunMode.Scripted;
                }
                name = name.Substring(1);
            }
            Command command = Command.Find(name);
            if (command == null)
            {
                WriteLine("Unknown command: " + name);
                return false;
            }
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                WriteLine("No active document for " + name + ".");
                return false;
            }
            if (echo)
            {
                WriteLine("Command: " + script);
            }
            words.RemoveAt(0);
            lock (s_inputLock)
            {
                s_scripts.Push(new Queue<string>(words));
            }
            try
            {
                LastCommandResult = Result.Failure;
                LastCommandResult = command.Run(doc, mode);
            }
            finally
            {
                lock (s_inputLock)
                {
                    s_scripts.Pop();
                }
            }
            return true;
        }

        /// <summary>
        /// Stand-in only: a source of typed command-line lines, read by the prompts once the running
        /// script has no words left (an empty line is Enter, end of input is Esc). Null removes it.
        /// </summary>
        public static void SetInput(TextReader input)
        {
            lock (s_inputLock)
            {
                s_input = input;
                s_typed.Clear();
            }
        }

        /// <summary>
        /// Next answer to a prompt: a word ("" for Enter), or null for Esc when nothing is left.
        /// With wholeLine a typed line is returned as one answer.
        /// </summary>
        internal static string NextAnswer(string prompt, bool wholeLine)
        {
            lock (s_inputLock)
            {
                if (s_scripts.Count > 0 && s_scripts.Peek().Count > 0)
                {
                    return Answer(s_scripts.Peek().Dequeue());
                }
                if (s_typed.Count > 0)
                {
                    return Answer(s_typed.Dequeue());
                }
                if (s_input == null)
                {
                    return null;
                }
                Console.Out.Write(prompt + ": ");
                string line = s_input.ReadLine();
                // A terminal echoes what is typed; lines from elsewhere are echoed here for the log.
                Console.Out.WriteLine(ReferenceEquals(s_input, Console.In) && !Console.IsInputRedirected ? "" : line ?? "");
                if (line == null)
                {
                    return null;
                }
                if (wholeLine)
                {
                    return line.Trim();
                }
                List<string> words = Tokenize(line);
                if (words.Count == 0)
                {
                    return "";
                }
                for (int i = 1; i < words.Count; i++)
                {
                    s_typed.Enqueue(words[i]);
                }
                return Answer(words[0]);
            }
        }

        static string Answer(string word)
        {
            return string.Equals(word, "Enter", StringComparison.OrdinalIgnoreCase)
                || string.Equals(word, "_Enter", StringComparison.OrdinalIgnoreCase) ? "" : word;
        }

        /// <summary>Splits on white space; double quotes group words into one.</summary>
        static List<string> Tokenize(string text)
        {
            var words = new List<string>();
            if (text == null)
            {
                return words;
            }
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in text)
            {
                if (ch == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (any)
                    {
                        words.Add(sb.ToString());
                    }
                    sb.Clear();
                    any = false;
                }
                else
                {
                    sb.Append(ch);
                    any = true;
                }
            }
            if (any)
            {
                words.Add(sb.ToString());
            }
            return words;
        }

        /// <summary>Queues a call for the host's UI thread, which runs it in Wait().</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (method == null)
            {
                throw new ArgumentNullException(nameof(method));
            }
            s_uiQueue.Add(new KeyValuePair<Delegate, object[]>(method, args ?? Array.Empty<object>()));
        }

        /// <summary>
        /// Runs the queued UI calls. Blocks up to 10 ms for one when none is queued, so polling loops
        /// such as "while (busy) RhinoApp.Wait();" do not spin.
        /// </summary>
        public static void Wait()
        {
            if (!s_uiQueue.TryTake(out KeyValuePair<Delegate, object[]> item, 10))
            {
                return;
            }
            // Only what was queued now: calls queued by these calls wait for the next Wait().
            int more = s_uiQueue.Count;
            Invoke(item);
            for (int i = 0; i < more && s_uiQueue.TryTake(out item); i++)
            {
                Invoke(item);
            }
        }

        static void Invoke(KeyValuePair<Delegate, object[]> item)
        {
            if (item.Key is Action action && item.Value.Length == 0)
            {
                action();
                return;
            }
            try
            {
                item.Key.DynamicInvoke(item.Value);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}

namespace Rhino.ApplicationSettings
{
    public static class AppearanceSettings
    {
        public static Color ViewportBackgroundColor { get; set; } = Color.FromArgb(190, 190, 190);
    }
}
