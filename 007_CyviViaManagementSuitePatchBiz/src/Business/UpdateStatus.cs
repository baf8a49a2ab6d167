using System.Collections;
using System.Runtime.CompilerServices;

using System.Text;
using System.Threading;
using System.ComponentModel;

using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;


namespace CyviVia.ManagementSuite.PatchBiz.Business
{
    public class UpdateStatus : INotifyPropertyChanged
    {
        /// <summary>
        /// True if we are fetching results from server, false if not
        /// </summary>
        private static bool _processing;
        /// <summary>
        /// Static, so this busy flag is shared by every UpdateStatus instance and one running job
        /// blocks all of them.
        /// </summary>
        private ProgressEventTypes _status;
        private string _errorMessage = "";
        private StringBuilder _messages = new StringBuilder();
        private Thread _asyncThread;

        public bool Processing
        {
            get { return _processing; }
        }

        public ProgressEventTypes Status
        {
            get { return _status; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        public string Messages
        {
            get { return _messages.ToString(); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Call to start the process of updating vulnerabilities from the server
        /// </summary>
        /// <returns>True if we were able to start, false if we are already processing</returns>
        public bool UpdateVulnerabilities(bool getAVUpdatesOnly)
        {
            // Don't let multiple threads in here at once
            lock (this)
            {
                if (_processing)    // something else is processing
                    return false;

                // Reset the error or success message
                Reset();
                // Set while still holding the lock, so a second caller sees the job as busy before
                // the background thread exists.
                _processing = true; // earliest moment that we can start processing
            }

            PatchSourceIO io = new PatchSourceIO();

            _asyncThread = io.UpdateVulnerabilitiesAsync(getAVUpdatesOnly ? PatchSourceIO.WhatToUpdate.UpdateAVOnly : PatchSourceIO.WhatToUpdate.UpdateAll, null);
            
            // Init everything before we start the background job
            Data.ProgressEvent.RegisterForProgressEvents(_asyncThread, new Data.ProgressEvent.EventDelegate(ProgressEventHandler));

            return true;
        }
        /// <summary>
        /// Download list of patches and save patch file paths into database
        /// </summary>
        /// <param name="patches">ArrayList containing PatchBiz.Data.Patch objects</param>
        /// <returns></returns>
        public bool DownloadPatches(ArrayList patches)
        {
            lock(this)
            {
                if (_processing)
                    return false;

                _processing = true;
            }

            // Unlike UpdateVulnerabilities, this clears the messages after the lock is released.
            Reset();
            PatchSourceIO io = new PatchSourceIO();
            
            _asyncThread = io.DownloadPatchesAsync(patches, true);

            if(_asyncThread == null)
            {
                _processing = false;
                return false;
            }

            Data.ProgressEvent.RegisterForProgressEvents(_asyncThread, new Data.ProgressEvent.EventDelegate(ProgressEventHandler));

            return true;
        }
        private void Reset()
        {
            _errorMessage = string.Empty;
            OnPropertyChanged("ErrorMessage");

            // Setting Length to 0 empties the buffer but keeps its allocated capacity.
            _messages.Length = 0;
            OnPropertyChanged("Messages");
        }

        /// <summary>
        /// Check for any new messages on the event queue, changes local status based
        /// on new events
        /// </summary>
        public void ProgressEventHandler(ProgressEventTypes type, string text)
        {
            // Every event is traced, including TASK_START_END, which is left out of Messages.
            System.Diagnostics.Trace.WriteLine(type.ToString() + " - " + text);
            
            // Add this event to our list of messages
            if(type != ProgressEventTypes.TASK_START_END)   // we don't care about TASK_START_END events
            {
                _messages.Append(text);
                // Windows line break, so each progress message shows on its own line in a bound
                // text box.
                _messages.Append("\r\n");
                OnPropertyChanged("Messages");
            }

          
            // Every event type, including TASK_START_END, overwrites Status, but no
            // PropertyChanged is raised for it.
            _status = type;     // for other users of processor class, so they can see what happened


            if (type == ProgressEventTypes.Error)
            {
                _errorMessage = text;
                OnPropertyChanged("ErrorMessage");
            }

            // Done processing, this will let people run the update again
            if (type == ProgressEventTypes.Shutdown || type == ProgressEventTypes.Complete)
            {
                // Clearing the flag here is what lets UpdateVulnerabilities or DownloadPatches
                // start another job.
                _processing = false;
                Data.ProgressEvent.UnregisterForProgressEvents(_asyncThread);
                _asyncThread = null;
            }
        }
        /// <summary>
        /// Call Cancel() if you need to kill an update in process
        /// </summary>
        public void Cancel()
        {
            // Detaches the handler before the thread is aborted, so a Shutdown or Complete event
            // can't clear _asyncThread while Abort is being called on it.
            Data.ProgressEvent.UnregisterForProgressEvents(_asyncThread);

            // Are we not processing or already been canceled?
            if (!_processing && (_asyncThread == null))
                return;

            // Turn off the asynch thream if its active
            if (_asyncThread != null)
            {
                // Thread.Abort raises ThreadAbortException inside the job thread, wherever it
                // happens to be running.
                _asyncThread.Abort();
                _asyncThread = null;
            }

            // We should be interrupted now
            lock(this)
            {
                _processing = false;    // make sure things are clean
            }
        }
    }
}
