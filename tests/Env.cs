/*
 * Shared helpers for every test class. Reset wipes the program's registry keys and reloads
 * English. F and Call reach private fields and protected methods by reflection. Click, MouseClick
 * and Key fake input by invoking the controls' On handlers directly. Parallel runs are off because
 * the tests share the registry, the environment and static state.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SesGuclendirici.Tests
{
    /// <summary>Test helpers: clean registry, reflection access to the forms' parts, simulated input.</summary>
    static class Env
    {
        public static void Reset()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Health.Root, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\SesGuclendirici", false);
            Prefs.AutoStart = false;
            Localizer.Load("en");
        }

        /// <summary>
        /// Walks up the base types because GetField does not return private fields declared in a
        /// base class. The cast throws when T does not match the field.
        /// </summary>
        public static T F<T>(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }

        public static void Call(object o, string method, params object[] a)
        {
            o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(o, a);
        }

        public static void Click(Control c) { Call(c, "OnClick", EventArgs.Empty); }
        public static void MouseClick(Control c, int x) { Call(c, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0)); }
        public static void Key(Control c, Keys k) { Call(c, "OnKeyDown", new KeyEventArgs(k)); }

        /// <summary>Runs the message loop for a while (timers, BeginInvoke).</summary>
        public static void Pump(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // Sleeps 10 ms between DoEvents calls, so timers and BeginInvoke callbacks run on the
            // test thread until the wall-clock deadline.
            while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
        }
    }
}
