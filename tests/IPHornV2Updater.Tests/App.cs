using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IPHornV2Updater.Tests
{
    /// <summary>
    /// The program started through Program.Main on its own UI thread, as a user starts it. Under
    /// Mono a MessageBox is a form in Application.OpenForms, which a test reads and answers.
    /// </summary>
    sealed class App : IDisposable
    {
        /// <summary>
        /// One UI thread for every start: Mono's WinForms keeps posting to the first thread that
        /// ran a message loop.
        /// </summary>
        static readonly BlockingCollection<Action> starts = new BlockingCollection<Action>();
        readonly ManualResetEvent ended = new ManualResetEvent(false);
        public FormMain Form;

        static App()
        {
            var thread = new Thread(() =>
            {
                foreach (Action start in starts.GetConsumingEnumerable())
                {
                    start();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public App(string language, bool window = true)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(language == LanguageParam.Japanse ? "ja-JP" : "en-US");
            starts.Add(() =>
            {
                Program.Main(new[] { language });
                ended.Set();
            });
            if (window)
            {
                Form = WaitFor(() => Forms().OfType<FormMain>().FirstOrDefault(f => f.Visible));
            }
        }

        /// <summary>Runs the function on the UI thread, between two starts.</summary>
        public static T OnUiThread<T>(Func<T> function)
        {
            T result = default(T);
            var done = new ManualResetEvent(false);
            starts.Add(() =>
            {
                result = function();
                done.Set();
            });
            done.WaitOne();
            return result;
        }

        public bool Ended => ended.WaitOne(10000);

        internal static Form[] Forms()
        {
            try
            {
                return Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                return new Form[0];
            }
        }

        public static T WaitFor<T>(Func<T> find, int seconds = 60) where T : class
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(50))
            {
                T found = find();
                if (found != null)
                {
                    return found;
                }
            }
            throw new TimeoutException();
        }

        static Form MessageBox()
        {
            return Forms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
        }

        public bool HasMessage => MessageBox() != null;

        /// <summary>Waits for a message box, answers it, and returns its text.</summary>
        public static string Answer(DialogResult answer)
        {
            Form box = WaitFor(MessageBox);
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Invoke((Action)(() => box.DialogResult = answer));
            WaitFor(() => MessageBox() == box ? null : box);
            return text;
        }

        public T Control<T>(string name) where T : Control
        {
            return (T)Form.Controls.Find(name, true).Single();
        }

        public T Call<T>(Func<T> function)
        {
            return (T)Form.Invoke(function);
        }

        public void Post(Action action)
        {
            Form.BeginInvoke(action);
        }

        public void Dispose()
        {
            // A Close that arrives while a message box's modal loop is still ending is lost under
            // Mono, so it is sent again until the program ends.
            for (int i = 0; Form != null && i < 10 && !ended.WaitOne(i == 0 ? 0 : 1000); i++)
            {
                if (!Form.IsDisposed)
                {
                    Post(Form.Close);
                }
            }
            Assert.True(Form == null || Ended);
        }
    }
}
