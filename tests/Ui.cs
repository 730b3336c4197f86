/*
 * Drives the app's forms the way a user would, on the UI thread, without a real user. Tests press
 * buttons, fill controls and read private fields through reflection, then pump the message loop
 * until a condition holds. Answer sets up a WinForms timer before the action that opens a modal
 * window. The timer fires inside that window's modal loop, finds the window, and answers it once.
 * The message box and common dialog helpers depend on Mono's internal form type names and private
 * field names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace LorroVel.Tests
{
    // Управление окнами как у пользователя: кнопки, ответы на модальные окна, ожидание результата.
    internal static class Ui
    {
        /// <summary>
        /// Covers private and public members, both instance and static, so tests can reach
        /// non-public fields and methods.
        /// </summary>
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        public static MainForm Open()
        {
            MainForm f = new MainForm();
            // DoEvents after Show lets load and layout messages run before the test touches
            // controls.
            f.Show();
            Application.DoEvents();
            return f;
        }

        public static T Get<T>(object owner, string field)
        {
            // GetField returns null for an unknown name, so a wrong field name fails with a null
            // reference, not a clear message.
            return (T)owner.GetType().GetField(field, Any).GetValue(owner);
        }

        public static object Call(object owner, string method, params object[] args)
        {
            Type t = owner as Type ?? owner.GetType();
            // Matches by name only, so an overloaded method raises AmbiguousMatchException.
            return t.GetMethod(method, Any).Invoke(owner is Type ? null : owner, args);
        }

        public static void Click(Form f, string button)
        {
            Get<Button>(f, button).PerformClick();
        }

        // Качает сообщения, пока не выполнится условие.
        public static void WaitFor(Func<bool> done, string what, int timeoutMs = 60000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!done())
            {
                // The deadline is checked before each pump, so a condition that is already true
                // returns at once, even with a zero timeout.
                if (DateTime.Now > end) throw new TimeoutException("не дождались: " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static void Pump(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        }

        public static Form Find(Func<Form, bool> match)
        {
            List<Form> forms = new List<Form>();
            // A snapshot is taken first, because match or a pumped message may open or close forms
            // while the live collection is being enumerated.
            foreach (Form f in Application.OpenForms) forms.Add(f);
            foreach (Form f in forms)
                if (f.Visible && match(f)) return f;
            return null;
        }

        // Ответ на окно, которое откроется (в том числе внутри модального цикла): один раз.
        public static void Answer(Func<Form, bool> match, Action<Form> act)
        {
            // A WinForms timer ticks on the UI thread even while ShowDialog or MessageBox runs its
            // own modal loop, so the answer reaches windows that block the caller.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 100;
            t.Tick += delegate
            {
                Form f = Find(match);
                if (f == null) return;
                // The timer stops before act runs, so each call answers only one window, even if
                // act opens another matching one.
                t.Stop();
                act(f);
            };
            t.Start();
        }

        public static void Answer<T>(Action<T> act) where T : Form
        {
            Answer(delegate(Form f) { return f is T; }, delegate(Form f) { act((T)f); });
        }

        // Окно сообщения Mono: текст и кнопка-ответ.
        public static void AnswerMessage(string caption, DialogResult result, List<string> texts)
        {
            Answer(delegate(Form f) { return f.GetType().Name == "MessageBoxForm" && f.Text == caption; },
                delegate(Form f)
                {
                    if (texts != null) texts.Add((string)f.GetType().GetField("msgbox_text", Any).GetValue(f));
                    // Setting DialogResult closes the modal message box with that result. The text
                    // is read first, while the form is still alive.
                    f.DialogResult = result;
                });
        }

        public static void SetText(Form f, string name, string text)
        {
            // The search goes into nested containers. A missing name fails on the empty array.
            f.Controls.Find(name, true)[0].Text = text;
        }

        public static void Press(Form f, string name)
        {
            ((Button)f.Controls.Find(name, true)[0]).PerformClick();
        }

        // Общий диалог Mono (папка, файл): его объект-владелец.
        public static void AnswerCommonDialog(Action<CommonDialog, Form> act)
        {
            Answer(delegate(Form f) { return f.GetType().Name == "DialogForm"; },
                delegate(Form f) { act((CommonDialog)f.GetType().GetField("owner", Any).GetValue(f), f); });
        }

        public static void PressText(Form f, string text)
        {
            // Unlike Press, this looks only at the form's direct children.
            foreach (Control c in f.Controls)
                if (c is Button && c.Text == text) { ((Button)c).PerformClick(); return; }
            throw new InvalidOperationException("нет кнопки " + text);
        }

        // Поле имени файла в диалоге сохранения Mono — верхний из списков ComboBox.
        public static ComboBox FileNameBox(Form dlg)
        {
            ComboBox box = null;
            foreach (Control c in dlg.Controls)
                if (c.GetType() == typeof(ComboBox) && (box == null || c.Top < box.Top)) box = (ComboBox)c;
            return box;
        }
    }
}
