using System;
using System.Windows.Forms;
using StandardSetupTypeLib;

namespace ManagedSetupUI
{
    /// <summary>
    /// Carries the setup window's updates from the engine's (MTA) thread to the UI thread, in order
    /// </summary>
    public class UIMTAInterfaceQueue
    {
        IStandardLogging m_standardLogging;
        Control m_uiThreadControl;

        public void Initialize(IStandardLogging standardLogging)
        {
            m_standardLogging = standardLogging;
        }

        /// <summary>
        /// Runs the updates on the thread of this control
        /// </summary>
        internal void Attach(Control uiThreadControl)
        {
            // Enqueue needs this control set first. SetupUI.Initialize waits until Load has called
            // this.
            m_uiThreadControl = uiThreadControl;
        }

        /// <summary>
        /// Queues an update; one that fails, or can't be queued as the window is closed, is logged and the later ones still run
        /// </summary>
        public void Enqueue(Action update)
        {
            try
            {
                // BeginInvoke returns at once. Updates then run on the window thread in the order
                // they were queued.
                m_uiThreadControl.BeginInvoke((MethodInvoker)delegate
                {
                    try
                    {
                        update();
                    }
                    catch (Exception exception)
                    {
                        // Catching here keeps one failed update from stopping the window thread.
                        m_standardLogging.LogError(string.Format("Setup window update failed: {0}", exception.Message));
                    }
                });
            }
            catch (InvalidOperationException exception)
            {
                // BeginInvoke throws InvalidOperationException once the window handle is gone.
                m_standardLogging.LogError(string.Format("Setup window update failed: {0}", exception.Message));
            }
        }
    }
}
