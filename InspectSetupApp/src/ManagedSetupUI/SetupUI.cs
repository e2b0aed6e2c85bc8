/*
 * Builds the setup window on a new background STA thread and sends progress and result updates to
 * it through the queue. Initialize blocks until the form's Load handler has attached the queue to
 * the form, so any later call can enqueue at once. SetOverallProgress and SetComplete run on the
 * caller's thread and only enqueue delegates; the controls are touched only on the UI thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using StandardSetupTypeLib;

namespace ManagedSetupUI
{
    /// <summary>
    /// Setup window: product name, caption, overall progress and status, on its own STA thread
    /// </summary>
    public class SetupUI : IStandardUI
    {
        UIMTAInterfaceQueue m_queue;
        ProgressBar m_progressBar;
        Label m_statusLabel;

        /// <remarks>
        /// The last three parameters are taken as the setup app passes them; nothing uses them.
        /// </remarks>
        public void Initialize(string productName, string caption, UIMTAInterfaceQueue queue, bool reserved1, string reserved2, bool reserved3)
        {
            m_queue = queue;
            // Enqueue needs the attached form, so Initialize must not return before Load has run;
            // this event is what makes it wait.
            ManualResetEvent windowLoaded = new ManualResetEvent(false);

            Thread uiThread = new Thread(delegate()
                {
                    Form form = new Form { Text = productName, Width = 420, Height = 150, FormBorderStyle = FormBorderStyle.FixedDialog };
                    m_statusLabel = new Label { Dock = DockStyle.Top };
                    m_progressBar = new ProgressBar { Dock = DockStyle.Top };
                    // With Dock Top, WinForms docks the last-added control first, so the caption
                    // shows at the top, the bar under it and the status label at the bottom.
                    form.Controls.AddRange(new Control[] { m_statusLabel, m_progressBar, new Label { Text = caption, Dock = DockStyle.Top } });
                    form.Load += delegate
                    {
                        // Attach comes before Set, so the queue already has its control when
                        // Initialize returns.
                        queue.Attach(form);
                        windowLoaded.Set();
                    };
                    // Runs the message loop on this thread until the form closes; queued updates
                    // execute here.
                    Application.Run(form);
                });
            uiThread.IsBackground = true;
            // WinForms needs a single-threaded apartment, and it must be set before Start.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            windowLoaded.WaitOne();
        }

        public void SetOverallProgress(int percentage)
        {
            m_queue.Enqueue(delegate
            {
                // A value outside the bar's 0 to 100 range throws here; the queue logs it and the
                // label line is skipped, e.g. 140 leaves the label at "40%".
                m_progressBar.Value = percentage;
                m_statusLabel.Text = string.Format("{0}%", percentage);
            });
        }

        public void SetComplete(int hrStatus)
        {
            m_queue.Enqueue(delegate
            {
                // A non-negative HRESULT counts as success; a negative one prints as eight hex
                // digits, e.g. "Setup failed: 0x80070643".
                m_statusLabel.Text = hrStatus >= 0 ? "Setup succeeded" : string.Format("Setup failed: 0x{0:X8}", hrStatus);
            });
        }
    }
}
