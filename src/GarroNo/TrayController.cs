/*
 * Shows a notification-area icon whose two-item context menu can bring back or close a WPF window,
 * and keeps the menu labels in step with the language service. The controller must be built on the
 * window's dispatcher thread, and every later handler routes its UI work through Dispatch. When
 * the window closes, the controller disposes itself: it unhooks every handler and frees the
 * notification, menu and icon. The disposed flag then turns any late or queued callback into a
 * no-op.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;

namespace GarroNo {
    public sealed class TrayController : IDisposable {
        readonly Window window;
        readonly ILanguageService languages;
        readonly NotifyIcon notification;
        readonly ContextMenuStrip menu;
        readonly ToolStripMenuItem showItem;
        readonly ToolStripMenuItem exitItem;
        readonly Icon icon;
        bool disposed;

        public TrayController(Window window, ILanguageService languages) {
            if (window == null) {
                throw new ArgumentNullException("window");
            }
            if (languages == null) {
                throw new ArgumentNullException("languages");
            }
            // Throws unless called on the window's dispatcher thread, so the WinForms tray objects
            // are created on the UI thread.
            window.Dispatcher.VerifyAccess();
            this.window = window;
            this.languages = languages;
            // Loads the embedded "MO.ico" at 32x32, then clones it so the stream and prototype can
            // be released while the copy lives on; this class owns the copy and frees it in
            // Dispose.
            using (System.IO.Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("MO.ico")) {
                if (source == null) { throw new InvalidOperationException("The application icon is unavailable."); }
                using (Icon prototype = new Icon(source, new System.Drawing.Size(32, 32))) { icon = (Icon)prototype.Clone(); }
            }
            showItem = new ToolStripMenuItem();
            exitItem = new ToolStripMenuItem();
            menu = new ContextMenuStrip { ShowImageMargin = false };
            menu.Items.Add(showItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitItem);
            showItem.Click += OnShowClick;
            exitItem.Click += OnExitClick;
            notification = new NotifyIcon { Text = "MO", Icon = icon, ContextMenuStrip = menu };
            notification.MouseDoubleClick += OnDoubleClick;
            languages.LanguageChanged += OnLanguageChanged;
            window.Closed += OnWindowClosed;
            // Labels are filled before the icon becomes visible, so the menu never shows empty
            // items.
            ApplyLanguage();
            notification.Visible = true;
        }

        void OnShowClick(object sender, EventArgs args) {
            Dispatch(ShowWindow);
        }

        void OnExitClick(object sender, EventArgs args) {
            // Closing the window raises Closed, which in turn disposes this controller.
            Dispatch(delegate { if (!disposed) { window.Close(); } });
        }

        void OnDoubleClick(object sender, MouseEventArgs args) {
            if (args.Button == MouseButtons.Left) {
                Dispatch(ShowWindow);
            }
        }

        void ShowWindow() {
            if (disposed) {
                return;
            }
            window.Show();
            // Show alone does not restore a minimized window, so the state is reset before
            // activating it.
            if (window.WindowState == WindowState.Minimized) {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }

        void OnLanguageChanged(object sender, EventArgs args) {
            Dispatch(ApplyLanguage);
        }

        void ApplyLanguage() {
            if (disposed) {
                return;
            }
            // For example, a normalized "ko-KR" selects the Korean labels, and any code not listed
            // falls back to English.
            string language = LanguageCodes.Normalize(languages.CurrentLanguage);
            switch (language) {
                case "zh-CN":
                    showItem.Text = "显示 MO";
                    exitItem.Text = "退出";
                    break;
                case "ja-JP":
                    showItem.Text = "MO を表示";
                    exitItem.Text = "終了";
                    break;
                case "ko-KR":
                    showItem.Text = "MO 표시";
                    exitItem.Text = "종료";
                    break;
                default:
                    showItem.Text = "Show MO";
                    exitItem.Text = "Exit";
                    break;
            }
        }

        /// <summary>
        /// Skips the action once disposed or once the dispatcher is shutting down. On the UI thread
        /// it runs inline; otherwise it is queued, and disposed is checked again when it runs,
        /// because Dispose may happen between queuing and execution. An InvalidOperationException
        /// from BeginInvoke is ignored.
        /// </summary>
        void Dispatch(Action action) {
            if (disposed || window.Dispatcher.HasShutdownStarted || window.Dispatcher.HasShutdownFinished) {
                return;
            }
            if (window.Dispatcher.CheckAccess()) {
                action();
            } else {
                try {
                    window.Dispatcher.BeginInvoke((Action)(delegate { if (!disposed) { action(); } }));
                } catch (InvalidOperationException) { }
            }
        }

        void OnWindowClosed(object sender, EventArgs args) {
            Dispose();
        }

        /// <summary>
        /// Repeated calls do nothing. The flag is set first so queued dispatches bail out, and the
        /// icon is hidden before disposal so it leaves the notification area.
        /// </summary>
        public void Dispose() {
            if (disposed) {
                return;
            }
            disposed = true;
            languages.LanguageChanged -= OnLanguageChanged;
            window.Closed -= OnWindowClosed;
            notification.MouseDoubleClick -= OnDoubleClick;
            showItem.Click -= OnShowClick;
            exitItem.Click -= OnExitClick;
            notification.Visible = false;
            notification.Dispose();
            menu.Dispose();
            icon.Dispose();
        }
    }
}
