// Stand-in for the Acr.UserDialogs package (not served): a console dialog. Alerts and questions
// are written with their titles to standard output; a question reads its answer from standard
// input, where "y" or "yes" is Yes and anything else, or no input, is No. A loading dialog's
// cancel button is tapped only when a caller sets CancelNextLoading.
using System;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public interface IProgressDialog : IDisposable
    {
        string Title { get; set; }
    }

    public class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        static readonly object locker = new object();

        /// <summary>The next loading dialog is cancelled as soon as it shows, as by a tap on its cancel button.</summary>
        public static bool CancelNextLoading;

        static void write(string title, string message)
        {
            lock (locker)
                Console.WriteLine("[" + title + "] " + message);
        }

        public void Alert(string message, string title = null, string okText = null)
        {
            write(title ?? "Alert", message);
        }

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            string answer;
            lock (locker)
            {
                Console.WriteLine("[" + (title ?? "Confirm") + "] " + message + " (" + (okText ?? "Yes") + "/" + (cancelText ?? "No") + ")");
                answer = Console.In.ReadLine();
            }
            answer = (answer ?? "").Trim().ToLowerInvariant();
            return Task.FromResult(answer == "y" || answer == "yes");
        }

        public IProgressDialog Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true)
        {
            var dialog = new ProgressDialog();
            dialog.Title = title;
            if (CancelNextLoading && onCancel != null)
            {
                CancelNextLoading = false;
                onCancel();
            }
            return dialog;
        }

        class ProgressDialog : IProgressDialog
        {
            string _title;

            public string Title
            {
                get => _title;
                set { _title = value; write("Loading", value); }
            }

            public void Dispose()
            {
                write("Loading", "done");
            }
        }
    }
}
