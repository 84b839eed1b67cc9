/*
 * Keeps a list of defect-bookmark presenters that callers add and remove, and pushes each update
 * with its direction flag to all of them. One lock guards every access to the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TubeContracts.Rollmap;

namespace TubeSystem.Objects
{
    public class nqBookmarksPresentersRegistrar
    {
        private object presentersLock = new object();
        private List<IDefectBookmarksPresenter> presenters = new List<IDefectBookmarksPresenter>();

        public nqBookmarksPresentersRegistrar()
        {            
        }

        public void RegisterPresenter(IDefectBookmarksPresenter presenter)
        {
            lock (presentersLock)
            {
                // Repeat registration is a no-op, so each presenter is notified once per update.
                if (!presenters.Contains(presenter))
                {
                    presenters.Add(presenter);
                }
            }
        }

        public void UnregisterPresenter(IDefectBookmarksPresenter presenter)
        {
            lock (presentersLock)
            {
                // Unregistering an absent presenter does nothing.
                if (presenters.Contains(presenter))
                {
                    presenters.Remove(presenter);
                }
            }
        }

        protected internal void NotifyAllPresentersToUpdate(bool reverseDirection, nqDefectBookmarksData defectBookmarksData)
        {
            lock (presentersLock)
            {
                // Callbacks run under the lock, so other threads registering or unregistering wait
                // until all callbacks return.
                foreach (IDefectBookmarksPresenter presenter in presenters)
                {
                    presenter.NotifyUpdate(reverseDirection, defectBookmarksData);
                }
            }
        }
    }
}
