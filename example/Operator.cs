using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Example
{
    /// <summary>
    /// Plays the person at the till: writes down what each dialog shows when it closes, and answers
    /// a dialog that waits for a person by pressing its Close or OK button.
    /// </summary>
    public static class Operator
    {
        private static readonly HashSet<Form> Watched = new HashSet<Form>();

        public static List<string> Transcript { get; } = new List<string>();

        /// <summary>
        /// Starts watching the dialogs of the calling (UI) thread.
        /// </summary>
        public static Timer Start()
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) => Watch();
            timer.Start();
            return timer;
        }

        private static void Watch()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (Watched.Add(form))
                {
                    form.FormClosing += (sender, e) => Write(form);
                }
                var answer = Controls(form).OfType<Button>().FirstOrDefault(b => b.Visible && b.Enabled && (b.Text == "Close" || b.Text == "OK"));
                answer?.PerformClick();
            }
        }

        private static void Write(Form form)
        {
            var shown = string.Join(Environment.NewLine, Controls(form).OfType<Label>().OrderBy(l => l.Top).Select(l => l.Text.Trim()).Where(t => t != ""));
            var line = $"[{form.Text}] {shown}";
            Transcript.Add(line);
            Console.WriteLine(line);
        }

        private static IEnumerable<Control> Controls(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }
    }
}
